using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A layerable action record: null fields mean "not set here", so a later layer overrides only
    /// the values it actually carries, and readers fall back to Defaults.
    /// </summary>
    public class ActionData
    {
        public Guid ActionKey;
        public string Label;
        public string Title;
        public string Description;
        public string AnimationName;
        public Guid? FileId;
        public Guid? StateId;
        public ActionTypes? ActionType;

        public MediaSettings MediaSettings;
        public FontSettings FontSettings;


        public void Apply(ActionData other)
        {
            // ActionKey is a non-nullable Guid, so it is always taken from the other layer, even
            // when that layer holds Guid.Empty.
            ActionKey = other.ActionKey;
            Label = other.Label ?? Label;
            Title = other.Title ?? Title;
            Description = other.Description ?? Description;
            AnimationName = other.AnimationName ?? AnimationName;
            FileId = other.FileId ?? FileId;
            StateId = other.StateId ?? StateId;
            ActionType = other.ActionType ?? ActionType;

            // Nested settings merge field by field instead of being replaced, so a layer that sets
            // only one media value keeps the rest from earlier layers.
            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
                    // Created lazily so a record with no layer carrying media settings stays null
                    // and serializes as absent.
                    MediaSettings = new MediaSettings();
                }

                MediaSettings.Apply(other.MediaSettings);
            }

            if (other.FontSettings != null)
            {
                if (FontSettings == null)
                {
                    FontSettings = new FontSettings();
                }

                FontSettings.Apply(other.FontSettings);
            }
        }

        public class Serializer : Serializer<ActionData>
        {
            public override void SerializeConstructor(ActionData value, ISerializationWriter writer)
            {
                // Field names are the stored keys; renaming one here without renaming it in
                // DeserializeConstructor makes saved data read back as unset.
                writer.Write("ActionKey", value.ActionKey);
                writer.Write("Label", value.Label);
                writer.Write("Title", value.Title);
                writer.Write("Description", value.Description);
                writer.Write("AnimationName", value.AnimationName);
                writer.Write("FileId", value.FileId);
                writer.Write("StateId", value.StateId);
                writer.Write("ActionType", value.ActionType);

                writer.Write("MediaSettings", value.MediaSettings);
                writer.Write("FontSettings", value.FontSettings);
            }

            public override ActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // The version argument is ignored, so every stored version is read with the same
                // field names.
                return new ActionData()
                {
                    ActionKey = reader.Read<Guid>("ActionKey"),
                    Label = reader.Read<string>("Label"),
                    Title = reader.Read<string>("Title"),
                    Description = reader.Read<string>("Description"),
                    AnimationName = reader.Read<string>("AnimationName"),
                    FileId = reader.Read<Guid?>("FileId"),
                    StateId = reader.Read<Guid?>("StateId"),
                    ActionType = reader.Read<ActionTypes?>("ActionType"),

                    MediaSettings = reader.Read<MediaSettings>("MediaSettings"),
                    FontSettings = reader.Read<FontSettings>("FontSettings")
                };
            }
        }

        /// <summary>
        /// Member order matters if the writer stores enums by number; insert new values at the end.
        /// </summary>
        public enum ActionTypes
        {
            None,
            DisplayVideo,
            DisplayImage,
            DisplayInfo,
            Inspect,
            PlayAnimation,
            PlayAudio,
            ChangeState,
            ChangeLesson
        }

        public static class Defaults
        {
            public static readonly string Label = string.Empty;
            public static readonly string Title = string.Empty;
            public static readonly string Description = string.Empty;
            public static readonly string AnimationName = string.Empty;
            public static readonly Guid FileId = Guid.Empty;
            public static readonly Guid StateId = Guid.Empty;
            public static readonly ActionTypes ActionType = ActionTypes.None;

            /// <summary>
            /// These video defaults have no matching field on ActionData itself and apply to
            /// MediaSettings values left unset.
            /// </summary>
            public static readonly bool VideoMuted = false;
            public static readonly bool VideoLoop = true;
        }
    }
}
