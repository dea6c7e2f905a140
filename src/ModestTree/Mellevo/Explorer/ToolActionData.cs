/*
 * Holds a tool action: its Guid, an ActionData and icon settings. It also provides a merge method
 * and a serializer. Apply copies the plain fields over unconditionally and merges the nested
 * objects only when the source has them. The serializer stores the Guid under the key
 * "ToolActionKey", and reads every field back under the same keys it wrote.
 */
using System;
using ModestTree.Util;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class ToolActionData
    {
        public Guid Id;
        public ActionData ActionData;

        public string IconSettingsId;
        public MediaSettings IconSettings;

        /// <summary>
        /// A null other leaves this instance unchanged. Id and IconSettingsId are always
        /// overwritten, even with an empty or null value. A null nested object in other keeps the
        /// local one instead. For example, if other.IconSettingsId is null, ours becomes null, but
        /// if other.IconSettings is null, ours is kept.
        /// </summary>
        public void Apply(
            ToolActionData other)
        {
            if (other == null)
            {
                return;
            }

            Id = other.Id;
            IconSettingsId = other.IconSettingsId;

            if (other.IconSettings != null)
            {
                // A local object is created when missing, so the nested Apply has a target to
                // merge into.
                if (IconSettings == null)
                {
                    IconSettings = new MediaSettings();
                }

                IconSettings.Apply(other.IconSettings);
            }

            if (other.ActionData != null)
            {
                if (ActionData == null)
                {
                    ActionData = new ActionData();
                }

                ActionData.Apply(other.ActionData);
            }
        }

        public class Serializer : Serializer<ToolActionData>
        {
            public override void SerializeConstructor(ToolActionData value, ISerializationWriter writer)
            {
                writer.Write("ToolActionKey", value.Id);
                writer.Write("ActionData", value.ActionData);
                writer.Write("IconSettingsId", value.IconSettingsId);
                writer.Write("IconSettings", value.IconSettings);
            }

            public override ToolActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ToolActionData
                {
                    Id = reader.Read<Guid>("ToolActionKey"),
                    ActionData = reader.Read<ActionData>("ActionData"),
                    IconSettingsId = reader.Read<string>("IconSettingsId"),
                    IconSettings = reader.Read<MediaSettings>("IconSettings"),
                };
            }
        }

        public static class Defaults
        {
            public static readonly ActionData ActionData;
        }
    }
}
