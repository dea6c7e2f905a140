/*
 * Holds the optional animation settings of a scene object or an action, where every field is
 * nullable so that null means the setting is not set at this level. Apply lays one partial set
 * over another, while PopulateFromAnimationData fills every field from a source or from the
 * mutable Defaults. Two serializers store the six fields under their own field names, and the file
 * serializer also upgrades old streams by version. The resolver classes each read one setting,
 * either from a scene object's own AnimationData or from the AnimationData inside an ActionData,
 * and fall back to Defaults when nothing is set.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// An instance with all fields null is valid and means nothing is overridden. Both Apply and
    /// the resolvers skip null fields, so a lookup can fall through to another instance or to
    /// Defaults.
    /// </summary>
    public class AnimationData
    {
        /// <summary>
        /// Fallback values used by PopulateFromAnimationData and by each resolver's GetDefault.
        /// These are plain static fields, not read-only, and GetDefault reads them on every call,
        /// so assigning one at runtime changes every later lookup.
        /// </summary>
        public static class Defaults
        {
            public static AnimationPlayModes AnimationPlayMode = AnimationPlayModes.PlayOnce;
            public static float AnimationNormalizedTime = 0;
            public static float AnimationPlaySpeed = 1;
            public static bool IsPaused = false;
            /// <summary>
            /// This is a placeholder rather than null. While it stays non-empty, a resolved name is
            /// never null or empty, because the resolvers and PopulateFromAnimationData both turn a
            /// null or empty name into this value.
            /// </summary>
            public static string AnimationName = "None";
            /// <summary>
            /// Data that never states this value is treated as disabled. Serializer instead sets
            /// true for streams older than version 159, so old saved data does not reach this
            /// default.
            /// </summary>
            public static bool AnimationEnabled = false;
        }

        /// <summary>
        /// Each field is null when this instance leaves the setting unset. Apply copies only
        /// non-null values. For AnimationName, the resolvers and PopulateFromAnimationData also
        /// treat an empty string as unset.
        /// </summary>
        public bool? AnimationEnabled;
        public AnimationPlayModes? AnimationPlayMode;
        public float? AnimationNormalizedTime;
        public float? AnimationPlaySpeed;
        public bool? IsPaused;
        public string AnimationName;

        /// <summary>
        /// Speed choices as label and multiplier pairs, in ascending order from 0.05 to 8, ten
        /// entries in all. The 1x entry equals Defaults.AnimationPlaySpeed. The list is shared by
        /// all callers and exposed only through IReadOnlyList.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, float>> AnimationSpeeds = new List<KeyValuePair<string, float>>
        {
            new KeyValuePair<string, float>("0.05x", 0.05f),
            new KeyValuePair<string, float>("0.1x", 0.1f),
            new KeyValuePair<string, float>("0.25x", 0.25f),
            new KeyValuePair<string, float>("0.5x", 0.5f),
            new KeyValuePair<string, float>("0.75x", 0.75f),
            new KeyValuePair<string, float>("1x", 1f),
            new KeyValuePair<string, float>("1.5x", 1.5f),
            new KeyValuePair<string, float>("2x", 2f),
            new KeyValuePair<string, float>("4x", 4f),
            new KeyValuePair<string, float>("8x", 8f),
        };

        /// <summary>
        /// Contains one label for each of the three distinct play modes. The Once alias is left out
        /// because it would only repeat PlayOnce.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, AnimationPlayModes>> ReadableAnimationPlayModes = new List<KeyValuePair<string, AnimationPlayModes>>
        {
            new KeyValuePair<string, AnimationPlayModes>("Play Once", AnimationPlayModes.PlayOnce),
            new KeyValuePair<string, AnimationPlayModes>("Loop", AnimationPlayModes.Loop),
            new KeyValuePair<string, AnimationPlayModes>("Ping Pong", AnimationPlayModes.PingPong),
        };

        /// <summary>
        /// Overlays other onto this instance field by field: a non-null value in other wins, and a
        /// null keeps the current value. For example, if this has speed 1 and mode Loop and other
        /// has only speed 2, the result is speed 2 with mode Loop. A null other changes nothing.
        /// Because ?? checks only for null, an empty AnimationName in other still replaces this
        /// name.
        /// </summary>
        public void Apply(AnimationData other)
        {
            if (other == null)
            {
                return;
            }

            AnimationEnabled = other.AnimationEnabled ?? AnimationEnabled;
            AnimationPlayMode = other.AnimationPlayMode ?? AnimationPlayMode;
            AnimationNormalizedTime = other.AnimationNormalizedTime ?? AnimationNormalizedTime;
            AnimationPlaySpeed = other.AnimationPlaySpeed ?? AnimationPlaySpeed;
            IsPaused = other.IsPaused ?? IsPaused;
            AnimationName = other.AnimationName ?? AnimationName;
        }

        /// <summary>
        /// Unlike Apply, this overwrites every field of data: each value comes from sourceData when
        /// set and otherwise from Defaults. A null sourceData gives all defaults, but data itself
        /// must not be null. For example, a source with only AnimationPlaySpeed 2 gives speed 2,
        /// PlayOnce, time 0, not paused, disabled, and name "None".
        /// </summary>
        public static void PopulateFromAnimationData(AnimationData data, AnimationData sourceData)
        {
            data.AnimationEnabled = sourceData?.AnimationEnabled ?? Defaults.AnimationEnabled;
            data.AnimationPlayMode = sourceData?.AnimationPlayMode ?? Defaults.AnimationPlayMode;
            data.AnimationNormalizedTime = sourceData?.AnimationNormalizedTime ?? Defaults.AnimationNormalizedTime;
            data.AnimationPlaySpeed = sourceData?.AnimationPlaySpeed ?? Defaults.AnimationPlaySpeed;
            data.IsPaused = sourceData?.IsPaused ?? Defaults.IsPaused;
            // The name check uses IsNullOrEmpty rather than ??, so an empty source name also falls
            // back to Defaults.AnimationName.
            data.AnimationName = !string.IsNullOrEmpty(sourceData?.AnimationName) ? sourceData.AnimationName : Defaults.AnimationName;
        }

        public enum AnimationPlayModes
        {
            PlayOnce,
            Loop,
            PingPong,
            /// <summary>
            /// Once has the same underlying value as PlayOnce. The two compare equal, so a switch
            /// cannot list them as separate cases.
            /// </summary>
            Once = PlayOnce,
        }

        /// <summary>
        /// Writes the six fields under their field names. The read side takes the stream version so
        /// that data from older layouts can be upgraded.
        /// </summary>
        public class Serializer : Serializer<AnimationData>
        {
            public override void SerializeConstructor(AnimationData value, ISerializationWriter writer)
            {
                writer.Write(nameof(AnimationEnabled), value.AnimationEnabled);
                writer.Write(nameof(AnimationPlayMode), value.AnimationPlayMode);
                writer.Write(nameof(AnimationNormalizedTime), value.AnimationNormalizedTime);
                writer.Write(nameof(AnimationPlaySpeed), value.AnimationPlaySpeed);
                writer.Write(nameof(IsPaused), value.IsPaused);
                writer.Write(nameof(AnimationName), value.AnimationName);
            }

            public override AnimationData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new AnimationData();

                // Streams before version 159 have no AnimationEnabled entry, so nothing is read
                // and the animation is marked enabled. This differs from
                // Defaults.AnimationEnabled, which is false. Newer streams read whatever was
                // stored, including null.
                if (version < 159)
                {
                    data.AnimationEnabled = true;
                }
                else
                {
                    data.AnimationEnabled = reader.Read<bool?>(nameof(AnimationEnabled));
                }
                data.AnimationPlayMode = reader.Read<AnimationPlayModes?>(nameof(AnimationPlayMode));
                data.AnimationNormalizedTime = reader.Read<float?>(nameof(AnimationNormalizedTime));
                data.AnimationPlaySpeed = reader.Read<float?>(nameof(AnimationPlaySpeed));
                data.IsPaused = reader.Read<bool?>(nameof(IsPaused));
                data.AnimationName = reader.Read<string>(nameof(AnimationName));

                return data;
            }
        }

        /// <summary>
        /// Uses the same fields and keys as Serializer, but the read side ignores version and
        /// always reads AnimationEnabled. It therefore has no upgrade path for streams without that
        /// entry.
        /// </summary>
        public class NetworkSerializer : Serializer<AnimationData>
        {
            public override void SerializeConstructor(AnimationData value, ISerializationWriter writer)
            {
                writer.Write(nameof(AnimationEnabled), value.AnimationEnabled);
                writer.Write(nameof(AnimationPlayMode), value.AnimationPlayMode);
                writer.Write(nameof(AnimationNormalizedTime), value.AnimationNormalizedTime);
                writer.Write(nameof(AnimationPlaySpeed), value.AnimationPlaySpeed);
                writer.Write(nameof(IsPaused), value.IsPaused);
                writer.Write(nameof(AnimationName), value.AnimationName);
            }

            public override AnimationData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new AnimationData()
                {
                    AnimationEnabled = reader.Read<bool?>(nameof(AnimationEnabled)),
                    AnimationPlayMode = reader.Read<AnimationPlayModes?>(nameof(AnimationPlayMode)),
                    AnimationNormalizedTime = reader.Read<float?>(nameof(AnimationNormalizedTime)),
                    AnimationPlaySpeed = reader.Read<float?>(nameof(AnimationPlaySpeed)),
                    IsPaused = reader.Read<bool?>(nameof(IsPaused)),
                    AnimationName = reader.Read<string>(nameof(AnimationName)),
                };
            }
        }

        /// <summary>
        /// Provides one shared instance per setting. The first six look in a scene object's own
        /// AnimationData. The Action ones look in the AnimationData carried by an ActionData,
        /// either on a scene object or on a tool action.
        /// </summary>
        public static class Resolvers
        {
            public static readonly AnimationPlayModeResolver AnimationPlayMode = new AnimationPlayModeResolver();
            public static readonly AnimationNormalizedTimeResolver AnimationNormalizedTime = new AnimationNormalizedTimeResolver();
            public static readonly AnimationPlaySpeedResolver AnimationPlaySpeed = new AnimationPlaySpeedResolver();
            public static readonly IsPausedResolver IsPaused = new IsPausedResolver();
            public static readonly AnimationNameResolver AnimationName = new AnimationNameResolver();
            public static readonly AnimationEnabledResolver AnimationEnabled = new AnimationEnabledResolver();

            public static readonly ActionAnimationPlayModeResolver ActionAnimationPlayMode = new ActionAnimationPlayModeResolver();
            public static readonly ActionAnimationNormalizedTimeResolver ActionAnimationNormalizedTime = new ActionAnimationNormalizedTimeResolver();
            public static readonly ActionAnimationPlaySpeedResolver ActionAnimationPlaySpeed = new ActionAnimationPlaySpeedResolver();
            public static readonly ActionIsPausedResolver ActionIsPaused = new ActionIsPausedResolver();
            public static readonly ActionAnimationNameResolver ActionAnimationName = new ActionAnimationNameResolver();
            public static readonly ActionAnimationEnabledResolver ActionAnimationEnabled = new ActionAnimationEnabledResolver();
        }

        /// <summary>
        /// Base class for resolvers of a scene object's own animation settings. The three lookups
        /// are sealed, so subclasses supply only TryGetLocal and GetDefault. Only the scene-object
        /// lookup can succeed: the state and tool-action lookups always return the default with
        /// false.
        /// </summary>
        public abstract class DataResolver<T> : DataResolver<AnimationData, T>
        {
            protected sealed override bool TryGetFromSceneObject(Util.Pid sceneObjectId, StateData state, out T value)
            {
                // Both state and the change data for this id may be null; either case leaves value
                // at the default and returns false.
                var sceneObjectData = state?.GetSceneObjectChangeData(sceneObjectId);
                // GetSceneObjectValue is called only when the object actually has AnimationData.
                // If it returns false, the value it produced is overwritten with the default.
                if (sceneObjectData?.AnimationData != null && GetSceneObjectValue(sceneObjectData.AnimationData, sceneObjectId, state, out value))
                {
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromState(StateData owningState, out T value)
            {
                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromStateToolAction(Guid actionId, StateData state, out T value)
            {
                value = GetDefault();
                return false;
            }
        }

        /// <summary>
        /// Reads the AnimationData inside a scene object's ActionData instead of the object's own.
        /// Unlike DataResolver&lt;T&gt;, it can also resolve a value from a tool action looked up
        /// by id in the state.
        /// </summary>
        public abstract class ActionDataResolver<T> : DataResolver<AnimationData, T>
        {
            protected sealed override bool TryGetFromSceneObject(Util.Pid sceneObjectId, StateData state, out T value)
            {
                var sceneObjectData = state?.GetSceneObjectChangeData(sceneObjectId);
                // Either ActionData or its AnimationData may be missing; both cases give the
                // default with false.
                if (sceneObjectData?.ActionData?.AnimationData != null && GetSceneObjectValue(sceneObjectData.ActionData.AnimationData, sceneObjectId, state, out value))
                {
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromState(StateData owningState, out T value)
            {
                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromStateToolAction(Guid toolId, StateData state, out T value)
            {
                // A null state or a missing tool action entry gives the default. When the entry
                // exists, its ActionData.AnimationData is passed on even if null, and
                // GetStateToolActionValue decides the outcome.
                var toolActionData = state?.GetToolActionData(toolId);
                if (toolActionData != null)
                {
                    if (GetStateToolActionValue(toolActionData?.ActionData?.AnimationData, toolId, state, out value))
                    {
                        return true;
                    }
                }

                value = GetDefault();
                return false;
            }
        }

        /// <summary>
        /// Returns the stored mode with true when data has one. Otherwise it returns the current
        /// Defaults.AnimationPlayMode with false, so callers always get a usable value and the flag
        /// tells whether the value was explicitly set.
        /// </summary>
        public class AnimationPlayModeResolver : DataResolver<AnimationPlayModes>
        {
            protected override bool TryGetLocal(AnimationData data, out AnimationPlayModes value)
            {
                if (data != null && data.AnimationPlayMode.HasValue)
                {
                    value = data.AnimationPlayMode.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override AnimationPlayModes GetDefault()
            {
                return Defaults.AnimationPlayMode;
            }
        }

        /// <summary>
        /// Follows the same pattern for normalized time: a null data or an unset value resolves to
        /// 0 with false.
        /// </summary>
        public class AnimationNormalizedTimeResolver : DataResolver<float>
        {
            protected override bool TryGetLocal(AnimationData data, out float value)
            {
                if (data != null && data.AnimationNormalizedTime.HasValue)
                {
                    value = data.AnimationNormalizedTime.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override float GetDefault()
            {
                return Defaults.AnimationNormalizedTime;
            }
        }

        /// <summary>
        /// An unset speed resolves to 1, which matches the 1x entry in AnimationSpeeds, and returns
        /// false.
        /// </summary>
        public class AnimationPlaySpeedResolver : DataResolver<float>
        {
            protected override bool TryGetLocal(AnimationData data, out float value)
            {
                if (data != null && data.AnimationPlaySpeed.HasValue)
                {
                    value = data.AnimationPlaySpeed.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override float GetDefault()
            {
                return Defaults.AnimationPlaySpeed;
            }
        }

        /// <summary>
        /// An unset pause flag resolves to false, meaning not paused, and the method returns false.
        /// </summary>
        public class IsPausedResolver : DataResolver<bool>
        {
            protected override bool TryGetLocal(AnimationData data, out bool value)
            {
                if (data != null && data.IsPaused.HasValue)
                {
                    value = data.IsPaused.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override bool GetDefault()
            {
                return Defaults.IsPaused;
            }
        }

        /// <summary>
        /// Unlike the nullable fields, the name counts as unset when it is empty as well as when it
        /// is null. For example, "" resolves to "None" with false.
        /// </summary>
        public class AnimationNameResolver : DataResolver<string>
        {
            protected override bool TryGetLocal(AnimationData data, out string value)
            {
                if (!string.IsNullOrEmpty(data?.AnimationName))
                {
                    value = data.AnimationName;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override string GetDefault()
            {
                return Defaults.AnimationName;
            }
        }

        /// <summary>
        /// An unset value resolves to false. Data read by Serializer from a stream before version
        /// 159 already has true here, so it does not reach this default.
        /// </summary>
        public class AnimationEnabledResolver : DataResolver<bool>
        {
            protected override bool TryGetLocal(AnimationData data, out bool value)
            {
                if (data != null && data.AnimationEnabled.HasValue)
                {
                    value = data.AnimationEnabled.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override bool GetDefault()
            {
                return Defaults.AnimationEnabled;
            }
        }

        /// <summary>
        /// This is the action counterpart of AnimationPlayModeResolver and uses the same per-field
        /// logic. Only where data comes from differs, through ActionDataResolver.
        /// </summary>
        public class ActionAnimationPlayModeResolver : ActionDataResolver<AnimationPlayModes>
        {
            protected override bool TryGetLocal(AnimationData data, out AnimationPlayModes value)
            {
                if (data != null && data.AnimationPlayMode.HasValue)
                {
                    value = data.AnimationPlayMode.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override AnimationPlayModes GetDefault()
            {
                return Defaults.AnimationPlayMode;
            }
        }

        public class ActionAnimationNormalizedTimeResolver : ActionDataResolver<float>
        {
            protected override bool TryGetLocal(AnimationData data, out float value)
            {
                if (data != null && data.AnimationNormalizedTime.HasValue)
                {
                    value = data.AnimationNormalizedTime.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override float GetDefault()
            {
                return Defaults.AnimationNormalizedTime;
            }
        }

        public class ActionAnimationPlaySpeedResolver : ActionDataResolver<float>
        {
            protected override bool TryGetLocal(AnimationData data, out float value)
            {
                if (data != null && data.AnimationPlaySpeed.HasValue)
                {
                    value = data.AnimationPlaySpeed.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override float GetDefault()
            {
                return Defaults.AnimationPlaySpeed;
            }
        }

        public class ActionIsPausedResolver : ActionDataResolver<bool>
        {
            protected override bool TryGetLocal(AnimationData data, out bool value)
            {
                if (data != null && data.IsPaused.HasValue)
                {
                    value = data.IsPaused.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override bool GetDefault()
            {
                return Defaults.IsPaused;
            }
        }

        /// <summary>
        /// As with AnimationNameResolver, an empty name on the action's AnimationData is treated as
        /// unset and resolves to the default name.
        /// </summary>
        public class ActionAnimationNameResolver : ActionDataResolver<string>
        {
            protected override bool TryGetLocal(AnimationData data, out string value)
            {
                if (!string.IsNullOrEmpty(data?.AnimationName))
                {
                    value = data.AnimationName;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override string GetDefault()
            {
                return Defaults.AnimationName;
            }
        }

        /// <summary>
        /// An unset action enable flag resolves to false, so the animation is treated as off unless
        /// the action explicitly turns it on.
        /// </summary>
        public class ActionAnimationEnabledResolver : ActionDataResolver<bool>
        {
            protected override bool TryGetLocal(AnimationData data, out bool value)
            {
                if (data != null && data.AnimationEnabled.HasValue)
                {
                    value = data.AnimationEnabled.Value;
                    return true;
                }
                value = GetDefault();
                return false;
            }

            protected override bool GetDefault()
            {
                return Defaults.AnimationEnabled;
            }
        }
    }
}
