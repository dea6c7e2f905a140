/*
 * Describes an image action within a state: an action key, an optional enabled flag and label, the
 * media file to show and its media settings. Apply layers a later override over this one, and the
 * nested Serializer stores each field under a fixed key. The label is exposed as DisplayText, and
 * ActionKey is exposed through IStateActionData.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ImageActionData : IStateActionData
    {
        public Guid Id;

        public Guid ActionKey;

        public bool? Enabled;

        public string Label;

        /// <summary>
        /// Returns the label, which is null when none was set or read.
        /// </summary>
        public string DisplayText
        {
            get
            {
                return Label;
            }
        }

        // <summary>
        // The media file to display
        // </summary>
        public Guid? FileId;

        public MediaSettings MediaSettings;

        /// <summary>
        /// Explicit interface implementation returning the public ActionKey field, so callers going
        /// through IStateActionData see the same value.
        /// </summary>
        Guid IStateActionData.ActionKey
        {
            get
            {
                return ActionKey;
            }
        }

        /// <summary>
        /// ActionKey is always copied from other, while Enabled, Label and FileId change only when
        /// other's value is non-null; Id is left unchanged.
        /// </summary>
        public void Apply(ImageActionData other)
        {
            ActionKey = other.ActionKey;

            Enabled = other.Enabled ?? Enabled;

            Label = other.Label ?? Label;

            FileId = other.FileId ?? FileId;

            // Media settings are merged rather than replaced: a missing instance is created first,
            // so other's settings are applied into this object's own instance and other's instance
            // is never stored here.
            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
                    MediaSettings = new MediaSettings();
                }
                MediaSettings.Apply(other.MediaSettings);
            }
        }

        public class Serializer : Serializer<ImageActionData>
        {
            public override void SerializeConstructor(ImageActionData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("ActionKey", value.ActionKey);
                writer.Write("Enabled", value.Enabled);
                writer.Write("Label", value.Label);
                writer.Write("FileId", value.FileId);
                writer.Write("MediaSettings", value.MediaSettings);
            }

            public override ImageActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ImageActionData
                {
                    Id = reader.Read<Guid>("Id"),
                    ActionKey = reader.Read<Guid>("ActionKey"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    Label = reader.Read<string>("Label"),
                    FileId = reader.Read<Guid?>("FileId"),
                    MediaSettings = reader.Read<MediaSettings>("MediaSettings"),
                };
            }
        }
    }
}
