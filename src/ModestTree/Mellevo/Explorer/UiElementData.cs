using ModestTree.Util;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Layout values for a UI element: position, rotation, scale, anchors, pivot and size. Each
    /// value is nullable, and null means unset. Apply overlays another instance's set values onto
    /// this one, so partial overrides can be layered.
    /// </summary>
    public class UiElementData
    {

        /// <summary>
        /// Fallback values. Nothing in this class reads them, and the instance fields start as null
        /// rather than at these values.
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

            /// <summary>
            /// Each value is read as the same nullable type its field holds, so a field written as
            /// null returns as null rather than as a zero vector.
            /// </summary>
            public override UiElementData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new UiElementData();
                data.Position = reader.Read<Vector2?>("Position");
                data.Rotation = reader.Read<Quaternion?>("Rotation");
                data.Scale = reader.Read<Vector3?>("Scale");

                data.AnchorMin = reader.Read<Vector2?>("AnchorMin");
                data.AnchorMax = reader.Read<Vector2?>("AnchorMax");
                data.Pivot = reader.Read<Vector2?>("Pivot");
                data.Size = reader.Read<Vector2?>("Size");

                return data;
            }
        }

        public Vector2? Position = null;
        public Quaternion? Rotation = null;
        public Vector3? Scale = null;
        public Vector2? AnchorMin = null;
        public Vector2? AnchorMax = null;
        public Vector2? Pivot = null;
        public Vector2? Size = null;

        /// <summary>
        /// Only values that are set in other replace ours. For example, if ours has Position (1,2)
        /// and Size (3,3), and other has Position null and Size (5,5), the result is Position (1,2)
        /// and Size (5,5). A null other does nothing. Apply can never reset a field back to null.
        /// </summary>
        public void Apply(UiElementData other)
        {
            if (other == null)
            {
                return;
            }

            Position = other.Position != null ? other.Position : Position;
            Rotation = other.Rotation != null ? other.Rotation : Rotation;
            Scale = other.Scale != null ? other.Scale : Scale;
            AnchorMin = other.AnchorMin != null ? other.AnchorMin : AnchorMin;
            AnchorMax = other.AnchorMax != null ? other.AnchorMax : AnchorMax;
            Pivot = other.Pivot != null ? other.Pivot : Pivot;
            Size = other.Size != null ? other.Size : Size;
        }
    }
}
