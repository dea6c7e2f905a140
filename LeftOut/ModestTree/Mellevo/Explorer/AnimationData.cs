/*
 * Holds optional animation playback settings, where a null field means unset, and layers one set
 * over another with Apply, which copies only the other side's non-null values. Clear sets every
 * field back to null, and Defaults gives fallback values that nothing in this class applies. The
 * nested Serializer writes and reads the five fields under fixed string keys, so a changed key
 * stops older data from reading back into that field.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class AnimationData
    {
        public AnimationPlayModes? AnimationPlayMode;
        public float? AnimationNormalizedTime;
        public float? AnimationPlaySpeed;
        public bool? IsPaused;
        public string AnimationName;

        public enum AnimationPlayModes
        {
            PlayOnce,
            Loop,
            PingPong
        }

        public static class Defaults
        {
            public static AnimationPlayModes AnimationPlayMode = AnimationPlayModes.PlayOnce;
            public static float AnimationNormalizedTime = 0;
            public static float AnimationPlaySpeed = 1;
            public static bool IsPaused = true;
            public static string AnimationName = "None";
        }

        /// <summary>
        /// Non-null values in other win, and nulls keep the current value. For example, with this
        /// at PlaySpeed 2 and other at PlaySpeed null and IsPaused false, the result keeps speed 2
        /// and becomes unpaused.
        /// </summary>
        public void Apply(AnimationData other)
        {
            AnimationPlayMode = other.AnimationPlayMode ?? AnimationPlayMode;
            AnimationNormalizedTime = other.AnimationNormalizedTime ?? AnimationNormalizedTime;
            AnimationPlaySpeed = other.AnimationPlaySpeed ?? AnimationPlaySpeed;
            IsPaused = other.IsPaused ?? IsPaused;;
            AnimationName = other.AnimationName ?? AnimationName;
        }

        /// <summary>
        /// Leaves every field unset, so a following Apply fills only what its source sets.
        /// </summary>
        public void Clear()
        {
            AnimationPlayMode = null;
            AnimationNormalizedTime = null;
            AnimationPlaySpeed = null;
            IsPaused = null;
            AnimationName = null;
        }

        public class Serializer : Serializer<AnimationData>
        {
            public override void SerializeConstructor(AnimationData value, ISerializationWriter writer)
            {
                writer.Write("AnimationPlayMode", value.AnimationPlayMode);
                writer.Write("AnimationNormalizedTime", value.AnimationNormalizedTime);
                writer.Write("AnimationPlaySpeed", value.AnimationPlaySpeed);
                writer.Write("IsPaused", value.IsPaused);
                writer.Write("AnimationName", value.AnimationName);
            }

            /// <summary>
            /// The version argument is not read here, so every stored version maps to the same five
            /// keys.
            /// </summary>
            public override AnimationData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new AnimationData()
                {
                    AnimationPlayMode = reader.Read<AnimationPlayModes?>("AnimationPlayMode"),
                    AnimationNormalizedTime = reader.Read<float?>("AnimationNormalizedTime"),
                    AnimationPlaySpeed = reader.Read<float?>("AnimationPlaySpeed"),
                    IsPaused = reader.Read<bool?>("IsPaused"),
                    AnimationName = reader.Read<string>("AnimationName"),
                };
            }
        }
    }
}
