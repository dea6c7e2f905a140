/*
 * Reads a legacy audio action record and converts it into a PlayAudio ActionData. This type can be
 * read from a stream but never written.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AudioActionData
    {
        public Guid Id;
        public StateData Owner;
        public Guid ActionKey;
        public bool? Enabled;
        public string Label;
        public Guid? FildId;

        /// <summary>
        /// Copies Id, Enabled and Label, and puts FildId into a new MediaSettings as FileId. Owner
        /// and ActionKey are not carried over.
        /// </summary>
        public ActionData ConvertToActionData()
        {
            return new ActionData()
            {
                Id = Id,
                ActionType = ActionData.ActionTypes.PlayAudio,
                Enabled = Enabled,
                Label = Label,
                MediaSettings = new MediaSettings() { FileId = FildId }
            };
        }

        public class Serializer : Serializer<AudioActionData>
        {
            public override void SerializeConstructor(AudioActionData value, ISerializationWriter writer)
            {
                // Writing always throws, so any AudioActionData must be converted with
                // ConvertToActionData before saving.
                throw Assert.CreateException("AudioActionData is obsolete and should have been converted to ActionData");
            }

            /// <summary>
            /// FildId is read from the key "FileId". Owner is never read and stays null.
            /// </summary>
            public override AudioActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new AudioActionData()
                {
                    Id = reader.Read<Guid>("Id"),
                    ActionKey = reader.Read<Guid>(nameof(ActionKey)),
                    Enabled = reader.Read<bool?>("Enabled"),
                    Label = reader.Read<string>("Label"),
                    FildId = reader.Read<Guid?>("FileId"),
                };
            }
        }
    }
}
