/*
 * Describes a partial change to one scene object, identified by a Pid: a null field or null nested
 * object means "leave as is", and a non-null one carries the new value. Apply folds another change
 * into this one, which lets several changes combine into one record, with the incoming values
 * winning. Nested media, action, animation and expand data are merged through their own Apply
 * methods. Clear empties the record back to all-unset, and the Serializer stores every field,
 * nested objects included, under keys spelled like the field names.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneObjectChangeData
    {
        /// <summary>
        /// Id is the only field that is not optional, and neither Apply nor Clear touches it, so a
        /// record keeps its target object through merging and clearing.
        /// </summary>
        public Pid Id;
        public Vector3? OffsetPosition;
        public Quaternion? OffsetRotation;
        public Vector3? OffsetScale;
        public OverlayTypes? OverlayType;
        public Color? OverlayColor;
        public float? Opacity;
        public Guid? FileId;
        public bool? IsVisible;
        public bool? SolidColor;
        public bool? IsHighlighted;
        public bool? IsTeleportArea;
        public bool? IsPhysicsEnabled;
        public MediaSettings MediaSettings;
        public ActionData ActionData;
        public AnimationData AnimationData;
        public ExpandData ExpandData;

        /// <summary>
        /// Merges other onto this: every nullable field takes other's value when set and keeps its
        /// own otherwise. An Opacity of 0.5 here survives when other.Opacity is null but becomes
        /// 0.2 when other sets 0.2. Unlike MediaSettings.Apply, the Id is not copied.
        /// </summary>
        public void Apply(SceneObjectChangeData other)
        {
            OffsetPosition = other.OffsetPosition ?? OffsetPosition;
            OffsetRotation = other.OffsetRotation ?? OffsetRotation;
            OffsetScale = other.OffsetScale ?? OffsetScale;
            OverlayType = other.OverlayType ?? OverlayType;
            OverlayColor = other.OverlayColor ?? OverlayColor;
            Opacity = other.Opacity ?? Opacity;
            FileId = other.FileId ?? FileId;
            IsVisible = other.IsVisible ?? IsVisible;
            SolidColor = other.SolidColor ?? SolidColor;
            IsHighlighted = other.IsHighlighted ?? IsHighlighted;
            IsTeleportArea = other.IsTeleportArea ?? IsTeleportArea;
            IsPhysicsEnabled = other.IsPhysicsEnabled ?? IsPhysicsEnabled;

            // A nested object present in other is never assigned by reference. When this side has
            // none, a new instance is created first and other's values are merged into it, so this
            // record holds its own object rather than other's. For example, with no MediaSettings
            // here and other carrying one with Volume 0.3, a new MediaSettings is made and its
            // Volume becomes 0.3. A null nested object in other leaves this side's object
            // untouched.
            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                    MediaSettings = new MediaSettings();

                MediaSettings.Apply(other.MediaSettings);
            }
            if (other.ActionData != null)
            {
                if (ActionData == null)
                    ActionData = new ActionData();

                ActionData.Apply(other.ActionData);
            }
            if (other.AnimationData != null)
            {
                if (AnimationData == null)
                    AnimationData = new AnimationData();

                AnimationData.Apply(other.AnimationData);
            }
            if (other.ExpandData != null)
            {
                if (ExpandData == null)
                    ExpandData = new ExpandData();

                ExpandData.Apply(other.ExpandData);
            }
        }

        /// <summary>
        /// Resets every optional field and drops the nested objects entirely instead of clearing
        /// them, leaving only Id in place.
        /// </summary>
        public void Clear()
        {
            OffsetPosition = null;
            OffsetRotation = null;
            OffsetScale = null;
            OverlayType = null;
            OverlayColor = null;
            Opacity = null;
            FileId = null;
            IsVisible = null;
            SolidColor = null;
            IsHighlighted = null;
            IsTeleportArea = null;
            IsPhysicsEnabled = null;
            MediaSettings = null;
            ActionData = null;
            AnimationData = null;
            ExpandData = null;
        }

        public enum OverlayTypes
        {
            NoEffect,
            Xray,
            ColoredTexture,
            FlatColor,
            Glow
        }

        /// <summary>
        /// Vector3, Quaternion, Color and Guid values cannot be C# constants, so those defaults are
        /// static readonly while the float and bool ones are const.
        /// </summary>
        public static class Defaults
        {
            public static readonly Vector3 OffsetPosition = Vector3.zero;
            public static readonly Quaternion OffsetRotation = Quaternion.identity;
            public static readonly Vector3 OffsetScale = Vector3.zero;
            public static readonly OverlayTypes OverlayType = OverlayTypes.NoEffect;
            public static readonly Color OverlayColor = Color.yellow;
            public const float Opacity = 0.5f;
            public static readonly Guid FileId = Guid.Empty;
            public const bool SolidColor = false;
            public const bool IsMuted = false;
            public const bool IsVisible = true;
            public const bool IsHighlighted = false;
            public const bool IsTeleportArea = false;
            public const bool IsPhysicsEnabled = false;
            public const bool IsLoopable = true;
        }

        public class Serializer : Serializer<SceneObjectChangeData>
        {
            /// <summary>
            /// Every key is written whether or not its value is set, including nested objects that
            /// are null.
            /// </summary>
            public override void SerializeConstructor(SceneObjectChangeData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("OffsetPosition", value.OffsetPosition);
                writer.Write("OffsetRotation", value.OffsetRotation);
                writer.Write("OffsetScale", value.OffsetScale);
                writer.Write("OverlayType", value.OverlayType);
                writer.Write("OverlayColor", value.OverlayColor);
                writer.Write("Opacity", value.Opacity);
                writer.Write("FileId", value.FileId);
                writer.Write("IsVisible", value.IsVisible);
                writer.Write("SolidColor", value.SolidColor);
                writer.Write("IsHighlighted", value.IsHighlighted);
                writer.Write("IsTeleportArea", value.IsTeleportArea);
                writer.Write("IsPhysicsEnabled", value.IsPhysicsEnabled);
                writer.Write("MediaSettings", value.MediaSettings);
                writer.Write("ActionData", value.ActionData);
                writer.Write("AnimationData", value.AnimationData);
                writer.Write("ExpandData", value.ExpandData);
            }

            /// <summary>
            /// Builds a new record straight from the reader, with Id read as a Pid and each
            /// optional field read as the nullable type it was written with.
            /// </summary>
            public override SceneObjectChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new SceneObjectChangeData
                {
                    Id = reader.Read<Pid>("Id"),
                    OffsetPosition = reader.Read<Vector3?>("OffsetPosition"),
                    OffsetRotation = reader.Read<Quaternion?>("OffsetRotation"),
                    OffsetScale = reader.Read<Vector3?>("OffsetScale"),
                    OverlayType = reader.Read<OverlayTypes?>("OverlayType"),
                    OverlayColor = reader.Read<Color?>("OverlayColor"),
                    Opacity = reader.Read<float?>("Opacity"),
                    FileId = reader.Read<Guid?>("FileId"),
                    IsVisible = reader.Read<bool?>("IsVisible"),
                    SolidColor = reader.Read<bool?>("SolidColor"),
                    IsHighlighted = reader.Read<bool?>("IsHighlighted"),
                    IsTeleportArea = reader.Read<bool?>("IsTeleportArea"),
                    IsPhysicsEnabled = reader.Read<bool?>("IsPhysicsEnabled"),
                    MediaSettings = reader.Read<MediaSettings>("MediaSettings"),
                    ActionData = reader.Read<ActionData>("ActionData"),
                    AnimationData = reader.Read<AnimationData>("AnimationData"),
                    ExpandData = reader.Read<ExpandData>("ExpandData")
                };
            }
        }
    }
}
