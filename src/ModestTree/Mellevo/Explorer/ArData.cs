/*
 * Holds optional AR tracking settings: a list of root ids; surface, image and object tracking
 * switches; a position and rotation plus a separate object position and rotation; two tracker
 * keys; and a surface type. Fields are nullable so that null means unset, and Defaults lists the
 * fallback values. The nested Serializer writes the current layout. When reading, it uses the
 * stream version to rebuild fields from older layouts: a single stored root id becomes a list,
 * object tracking fields missing before version 162 are set explicitly, and streams before 172
 * take the object pose from the Position and Rotation keys.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ArData
    {
        public static class Defaults
        {
            /// <summary>
            /// There is no default list, and null means no root ids. This is the same result the
            /// reader gives for a legacy Pid.Empty root.
            /// </summary>
            public static List<Pid> RootIds = null;
            public static Vector3 Position = Vector3.zero;
            public static Quaternion Rotation = new Quaternion(0f, 1f, 0f, -4.371139E-08f);
            public static Vector3 ObjectPosition = Vector3.zero;
            public static Quaternion ObjectRotation = Quaternion.identity;
            public static float Size = 0.1f;
            public static bool IsSurfaceTrackingEnabled = true;
            public static bool IsImageTrackingEnabled = false;
            public static bool IsObjectTrackingEnabled = false;
            public static Guid ImageTrackerAssetKey = Guid.Empty;
            public static Guid ObjectTrackerAssetKey = Guid.Empty;
            public static SurfaceTrackingType SurfaceTrackingMode = SurfaceTrackingType.Floor;
        }

        public List<Pid> RootIds;
        public float? Size;
        public bool? IsSurfaceTrackingEnabled;
        public bool? IsImageTrackingEnabled;

        public Vector3? Position;
        public Quaternion? Rotation;

        public bool? IsObjectTrackingEnabled;
        public Vector3? ObjectPosition;
        public Quaternion? ObjectRotation;

        public Guid? ImageTrackerAssetKey;
        /// <summary>
        /// Both serializer sides store this under the key "ObjectTrackerAssetKey", not under the
        /// field's own name. That key string must stay unchanged for existing data to load.
        /// </summary>
        public Guid? ObjectTrackerProductionKey;

        public SurfaceTrackingType? SurfaceTrackingMode;

        public enum SurfaceTrackingType
        {
            None,
            Walls,
            Floor,
            FloorAndWalls,
            Ceiling,

            // The same surfaces under the names the newer scene controller uses
            Ground = Floor,
            /// <summary>
            /// Ground and Horizontal both equal Floor, so all three compare equal. Converting such
            /// a value to text cannot show which of these names was meant.
            /// </summary>
            Horizontal = Floor,
            Wall = Walls,
            AnyPlane = FloorAndWalls,
        }
        public class Serializer : Serializer<ArData>
        {
            public override void SerializeConstructor(ArData value, ISerializationWriter writer)
            {
                // The list is written under the singular key "RootId", the same key older streams
                // used for a single Pid. The reader tells the two forms apart only by version.
                writer.Write("RootId", value.RootIds);
                writer.Write(nameof(Position), value.Position);
                writer.Write(nameof(Rotation), value.Rotation);

                writer.Write(nameof(Size), value.Size);
                writer.Write(nameof(IsSurfaceTrackingEnabled), value.IsSurfaceTrackingEnabled);
                writer.Write(nameof(IsImageTrackingEnabled), value.IsImageTrackingEnabled);

                writer.Write(nameof(IsObjectTrackingEnabled), value.IsObjectTrackingEnabled);

                writer.Write(nameof(ImageTrackerAssetKey), value.ImageTrackerAssetKey);
                writer.Write("ObjectTrackerAssetKey", value.ObjectTrackerProductionKey);

                writer.Write(nameof(ObjectPosition), value.ObjectPosition);
                writer.Write(nameof(ObjectRotation), value.ObjectRotation);

                writer.Write(nameof(SurfaceTrackingMode), value.SurfaceTrackingMode);
            }

            public override ArData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new ArData();

                // Before version 211, this key held one Pid. Pid.Empty means no root and leaves
                // RootIds null; any other id p becomes the one-element list [p].
                if (version < 211)
                {
                    Pid? legacyRootId = reader.Read<Pid>("RootId");
                    if (legacyRootId == Pid.Empty)
                    {
                        legacyRootId = null;
                    }
                    if (legacyRootId.HasValue)
                    {
                        data.RootIds = new List<Pid>() { legacyRootId.Value };
                    }
                }
                else
                {
                    data.RootIds = reader.Read<List<Pid>>("RootId");
                }

                data.Position = reader.Read<Vector3?>(nameof(Position));
                data.Rotation = reader.Read<Quaternion?>(nameof(Rotation));

                data.Size = reader.Read<float?>(nameof(Size));
                data.IsSurfaceTrackingEnabled = reader.Read<bool?>(nameof(IsSurfaceTrackingEnabled));
                data.IsImageTrackingEnabled = reader.Read<bool?>(nameof(IsImageTrackingEnabled));

                // Streams before version 162 have no object tracking switch. The value is set to
                // false rather than left null, which matches Defaults.IsObjectTrackingEnabled.
                if (version >= 162)
                {
                    data.IsObjectTrackingEnabled = reader.Read<bool?>(nameof(IsObjectTrackingEnabled));
                }
                else
                {
                    data.IsObjectTrackingEnabled = false;
                }

                data.ImageTrackerAssetKey = reader.Read<Guid?>(nameof(ImageTrackerAssetKey));
                
                // There is likewise no object tracker key before version 162, so the field is
                // explicitly set to null.
                if (version >= 162)
                {
                    data.ObjectTrackerProductionKey = reader.Read<Guid?>("ObjectTrackerAssetKey");
                }
                else
                {
                    data.ObjectTrackerProductionKey = null;
                }

                // Before version 172 there were no separate object pose entries. ObjectPosition
                // and ObjectRotation therefore read the Position and Rotation keys again and start
                // out equal to those values.
                if (version >= 172)
                {
                    data.ObjectPosition = reader.Read<Vector3?>(nameof(ObjectPosition));
                    data.ObjectRotation = reader.Read<Quaternion?>(nameof(ObjectRotation));
                }
                else
                {
                    data.ObjectPosition = reader.Read<Vector3?>(nameof(Position));
                    data.ObjectRotation = reader.Read<Quaternion?>(nameof(Rotation));
                }

                data.SurfaceTrackingMode = reader.Read<SurfaceTrackingType?>(nameof(SurfaceTrackingMode));

                return data;
            }
        }
    }
}
