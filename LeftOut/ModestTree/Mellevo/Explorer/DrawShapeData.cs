/*
 * Holds the editable state of one drawn shape as reactive values that observers can follow as they
 * change. The nested serializer converts that state to and from named fields. The constructor sets
 * the defaults, and deserialization builds through that constructor and then overwrites every
 * value with the stored one. A round trip therefore keeps the Id, all fields and the point list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawShapeData
    {
        public Guid Id { get; private set; }
        public ReactiveProperty<Vector3> Position = new ReactiveProperty<Vector3>();
        public ReactiveProperty<Quaternion> Rotation = new ReactiveProperty<Quaternion>();
        public ReactiveProperty<Vector3> Scale = new ReactiveProperty<Vector3>();

        /// <summary>
        /// Origin and End hold the two end positions of the shape; the constructor starts them 0.5
        /// units apart along x.
        /// </summary>
        public ReactiveProperty<Vector3> Origin = new ReactiveProperty<Vector3>();
        public ReactiveProperty<Vector3> End = new ReactiveProperty<Vector3>();

        public ReactiveProperty<Gradient> ColorGradient = new ReactiveProperty<Gradient>();
        public ReactiveProperty<float> LineThickness = new ReactiveProperty<float>();
        /// <summary>
        /// Points is a reactive collection rather than a property, so it is written out as a copied
        /// list and refilled with AddRange on read.
        /// </summary>
        public ReactiveCollection<Vector3> Points = new ReactiveCollection<Vector3>();



        public DrawShapeData(Guid id)
        {
            Id = id;
            this.Position.Value = Vector3.zero;
            this.Rotation.Value = Quaternion.identity;
            this.Scale.Value = Vector3.one;
            // The gradient gets two alpha keys of 1, at times 0 and 1, so it is fully opaque from
            // start to end; its color keys keep the Gradient defaults.
            this.ColorGradient.Value = new Gradient()
            {
                alphaKeys = new GradientAlphaKey[]{
                new GradientAlphaKey(1f, 0.0f),
                new GradientAlphaKey(1f, 1.0f),
            }
            };

            this.Origin.Value = Vector3.zero;
            this.End.Value = new Vector3(0.5f, 0f, 0f);
        }

        public class Serializer : Serializer<DrawShapeData>
        {
            public override void SerializeConstructor(DrawShapeData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Position", value.Position.Value);
                writer.Write("Rotation", value.Rotation.Value);
                writer.Write("Scale", value.Scale.Value);
                writer.Write("Origin", value.Origin.Value);
                writer.Write("End", value.End.Value);
                writer.Write("ColorGradient", value.ColorGradient.Value);
                writer.Write("LineThickness", value.LineThickness.Value);
                writer.Write("Points", value.Points.ToList());
            }


            public override DrawShapeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // Each nested initializer sets Value on the property that the field initializer
                // already created, and it runs after the constructor, so stored values replace the
                // defaults without replacing the property objects. The version argument is not
                // consulted.
                var drawShapeData = new DrawShapeData(reader.Read<Guid>("Id"))
                {
                    Position = { Value = reader.Read<Vector3>("Position") },
                    Rotation = { Value = reader.Read<Quaternion>("Rotation") },
                    Scale = { Value = reader.Read<Vector3>("Scale") },
                    Origin = { Value = reader.Read<Vector3>("Origin") },
                    End = { Value = reader.Read<Vector3>("End") },
                    ColorGradient = { Value = reader.Read<Gradient>("ColorGradient") },
                    LineThickness = { Value = reader.Read<float>("LineThickness") },
                };

                drawShapeData.Points.AddRange(reader.Read<List<Vector3>>("Points"));
                return drawShapeData;
            }
        }
    }
}
