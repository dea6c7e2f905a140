/*
 * Holds one partial change to an annotation and merges such changes in order. Each nullable field,
 * and each reference field, means "no change" when null. Apply layers one change over the receiver
 * field by field, and the five nested settings objects are merged through their own Apply rather
 * than swapped in. The nested Serializer writes and reads every field by name and in the same
 * order, folding an unset TargetObjectId into Pid.Empty on write and back into null on read.
 * Defaults is a separate table of plain fallback values.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A partial change to an on-model annotation: every field is nullable so a state can override
    /// only what it sets, and the rest come from earlier states or Defaults.
    /// </summary>
    public class LegacyHitPointChangeData
    {
        /// <summary>
        /// Non-nullable, so it is Guid.Empty until assigned or read. Serializer writes and reads it
        /// as a plain Guid, while every other value field goes through its nullable form.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// The transform parts are each optional, so one state can move an annotation without
        /// touching its rotation or scale.
        /// </summary>
        public Vector3? Position;
        public Quaternion? Rotation;
        public Vector3? Scale;

        public bool? Enabled;
        public bool? EnabledInXr;
        public bool? ScaleWithCameraDistance;
        public float? ScaleFactor;
        /// <summary>
        /// Nullable so that an earlier state's choice of Image or Hex survives a later change that
        /// leaves it null.
        /// </summary>
        public BackgroundTypeEnum? BackgroundType;
        /// <summary>
        /// A plain string, so null plays the role of "unset" as it does for the nullable value
        /// fields. An empty string counts as a set value and overrides in Apply.
        /// </summary>
        public string MediaSettingsId;
        public bool? FaceCamera;
        public bool? RenderOnTop;
        public bool? RelativeToTarget;

        public bool? DisplayLine;
        public bool? DisplayText;
        public bool? DisplayBackground;

        public float? LineStartWidth;
        public float? LineEndWidth;

        public string Text;

        public string Name;

        public HorizontalWrapMode? HorizontalWrapMode;
        public VerticalWrapMode? VerticalWrapMode;
        public TextAnchor? TextAnchor;

        public Color? LineColor;
        public Color? TextColor;
        public Color? BackgroundColor;

        /// <summary>
        /// Nullable so Apply can tell "no change" apart from a set target. A change holding
        /// Pid.Empty as a value still overrides in Apply, but after a Serializer round trip that
        /// same value comes back as null.
        /// </summary>
        public Pid? TargetObjectId;
        /// <summary>
        /// Written and read as a Guid? with no substitution, unlike TargetObjectId.
        /// </summary>
        public Guid? BackgroundFileId;

        /// <summary>
        /// Reference-typed nested settings: null means "no change", and a non-null instance is
        /// merged into the receiver's own instance by Apply.
        /// </summary>
        public MediaSettings MediaSettings;
        public FontSettings FontSettings;
        public ActionData ActionData;

        public UiElementData TextUiElementData;
        public UiElementData BackgroundUiElementData;

        /// <summary>
        /// The background is the image of BackgroundFileId (a plain rectangle without one) or the
        /// built-in hexagon.
        /// </summary>
        public enum BackgroundTypeEnum
        {
            Image,
            Hex
        }

        /// <summary>
        /// Values used when a field is still null after all changes are applied. Some entries, such
        /// as IsMuted, IsLoopable and FontSize, have no matching field on this type.
        /// </summary>
        public static class Defaults
        {
            /// <summary>
            /// Declared static readonly rather than const because Vector3, Quaternion and Color are
            /// structs, which cannot be const; the bools and numbers follow the same form.
            /// </summary>
            public readonly static Vector3 Position = Vector3.zero;
            public readonly static Quaternion Rotation = Quaternion.identity;
            public readonly static Vector3 Scale = Vector3.one;

            public readonly static bool Enabled = true;
            public readonly static bool IsMuted = false;
            public readonly static bool IsLoopable = true;
            public readonly static bool FaceCamera = true;
            public readonly static bool RenderOnTop = true;
            public readonly static bool RelativeToTarget = false;

            public readonly static bool DisplayLine = true;
            public readonly static bool DisplayText = true;
            public readonly static bool DisplayBackground = true;

            /// <summary>
            /// Both widths are equal, so the default line has no taper.
            /// </summary>
            public readonly static float LineStartWidth = 0.01f;
            public readonly static float LineEndWidth = 0.01f;

            public readonly static int FontSize = 80;

            /// <summary>
            /// With both defaults null, a fully unset annotation has no text and no name.
            /// </summary>
            public readonly static string Text = null;
            public readonly static string Name = null;

            public readonly static HorizontalWrapMode HorizontalWrapMode = HorizontalWrapMode.Overflow;
            public readonly static VerticalWrapMode VerticalWrapMode = VerticalWrapMode.Overflow;
            public readonly static TextAnchor TextAnchor = TextAnchor.MiddleCenter;

            public readonly static Color TextColor = Color.white;
            public readonly static Color LineColor = Color.white;
            public readonly static Color BackgroundColor = Color.white;

            /// <summary>
            /// Matches what Serializer writes when TargetObjectId is null.
            /// </summary>
            public readonly static Pid TargetObjectId = Pid.Empty;
            public readonly static Guid BackgroundFileId = Guid.Empty;
        }

        /// <summary>
        /// Layers other's set values over this one; null fields in other keep the current value. Id
        /// and Name are never copied.
        /// </summary>
        public void Apply(LegacyHitPointChangeData other)
        {
            // Each ?? keeps the receiver's value when other's is null, so the last applied set
            // value wins. Example: the receiver has Scale (2,2,2); applying a change with a null
            // Scale keeps (2,2,2), while applying one with Scale (1,1,1) replaces it.
            Position = other.Position ?? Position;
            Rotation = other.Rotation ?? Rotation;
            Scale = other.Scale ?? Scale;

            // A false value in other is still a set value and overrides; only null is skipped.
            // This is why the flags are bool? rather than bool.
            Enabled = other.Enabled ?? Enabled;
            EnabledInXr = other.EnabledInXr ?? EnabledInXr;
            ScaleWithCameraDistance = other.ScaleWithCameraDistance ?? ScaleWithCameraDistance;
            ScaleFactor = other.ScaleFactor ?? ScaleFactor;
            BackgroundType = other.BackgroundType ?? BackgroundType;
            MediaSettingsId = other.MediaSettingsId ?? MediaSettingsId;
            FaceCamera = other.FaceCamera ?? FaceCamera;
            RenderOnTop = other.RenderOnTop ?? RenderOnTop;
            RelativeToTarget = other.RelativeToTarget ?? RelativeToTarget;

            DisplayLine = other.DisplayLine ?? DisplayLine;
            DisplayText = other.DisplayText ?? DisplayText;
            DisplayBackground = other.DisplayBackground ?? DisplayBackground;

            LineStartWidth = other.LineStartWidth ?? LineStartWidth;
            LineEndWidth = other.LineEndWidth ?? LineEndWidth;

            // A null Text means "unchanged", so an applied change cannot clear existing text back
            // to null; an empty string can.
            Text = other.Text ?? Text;

            HorizontalWrapMode = other.HorizontalWrapMode ?? HorizontalWrapMode;
            VerticalWrapMode = other.VerticalWrapMode ?? VerticalWrapMode;
            TextAnchor = other.TextAnchor ?? TextAnchor;

            LineColor = other.LineColor ?? LineColor;
            TextColor = other.TextColor ?? TextColor;
            BackgroundColor = other.BackgroundColor ?? BackgroundColor;

            // A Pid.Empty held as a value in other is not null, so it overrides the current target
            // here.
            TargetObjectId = other.TargetObjectId ?? TargetObjectId;

            BackgroundFileId = other.BackgroundFileId ?? BackgroundFileId;

            // Nested settings are merged rather than replaced: an empty holder is created on first
            // use so a partial change keeps the values it does not set.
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

            // Other's nested instance is never assigned to this object here. Only a new or
            // existing holder owned by the receiver is passed to Apply.
            if (other.ActionData != null)
            {
                if (ActionData == null)
                {
                    ActionData = new ActionData();
                }
                ActionData.Apply(other.ActionData);
            }

            if (other.TextUiElementData != null)
            {
                if (TextUiElementData == null)
                {
                    TextUiElementData = new UiElementData();
                }
                TextUiElementData.Apply(other.TextUiElementData);
            }

            if (other.BackgroundUiElementData != null)
            {
                if (BackgroundUiElementData == null)
                {
                    BackgroundUiElementData = new UiElementData();
                }
                BackgroundUiElementData.Apply(other.BackgroundUiElementData);
            }
        }

        /// <summary>
        /// Every name written in SerializeConstructor is read under the same name and in the same
        /// order in DeserializeConstructor, so a field added to one side needs the matching entry
        /// on the other.
        /// </summary>
        public class Serializer : Serializer<LegacyHitPointChangeData>
        {
            public override void SerializeConstructor(LegacyHitPointChangeData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);

                // Nullable values are passed to the writer as they are, so how an unset field is
                // stored is left to the writer.
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("Scale", value.Scale);

                writer.Write("LineColor", value.LineColor);
                writer.Write("TextColor", value.TextColor);
                writer.Write("BackgroundColor", value.BackgroundColor);

                // A null target is written as Pid.Empty because the field is read as a plain Pid,
                // not a nullable one.
                if (value.TargetObjectId != null)
                {
                    writer.Write("TargetObjectId", value.TargetObjectId.Value);
                }
                else
                {
                    writer.Write("TargetObjectId", Pid.Empty);
                }

                writer.Write("BackgroundFileId", value.BackgroundFileId);

                writer.Write("Enabled", value.Enabled);
                writer.Write("EnabledInXr", value.EnabledInXr);
                writer.Write("ScaleWithCameraDistance", value.ScaleWithCameraDistance);
                writer.Write("ScaleFactor", value.ScaleFactor);
                writer.Write("BackgroundType", value.BackgroundType);
                writer.Write("MediaSettingsId", value.MediaSettingsId);
                writer.Write("FaceCamera", value.FaceCamera);
                writer.Write("RenderOnTop", value.RenderOnTop);
                writer.Write("RelativeToTarget", value.RelativeToTarget);

                writer.Write("DisplayLine", value.DisplayLine);
                writer.Write("DisplayText", value.DisplayText);
                writer.Write("DisplayBackground", value.DisplayBackground);

                writer.Write("LineStartWidth", value.LineStartWidth);
                writer.Write("LineEndWidth", value.LineEndWidth);

                writer.Write("Text", value.Text);

                writer.Write("Name", value.Name);

                writer.Write("HorizontalWrapMode", value.HorizontalWrapMode);
                writer.Write("VerticalWrapMode", value.VerticalWrapMode);
                writer.Write("TextAnchor", value.TextAnchor);

                // Nested objects are handed to the writer whole, and they may be null.
                writer.Write("MediaSettings", value.MediaSettings);

                writer.Write("FontSettings", value.FontSettings);

                writer.Write("ActionData", value.ActionData);

                writer.Write("TextUiElementData", value.TextUiElementData);
                writer.Write("BackgroundUiElementData", value.BackgroundUiElementData);
            }

            /// <summary>
            /// Version is ignored; missing fields depend on what the reader returns for an absent
            /// name.
            /// </summary>
            public override LegacyHitPointChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var hitPointData = new LegacyHitPointChangeData();
                // Read as a plain Guid, matching the non-nullable write.
                hitPointData.Id = reader.Read<Guid>("Id");
                hitPointData.Position = reader.Read<Vector3?>("Position");
                hitPointData.Rotation = reader.Read<Quaternion?>("Rotation");
                hitPointData.Scale = reader.Read<Vector3?>("Scale");

                hitPointData.LineColor = reader.Read<Color?>("LineColor");
                hitPointData.TextColor = reader.Read<Color?>("TextColor");
                hitPointData.BackgroundColor = reader.Read<Color?>("BackgroundColor");

                // Stored Pid.Empty is read back as null, undoing the serializer's substitution, so
                // an unset and an empty target look the same after a round trip.
                hitPointData.TargetObjectId = new Pid?(reader.Read<Pid>("TargetObjectId"));

                // The comparison is lifted to Pid?, so it is true only when a value is present and
                // that value equals Pid.Empty.
                if (hitPointData.TargetObjectId == Pid.Empty)
                {
                    hitPointData.TargetObjectId = null;
                }

                hitPointData.BackgroundFileId = reader.Read<Guid?>("BackgroundFileId");

                hitPointData.Enabled = reader.Read<bool?>("Enabled");
                hitPointData.EnabledInXr = reader.Read<bool?>("EnabledInXr");
                hitPointData.ScaleWithCameraDistance = reader.Read<bool?>("ScaleWithCameraDistance");
                hitPointData.ScaleFactor = reader.Read<float?>("ScaleFactor");
                hitPointData.BackgroundType = reader.Read<BackgroundTypeEnum?>("BackgroundType");
                // Read as a string, so an absent or null entry leaves the field null, which means
                // "no change" in Apply.
                hitPointData.MediaSettingsId = reader.Read<string>("MediaSettingsId");
                hitPointData.FaceCamera = reader.Read<bool?>("FaceCamera");
                hitPointData.RenderOnTop = reader.Read<bool?>("RenderOnTop");
                hitPointData.RelativeToTarget = reader.Read<bool?>("RelativeToTarget");
                hitPointData.DisplayLine = reader.Read<bool?>("DisplayLine");
                hitPointData.DisplayText = reader.Read<bool?>("DisplayText");
                hitPointData.DisplayBackground = reader.Read<bool?>("DisplayBackground");

                hitPointData.LineStartWidth = reader.Read<float?>("LineStartWidth");
                hitPointData.LineEndWidth = reader.Read<float?>("LineEndWidth");
                hitPointData.Text = reader.Read<string>("Text");
                hitPointData.Name = reader.Read<string>("Name");
                hitPointData.HorizontalWrapMode = reader.Read<HorizontalWrapMode?>("HorizontalWrapMode");
                hitPointData.VerticalWrapMode = reader.Read<VerticalWrapMode?>("VerticalWrapMode");
                hitPointData.TextAnchor = reader.Read<TextAnchor?>("TextAnchor");

                // A null nested object read here makes Apply leave the receiver's settings for
                // that group untouched.
                hitPointData.MediaSettings = reader.Read<MediaSettings>("MediaSettings");

                hitPointData.FontSettings = reader.Read<FontSettings>("FontSettings");

                hitPointData.ActionData = reader.Read<ActionData>("ActionData");

                hitPointData.TextUiElementData = reader.Read<UiElementData>("TextUiElementData");
                hitPointData.BackgroundUiElementData = reader.Read<UiElementData>("BackgroundUiElementData");

                // Fields not set by the stored data keep whatever the reader returned for them,
                // which is usually null, so the result can be layered over earlier states with
                // Apply.
                return hitPointData;
            }
        }
    }
}
