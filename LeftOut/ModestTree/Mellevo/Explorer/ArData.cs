/*
 * Holds optional AR placement and tracking settings, each null field meaning unset, with Defaults
 * as fallback values and a Serializer that stores them under string keys. The serializer treats
 * RootId differently from the other fields: a null root id is written as Pid.Empty, and a
 * Pid.Empty that is read is turned back into null.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Has no Apply or Clear, so its fields are set directly or by the Serializer.
    /// </summary>
    public class ArData
    {
        public Pid? RootId;
        public Vector3? Position;
        public Quaternion? Rotation;
        public float? Size;
        public bool? IsSurfaceTrackingEnabled;
        public bool? IsImageTrackingEnabled;
        public Guid? ImageTrackerAssetKey;
        public SurfaceTrackingType? SurfaceTrackingMode;

        public enum SurfaceTrackingType
        {
            None,
            Walls,
            Floor,
            FloorAndWalls
        }

        public static class Defaults
        {
            /// <summary>
            /// Pid.Empty here matches the value the Serializer writes for a null RootId.
            /// </summary>
            public static Pid RootId = Pid.Empty;
            public static Vector3 Position = Vector3.zero;
            public static Quaternion Rotation = Quaternion.identity;
            public static float Size = 0.1f;
            public static bool IsSurfaceTrackingEnabled = true;
            public static bool IsImageTrackingEnabled = false;
            public static Guid ImageTrackerAssetKey = Guid.Empty;
            public static SurfaceTrackingType SurfaceTrackingMode = SurfaceTrackingType.Floor;
        }

        public class Serializer : Serializer<ArData>
        {
            public override void SerializeConstructor(ArData value, ISerializationWriter writer)
            {
                // Need to do this because PID serializaer doesn't support nulls
                if (value.RootId != null && value.RootId.HasValue)
                {
                    writer.Write("RootId", value.RootId.Value);
                }
                else
                {
                    // An unset RootId and one set to Pid.Empty produce the same stored value.
                    writer.Write("RootId", Pid.Empty);
                }

                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("Size", value.Size);
                writer.Write("IsSurfaceTrackingEnabled", value.IsSurfaceTrackingEnabled);
                writer.Write("IsImageTrackingEnabled", value.IsImageTrackingEnabled);
                writer.Write("ImageTrackerAssetKey", value.ImageTrackerAssetKey);
                writer.Write("SurfaceTrackingMode", value.SurfaceTrackingMode);
            }

            public override ArData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new ArData();

                // Need to do this because PID serializaer doesn't support nulls
                data.RootId = reader.Read<Pid>("RootId");

                // Maps a stored Pid.Empty back to null, so after a round trip a RootId of
                // Pid.Empty and an unset one both read as null; any other id is kept as read.
                if (data.RootId != null && data.RootId.HasValue && data.RootId == Pid.Empty)
                {
                    data.RootId = null;
                }

                // The remaining fields are read back as nullables directly, with no sentinel
                // mapping like RootId's.
                data.Position = reader.Read<Vector3?>("Position");
                data.Rotation = reader.Read<Quaternion?>("Rotation");
                data.Size = reader.Read<float?>("Size");
                data.IsSurfaceTrackingEnabled = reader.Read<bool?>("IsSurfaceTrackingEnabled");
                data.IsImageTrackingEnabled = reader.Read<bool?>("IsImageTrackingEnabled");
                data.ImageTrackerAssetKey = reader.Read<Guid?>("ImageTrackerAssetKey");
                data.SurfaceTrackingMode = reader.Read<SurfaceTrackingType?>("SurfaceTrackingMode");
                return data;
            }
        }
    }
}
