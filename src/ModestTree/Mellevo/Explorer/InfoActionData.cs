/*
 * Describes an info action within a state, carrying a label, title, description, and optional
 * media and font settings. Apply layers overrides the same way as the image action: scalar fields
 * change only when other's value is non-null, and the two settings objects are merged into
 * instances this object owns. The nested Serializer writes each field under a fixed key and reads
 * it back under the same key.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class InfoActionData : IStateActionData
    {
        public Guid Id;

        public Guid ActionKey;

        public bool? Enabled;

        public string Label;

        public string Title;

        public string Description;

        public MediaSettings MediaSettings;

        public FontSettings FontSettings;

        /// <summary>
        /// Uses the label, not the title, as the text shown for this action.
        /// </summary>
        public string DisplayText
        {
            get
            {
                return Label;
            }
        }

        Guid IStateActionData.ActionKey
        {
            get
            {
                return ActionKey;
            }
        }

        /// <summary>
        /// Id is not touched, and ActionKey is taken from other unconditionally; for example, this
        /// Title "A" with other Title null stays "A", and with other Title "B" becomes "B".
        /// </summary>
        public void Apply(InfoActionData other)
        {
            ActionKey = other.ActionKey;

            Enabled = other.Enabled ?? Enabled;

            Label = other.Label ?? Label;

            Title = other.Title ?? Title;

            Description = other.Description ?? Description;

            // A null MediaSettings in other leaves this one as it is; otherwise it is created on
            // demand and merged.
            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
                    MediaSettings = new MediaSettings();
                }
                MediaSettings.Apply(other.MediaSettings);
            }

            // Font settings merge through FontSettings.Apply, which also copies other's font Id
            // and keeps this object's Font, Size, Color and Style wherever other's are null.
            if (other.FontSettings != null)
            {
                if (FontSettings == null)
                {
                    FontSettings = new FontSettings();
                }
                FontSettings.Apply(other.FontSettings);
            }
        }

        public class Serializer : Serializer<InfoActionData>
        {
            public override void SerializeConstructor(InfoActionData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("ActionKey", value.ActionKey);
                writer.Write("Enabled", value.Enabled);
                writer.Write("Label", value.Label);
                writer.Write("Title", value.Title);
                writer.Write("Description", value.Description);
                writer.Write("MediaSettings", value.MediaSettings);
                writer.Write("FontSettings", value.FontSettings);
            }

            /// <summary>
            /// Keys must stay in step with SerializeConstructor; here both settings objects are
            /// taken as the reader returns them, not merged.
            /// </summary>
            public override InfoActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new InfoActionData
                {
                    Id = reader.Read<Guid>("Id"),
                    ActionKey = reader.Read<Guid>("ActionKey"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    Label = reader.Read<string>("Label"),
                    Title = reader.Read<string>("Title"),
                    Description = reader.Read<string>("Description"),
                    MediaSettings = reader.Read<MediaSettings>("MediaSettings"),
                    FontSettings = reader.Read<FontSettings>("FontSettings"),
                };
            }
        }
    }
}
