/*
 * Holds one audio action's settings, exposes its ActionKey and Label through IStateActionData, and
 * merges another instance into itself with Apply. Its Serializer writes and reads the six stored
 * fields under string keys.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AudioActionData : IStateActionData
    {
        public Guid Id;
        public Guid ActionKey;
        public bool? Enabled;
        public string Label;
        public Guid? FileId;

        public MediaSettings MediaSettings;

        public string DisplayText
        {
            get { return Label; }
        }

        /// <summary>
        /// Implemented explicitly because the public ActionKey is a field, and a field cannot
        /// itself implement an interface property.
        /// </summary>
        Guid IStateActionData.ActionKey
        {
            get { return ActionKey; }
        }

        /// <summary>
        /// Id is never touched, and ActionKey is always copied, even when other's is Guid.Empty;
        /// the nullable fields copy only when other sets them.
        /// </summary>
        public void Apply(AudioActionData other)
        {
            ActionKey = other.ActionKey;
            Enabled = other.Enabled ?? Enabled;
            Label = other.Label ?? Label;
            FileId = other.FileId ?? FileId;

            // MediaSettings is merged into this object's own instance, which is created here on
            // first need, instead of taking other's reference.
            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
                    MediaSettings = new MediaSettings();
                }

                MediaSettings.Apply(other.MediaSettings);
            }
        }

        public class Serializer : Serializer<AudioActionData>
        {
            public override void SerializeConstructor(AudioActionData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("ActionKey", value.ActionKey);
                writer.Write("Enabled", value.Enabled);
                writer.Write("Label", value.Label);
                writer.Write("FileId", value.FileId);
                writer.Write("MediaSettings", value.MediaSettings);
            }

            public override AudioActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new AudioActionData()
                {
                    Id = reader.Read<Guid>("Id"),
                    ActionKey = reader.Read<Guid>("ActionKey"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    Label = reader.Read<string>("Label"),
                    FileId = reader.Read<Guid?>("FileId"),
                    MediaSettings = reader.Read<MediaSettings>("MediaSettings")
                };
            }
        }
    }
}
