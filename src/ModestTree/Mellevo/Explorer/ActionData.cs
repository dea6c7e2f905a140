/*
 * Holds the settings of one action: its keys, labels and text, the ids it points to, an action
 * type, nested animation, media and font settings, scripts and popup placement. Apply layers
 * another instance over this one, copying set values and merging the three nested settings objects
 * field by field. PopulateFromActionData fills a target from a source, using Defaults for missing
 * labels and type. The Serializer writes and reads the stored fields under string keys, and the
 * enums name the action kinds and the popup positions as combined bit flags.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ActionData
    {
        /// <summary>
        /// Id is left alone by Apply and is only set by PopulateFromActionData or the Serializer.
        /// </summary>
        public Guid Id;
        public Guid ActionKey;
        public bool? Enabled;
        public string Label;
        public string Title;
        public string Description;
        public string AnimationName;
        public Guid? FileId;
        public Guid? StateId;
        public ActionTypes? ActionType;
        public Pid? SceneId;
        public string MediaSettingsId;
        public AnimationData AnimationData;
        /// <summary>
        /// Apply and PopulateFromActionData both take the other list's reference as a whole, so its
        /// entries are not merged and later changes to that list show through both objects.
        /// </summary>
        public List<ScriptCallSettings> Scripts;

        public MediaSettings MediaSettings;
        public FontSettings FontSettings;

        // The info popup's size and place; unset, the window keeps its own.
        public float? PopupWidth;
        public float? PopupHeight;
        public PopupAlignment? Alignment;


        public void Apply(ActionData other)
        {
            // ActionKey is non-nullable, so it is always overwritten, even by Guid.Empty; every
            // other plain field below copies only when other sets it.
            ActionKey = other.ActionKey;
            Label = other.Label ?? Label;
            Title = other.Title ?? Title;
            Description = other.Description ?? Description;
            AnimationName = other.AnimationName ?? AnimationName;
            FileId = other.FileId ?? FileId;
            StateId = other.StateId ?? StateId;
            ActionType = other.ActionType ?? ActionType;
            Enabled = other.Enabled ?? Enabled;
            SceneId = other.SceneId ?? SceneId;
            MediaSettingsId = other.MediaSettingsId ?? MediaSettingsId;
            Scripts = other.Scripts ?? Scripts;
            PopupWidth = other.PopupWidth ?? PopupWidth;
            PopupHeight = other.PopupHeight ?? PopupHeight;
            Alignment = other.Alignment ?? Alignment;

            // AnimationData, MediaSettings and FontSettings are merged into this object's own
            // instances, created on first need, so a partly set nested object in other changes
            // only its set fields here.
            if (other.AnimationData != null)
            {
                if (AnimationData == null)
                {
                    AnimationData = new AnimationData();
                }

                AnimationData.Apply(other.AnimationData);
            }

            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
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
                writer.Write("Id", value.Id);
                writer.Write("ActionKey", value.ActionKey);
                writer.Write("Enabled", value.Enabled);
                writer.Write("SceneId", value.SceneId);
                writer.Write("MediaSettingsId", value.MediaSettingsId);
                writer.Write("AnimationData", value.AnimationData);
                writer.Write("Scripts", value.Scripts);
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

            /// <summary>
            /// The version argument is not read. SceneId is read as a nullable Pid, unlike ArData's
            /// RootId, which is mapped through Pid.Empty.
            /// </summary>
            public override ActionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ActionData()
                {
                    Id = reader.Read<Guid>("Id"),
                    ActionKey = reader.Read<Guid>("ActionKey"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    SceneId = reader.Read<Pid?>("SceneId"),
                    MediaSettingsId = reader.Read<string>("MediaSettingsId"),
                    AnimationData = reader.Read<AnimationData>("AnimationData"),
                    Scripts = reader.Read<List<ScriptCallSettings>>("Scripts"),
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
        /// Values run in declaration order, from None at 0 to Toggle at 10.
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
            ChangeLesson,
            Hide,
            Toggle,
            // The info popup (title, text, an image or a video): the action handler's name for it
            Zoom = DisplayInfo,
            /// <summary>
            /// Toggle + 2 gives 12, which leaves 11 without a name; Script, FrontEnd and
            /// ObjectClick then take 13, 14 and 15, so changing anything above moves them.
            /// </summary>
            Animation = Toggle + 2,
            Script,
            FrontEnd,
            ObjectClick
        }

        /// <summary>
        /// Where an info popup sits: the horizontal place in the low four bits, the vertical place
        /// in the next four.
        /// </summary>
        public enum PopupHorizontalAlignment
        {
            Left = 0x01,
            Center = 0x02,
            Right = 0x04
        }

        public enum PopupVerticalAlignment
        {
            Top = 0x10,
            Middle = 0x20,
            Bottom = 0x40
        }

        /// <summary>
        /// Each value ORs one vertical flag with one horizontal flag. MiddleCenter is 0x20 | 0x02 =
        /// 0x22 and BottomRight is 0x40 | 0x04 = 0x44, so masking with 0x0F gives the horizontal
        /// part and masking with 0xF0 gives the vertical part.
        /// </summary>
        public enum PopupAlignment
        {
            TopLeft = PopupVerticalAlignment.Top | PopupHorizontalAlignment.Left,
            TopCenter = PopupVerticalAlignment.Top | PopupHorizontalAlignment.Center,
            TopRight = PopupVerticalAlignment.Top | PopupHorizontalAlignment.Right,
            MiddleLeft = PopupVerticalAlignment.Middle | PopupHorizontalAlignment.Left,
            MiddleCenter = PopupVerticalAlignment.Middle | PopupHorizontalAlignment.Center,
            MiddleRight = PopupVerticalAlignment.Middle | PopupHorizontalAlignment.Right,
            BottomLeft = PopupVerticalAlignment.Bottom | PopupHorizontalAlignment.Left,
            BottomCenter = PopupVerticalAlignment.Bottom | PopupHorizontalAlignment.Center,
            BottomRight = PopupVerticalAlignment.Bottom | PopupHorizontalAlignment.Right
        }

        /// <summary>
        /// Fills data from the source, with Defaults for the unset labels and type. The ids of the
        /// state, file and scene object stay null when unset, as the actions check for them.
        /// </summary>
        public static void PopulateFromActionData(ActionData data, ActionData sourceData)
        {
            // With a null source every ?. yields null, so the target gets Guid.Empty for Id and
            // ActionKey, Enabled true, ActionType None, empty strings and null for the rest.
            // AnimationData and Scripts are taken by reference here, not merged as in Apply.
            data.Id = sourceData?.Id ?? Guid.Empty;
            data.ActionKey = sourceData?.ActionKey ?? Guid.Empty;
            // Enabled falls back to a literal true rather than to a Defaults entry.
            data.Enabled = sourceData?.Enabled ?? true;
            data.ActionType = sourceData?.ActionType ?? Defaults.ActionType;
            data.Label = sourceData?.Label ?? Defaults.Label;
            data.Title = sourceData?.Title ?? Defaults.Title;
            data.Description = sourceData?.Description ?? Defaults.Description;
            data.AnimationName = sourceData?.AnimationName ?? Defaults.AnimationName;
            data.FileId = sourceData?.FileId;
            data.StateId = sourceData?.StateId;
            data.SceneId = sourceData?.SceneId;
            data.MediaSettingsId = sourceData?.MediaSettingsId;
            data.MediaSettings = sourceData?.MediaSettings;
            data.FontSettings = sourceData?.FontSettings;
            data.AnimationData = sourceData?.AnimationData;
            data.Scripts = sourceData?.Scripts;
        }

        /// <summary>
        /// The label fallbacks are empty strings, not null, so PopulateFromActionData always leaves
        /// Label, Title, Description and AnimationName non-null.
        /// </summary>
        public static class Defaults
        {
            public static readonly string Label = string.Empty;
            public static readonly string Title = string.Empty;
            public static readonly string Description = string.Empty;
            public static readonly string AnimationName = string.Empty;
            public static readonly Guid FileId = Guid.Empty;
            public static readonly Guid StateId = Guid.Empty;
            public static readonly ActionTypes ActionType = ActionTypes.None;

            public static readonly bool VideoMuted = false;
            public static readonly bool VideoLoop = true;
        }
    }
}
