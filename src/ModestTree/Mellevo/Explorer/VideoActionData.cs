/*
 * A legacy video action that is only read and converted, never written. The serializer throws on
 * write, and its read side fills the fields from stored keys; the key "FileId" goes into FildId.
 * ConvertToActionData turns an instance into an ActionData.
 */
using System;
using ModestTree.Util;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class VideoActionData
    {
        public class Serializer : Serializer<VideoActionData>
        {
            public override void SerializeConstructor(VideoActionData value, ISerializationWriter writer)
            {
                // Always throws, so an instance of this type cannot be saved.
                throw Assert.CreateException("VideoActionData is obsolete and should have been converted to ActionData");
            }

            public override VideoActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new VideoActionData()
                {
                    Id = reader.Read<Guid>("Id"),
                    ActionKey = reader.Read<Guid>("ActionKey"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    Label = reader.Read<string>("Label"),
                    FildId = reader.Read<Guid?>("FileId")
                };
            }
        }

        public Guid Id;
        public Guid ActionKey;
        public bool? Enabled = null;
        public string Label;
        public Guid? FildId;

        /// <summary>
        /// Copies Id, Enabled and Label into a new ActionData. The action type is always
        /// DisplayInfo, whatever the input. FildId is placed in a fresh MediaSettings as its
        /// FileId.
        /// </summary>
        public ActionData ConvertToActionData()
        {
            return new ActionData()
            {
                Id = this.Id,
                ActionType = ActionData.ActionTypes.DisplayInfo,
                Enabled = this.Enabled,
                Label = this.Label,
                MediaSettings = new MediaSettings()
                {
                    FileId = this.FildId
                }
            };
        }
    }
}
