/*
 * Holds the editable state of one drawn shape as reactive properties, so observers can react to
 * each change, and copies that state to and from a DrawShapeData record. SetData loads a record
 * into the properties and GetData writes them back out. Together they give a round trip keyed by
 * the Guid fixed at construction.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using ModestTree;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawShapeModel
    {
        /// <summary>
        /// Fixed at construction. GetData stamps it onto outgoing records, and SetData never reads
        /// data.Id, so loading a record cannot change this model's identity.
        /// </summary>
        private readonly Guid _id;

        public ReactiveProperty<Vector3> Position = new ReactiveProperty<Vector3>();
        public ReactiveProperty<Quaternion> Rotation = new ReactiveProperty<Quaternion>();
        public ReactiveProperty<Vector3> Scale = new ReactiveProperty<Vector3>();
        public ReactiveProperty<Vector3> Origin = new ReactiveProperty<Vector3>();
        public ReactiveProperty<Vector3> End = new ReactiveProperty<Vector3>();
        public ReactiveProperty<Gradient> ColorGradient = new ReactiveProperty<Gradient>();
        public ReactiveProperty<float> LineThickness = new ReactiveProperty<float>();
        /// <summary>
        /// The point list is a reactive collection, so subscribers see individual reset and add
        /// events rather than one replaced value.
        /// </summary>
        public ReactiveCollection<Vector3> Points = new ReactiveCollection<Vector3>();

        public DrawShapeModel(
            Guid id)
        {
            _id = id;
            Position.Value = Vector3.zero;
            Rotation.Value = Quaternion.identity;
            Scale.Value = Vector3.one;
            // The default gradient sets only alpha keys, fully opaque at times 0 and 1. Colour
            // keys keep Gradient's own defaults.
            ColorGradient.Value = new Gradient() { alphaKeys = new GradientAlphaKey[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) } };
            Origin.Value = Vector3.zero;
            // By default the line runs from the local origin half a unit along X.
            End.Value = new Vector3(0.5f, 0, 0);
        }

        public Guid Id
        {
            get
            {
                return _id;
            }
        }

        public void SetData(DrawShapeData data)
        {
            Position.Value = data.Position;
            Rotation.Value = data.Rotation;
            Scale.Value = data.Scale;
            Origin.Value = data.Origin;
            End.Value = data.End;
            // Gradient is a reference type, so the model and the record end up sharing one
            // Gradient object.
            ColorGradient.Value = data.ColorGradient;
            LineThickness.Value = data.LineThickness;

            // Clearing before AddRange replaces the list instead of appending to it.
            Points.Clear();
            Points.AddRange(data.Points);
        }

        public void GetData(DrawShapeData data)
        {
            data.Id = _id;
            data.Position = Position.Value;
            data.Rotation = Rotation.Value;
            data.Scale = Scale.Value;
            data.Origin = Origin.Value;
            data.End = End.Value;
            data.ColorGradient = ColorGradient.Value;
            data.LineThickness = LineThickness.Value;

            // The same replace-not-append rule applies to the outgoing record, so a reused data
            // object keeps no points from an earlier call.
            data.Points.Clear();
            data.Points.AddRange(Points);
        }
    }
}
