/*
 * Holds optional layout values for a UI element, where null means this layer does not set the
 * value. Apply overlays the non-null values of another layer, and the nested Serializer
 * round-trips every field by key with nulls kept.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using ModestTree.Util;
    using UnityEngine;

    [Serializable]
    public class UiElementData
    {
        /// <summary>
        /// Position and Size are 2D, but Scale is a Vector3.
        /// </summary>
        public Vector2? Position;
        public Quaternion? Rotation;
        public Vector3? Scale;

        public Vector2? AnchorMin;
        public Vector2? AnchorMax;
        public Vector2? Pivot;

        public Vector2? Size;

        /// <summary>
        /// A merge can set a value but never clear one, because a null in other keeps the current
        /// value. Example: Pivot is (0,0) and other.Pivot is null, so Pivot stays (0,0).
        /// </summary>
        public void Apply(UiElementData other)
        {
            Position = other.Position ?? Position;

            Rotation = other.Rotation ?? Rotation;
            Scale = other.Scale ?? Scale;

            AnchorMin = other.AnchorMin ?? AnchorMin;
            AnchorMax = other.AnchorMax ?? AnchorMax;
            Pivot = other.Pivot ?? Pivot;

            Size = other.Size ?? Size;
        }

        /// <summary>
        /// Gives one value per field. These are mutable static fields, not constants, and neither
        /// Apply nor the Serializer reads them.
        /// </summary>
        public static class Defaults
        {
            public static Vector2 Position = Vector2.zero;
            public static Quaternion Rotation = Quaternion.identity;
            public static Vector3 Scale = Vector3.one;

            public static Vector2 AnchorMin = Vector2.zero;
            public static Vector2 AnchorMax = Vector2.one;
            public static Vector2 Pivot = Vector2.zero;

            public static Vector2 Size = Vector2.zero;
        }

        /// <summary>
        /// Writes each nullable field under its own name and reads it back under the same key, so
        /// an unset value stays null after a round trip.
        /// </summary>
        public class Serializer : Serializer<UiElementData>
        {
            public override void SerializeConstructor(UiElementData value, ISerializationWriter writer)
            {
                writer.Write("Position", value.Position);

                writer.Write("Rotation", value.Rotation);
                writer.Write("Scale", value.Scale);

                writer.Write("AnchorMin", value.AnchorMin);
                writer.Write("AnchorMax", value.AnchorMax);
                writer.Write("Pivot", value.Pivot);

                writer.Write("Size", value.Size);
            }

            public override UiElementData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new UiElementData
                {
                    Position = reader.Read<Vector2?>("Position", false),

                    Rotation = reader.Read<Quaternion?>("Rotation", false),
                    Scale = reader.Read<Vector3?>("Scale", false),

                    AnchorMin = reader.Read<Vector2?>("AnchorMin", false),
                    AnchorMax = reader.Read<Vector2?>("AnchorMax", false),
                    Pivot = reader.Read<Vector2?>("Pivot", false),

                    Size = reader.Read<Vector2?>("Size", false),
                };
            }
        }
    }
}
