/*
 * Stores one drawn shape: its id, point list, transform, origin and end points, line thickness and
 * colour gradient. A nested Serializer writes and reads all of these under fixed keys.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawShapeData
    {
        public Guid Id;
        /// <summary>
        /// Created empty so a new instance never starts with null Points; deserialization appends
        /// into this list.
        /// </summary>
        public List<Vector3> Points = new List<Vector3>();

        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public Vector3 Origin;
        public Vector3 End;

        public float LineThickness;
        public Gradient ColorGradient;

        public class Serializer : Serializer<DrawShapeData>
        {
            public override void SerializeConstructor(DrawShapeData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("Scale", value.Scale);
                writer.Write("Origin", value.Origin);
                writer.Write("End", value.End);
                writer.Write("LineThickness", value.LineThickness);
                writer.Write("ColorGradient", value.ColorGradient);
                writer.Write("Points", value.Points);
            }

            /// <summary>
            /// The version argument is ignored, so every stored version is read the same way.
            /// </summary>
            public override DrawShapeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new DrawShapeData();
                data.Id = reader.Read<Guid>("Id");
                data.Position = reader.Read<Vector3>("Position");
                data.Rotation = reader.Read<Quaternion>("Rotation");
                data.Scale = reader.Read<Vector3>("Scale");
                data.Origin = reader.Read<Vector3>("Origin");
                data.End = reader.Read<Vector3>("End");
                data.LineThickness = reader.Read<float>("LineThickness");
                data.ColorGradient = reader.Read<Gradient>("ColorGradient");
                // AddRange copies the read points into the list made by the field initializer;
                // List<T>.AddRange throws ArgumentNullException if the reader yields null for
                // Points.
                data.Points.AddRange(
                    reader.Read<List<Vector3>>("Points"));
                return data;
            }
        }
    }
}
