/*
 * Describes how one scene object, identified by a Pid, differs in a state: offsets, overlay look,
 * visibility flags, media, and action, animation and expand data. A null field means "not set
 * here", which lets changes be layered. Apply copies only the set values of another change over
 * this one and merges nested objects through their own Apply; Clear returns every field except Id
 * to unset. The nested Serializer writes each field by name. It reads older versions by skipping
 * fields that did not exist yet, dropping a retired physics flag and moving an old file id into
 * MediaSettings.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneObjectChangeData
    {
        public Pid Id;
        public Vector3? OffsetPosition;
        public Quaternion? OffsetRotation;
        public Vector3? OffsetScale;
        public OverlayTypes? OverlayType;
        public Color? OverlayColor;
        public float? Intensity;
        public float? Opacity;
        public bool? IsVisible;
        public bool? IsHighlighted;
        public bool? IsTeleportArea;
        public string MediaSettingsId;
        public MediaSettings MediaSettings;
        public ActionData ActionData;
        public AnimationData AnimationData;
        public ExpandData ExpandData;

        /// <summary>
        /// Overlays other onto this object. Each nullable value is taken from other when it has one
        /// and kept otherwise, and Id is never changed. For example, with Opacity 0.5 here, an
        /// other whose Opacity is null leaves 0.5, while an other with 0.8 gives 0.8. A null other
        /// is ignored.
        /// </summary>
        public void Apply(SceneObjectChangeData other)
        {
            if (other == null)
            {
                return;
            }

            OffsetPosition = other.OffsetPosition ?? OffsetPosition;
            OffsetRotation = other.OffsetRotation ?? OffsetRotation;
            OffsetScale = other.OffsetScale ?? OffsetScale;
            OverlayType = other.OverlayType ?? OverlayType;
            OverlayColor = other.OverlayColor ?? OverlayColor;
            Intensity = other.Intensity ?? Intensity;
            Opacity = other.Opacity ?? Opacity;
            IsVisible = other.IsVisible ?? IsVisible;
            IsHighlighted = other.IsHighlighted ?? IsHighlighted;
            IsTeleportArea = other.IsTeleportArea ?? IsTeleportArea;

            // A string cannot use the nullable pattern above, so any non-null id from other simply
            // replaces this one.
            if (other.MediaSettingsId != null)
            {
                MediaSettingsId = other.MediaSettingsId;
            }

            // Nested settings are created here on first need and merged through their own Apply,
            // not assigned. This object therefore never takes over other's nested instance.
            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
                    MediaSettings = new MediaSettings();
                }
                MediaSettings.Apply(other.MediaSettings);
            }

            if (other.ActionData != null)
            {
                if (ActionData == null)
                {
                    ActionData = new ActionData();
                }
                ActionData.Apply(other.ActionData);
            }

            if (other.AnimationData != null)
            {
                if (AnimationData == null)
                {
                    AnimationData = new AnimationData();
                }

                AnimationData.Apply(other.AnimationData);
            }

            if (other.ExpandData != null)
            {
                if (ExpandData == null)
                {
                    ExpandData = new ExpandData();
                }
                ExpandData.Apply(other.ExpandData);
            }
        }

        /// <summary>
        /// Resets every field except Id to null. Nested objects are dropped rather than cleared, so
        /// a later Apply creates fresh ones.
        /// </summary>
        public void Clear()
        {
            OffsetPosition = null;
            OffsetRotation = null;
            OffsetScale = null;
            OverlayType = null;
            OverlayColor = null;
            Intensity = null;
            Opacity = null;
            IsVisible = null;
            IsHighlighted = null;
            IsTeleportArea = null;
            MediaSettingsId = null;

            MediaSettings = null;
            ActionData = null;
            AnimationData = null;
            ExpandData = null;
        }

        public class Serializer : Serializer<SceneObjectChangeData>
        {
            public override void SerializeConstructor(
                SceneObjectChangeData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("OffsetPosition", value.OffsetPosition);
                writer.Write("OffsetRotation", value.OffsetRotation);
                writer.Write("OffsetScale", value.OffsetScale);
                writer.Write("OverlayType", value.OverlayType);
                writer.Write("OverlayColor", value.OverlayColor);
                writer.Write("Intensity", value.Intensity);
                writer.Write("Opacity", value.Opacity);
                writer.Write("IsVisible", value.IsVisible);
                writer.Write("IsHighlighted", value.IsHighlighted);
                writer.Write("IsTeleportArea", value.IsTeleportArea);
                writer.Write("MediaSettingsId", value.MediaSettingsId);
                writer.Write("MediaSettings", value.MediaSettings);
                writer.Write("ActionData", value.ActionData);
                writer.Write("AnimationData", value.AnimationData);
                writer.Write("ExpandData", value.ExpandData);
            }

            public override SceneObjectChangeData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                var result = new SceneObjectChangeData();

                result.Id = reader.Read<Pid>("Id");
                result.OffsetPosition = reader.Read<Vector3?>("OffsetPosition");
                result.OffsetRotation = reader.Read<Quaternion?>("OffsetRotation");
                result.OffsetScale = reader.Read<Vector3?>("OffsetScale");
                result.OverlayType = reader.Read<OverlayTypes?>("OverlayType");
                result.OverlayColor = reader.Read<Color?>("OverlayColor");

                // Intensity was added in version 161; older files leave it null.
                if (version >= 161)
                {
                    result.Intensity = reader.Read<float?>("Intensity");
                }

                result.Opacity = reader.Read<float?>("Opacity");
                result.IsVisible = reader.Read<bool?>("IsVisible");
                result.IsHighlighted = reader.Read<bool?>("IsHighlighted");
                result.IsTeleportArea = reader.Read<bool?>("IsTeleportArea");
                
                // Versions up to 205 stored an IsPhysicsEnabled flag, which is read and dropped.
                if (version <= 205)
                {
                    reader.Read<bool?>("IsPhysicsEnabled");
                }
                
                // MediaSettingsId exists only from version 197 on.
                if(version > 196)
                {
                    result.MediaSettingsId = reader.Read<string>("MediaSettingsId");
                }
                
                result.MediaSettings = reader.Read<MediaSettings>("MediaSettings");

                result.ActionData = reader.Read<ActionData>("ActionData");
                result.AnimationData = reader.Read<AnimationData>("AnimationData");
                result.ExpandData = reader.Read<ExpandData>("ExpandData");

                // Before version 159 a media file id was stored on the change itself. If present,
                // it is moved into MediaSettings, which is created when the file had none.
                if (version < 159)
                {
                    var fileId = reader.Read<Guid?>("FileId");

                    if (fileId != null)
                    {
                        if (result.MediaSettings == null)
                        {
                            result.MediaSettings = new MediaSettings();
                        }
                        result.MediaSettings.FileId = fileId;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Several names share one value; for example, TexturedColor and ShadowHighlight both equal
        /// ColoredTexture. A switch can therefore have only one case label per value, and turning
        /// such a value back into a name may give any of its names.
        /// </summary>
        public enum OverlayTypes
        {
            NoEffect,
            Xray,
            ColoredTexture,
            [EditHint("DisplayName", "Solid Color")]
            FlatColor,
            Glow,
            EmissionColor,

            // The same effects under the names the newer tools use
            None = NoEffect,
            Overlay = Xray,
            ShadowHighlight = ColoredTexture,
            SolidHighlight = FlatColor,
            TexturedColor = ColoredTexture,
        }

        public static class Defaults
        {
            public const float Intensity = 1f;

            public const float Opacity = 0.3f;

            public static readonly Vector3 OffsetPosition = Vector3.zero;
            public static readonly Quaternion OffsetRotation = Quaternion.identity;
            public static readonly Vector3 OffsetScale = Vector3.zero;
            public static readonly OverlayTypes OverlayType = OverlayTypes.NoEffect;
            public static readonly Color OverlayColor = Color.yellow;
            public const bool SolidColor = false;
            public const bool IsMuted = false;
            public const bool IsVisible = true;
            public const bool IsHighlighted = false;
            public const bool IsTeleportArea = false;
            public const bool IsLoopable = true;
        }
    }
}
