/*
 * Holds an optional camera position, rotation and focus distance, where null means unset, and
 * layers another change over it with Apply, which keeps the current value wherever the other is
 * null. Defaults supplies fallbacks, and the Serializer stores the three fields under string keys.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraChangeData
    {
        public Vector3? Position;
        public Quaternion? Rotation;
        public float? FocusDistance;

        public static class Defaults
        {
            /// <summary>
            /// FocusDistance is a compile-time constant, while Position and Rotation are readonly
            /// statics because Vector3 and Quaternion cannot be const.
            /// </summary>
            public const float FocusDistance = 1;
            public static readonly Vector3 Position = Vector3.zero;
            public static readonly Quaternion Rotation = Quaternion.identity;
        }

        /// <summary>
        /// Applying several changes in order leaves each field at the last non-null value among
        /// them.
        /// </summary>
        public void Apply(CameraChangeData other)
        {
            Position = other.Position ?? Position;
            Rotation = other.Rotation ?? Rotation;
            FocusDistance = other.FocusDistance ?? FocusDistance;
        }

        public class Serializer : Serializer<CameraChangeData>
        {
            public override void SerializeConstructor(CameraChangeData value, ISerializationWriter writer)
            {
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("FocusDistance", value.FocusDistance);
            }

            public override CameraChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new CameraChangeData()
                {
                    Position = reader.Read<Vector3?>("Position"),
                    Rotation = reader.Read<Quaternion?>("Rotation"),
                    FocusDistance = reader.Read<float?>("FocusDistance")
                };
            }
        }
    }
}
