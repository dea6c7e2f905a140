/*
 * Holds a line layer's overrides as nullable fields, where null means "leave unchanged". Apply
 * merges another change into this one field by field, after the base layer merge. The nested
 * Serializer writes and reads the layer fields first, then these fields by name.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A hit point's line from one of its layers (AnchorLayer, at LineAnchor on it) to a scene
    /// object.
    /// </summary>
    public class HitPointTargetLineLayerChangeData : HitPointLayerChangeDataBase
    {
        public Guid? AnchorLayer;
        public float? LineStartWidth;
        public float? LineEndWidth;
        public Vector2? LineAnchor;
        public Color? LineColor;
        public Pid? TargetObjectId;

        /// <summary>
        /// The base merge runs first, so shared layer fields merge even when other is not a line.
        /// E.g. LineColor set here and other's LineColor null keeps the current colour.
        /// </summary>
        public override void Apply(HitPointLayerChangeDataBase other)
        {
            base.Apply(other);

            var line = other as HitPointTargetLineLayerChangeData;
            if (line == null)
            {
                return;
            }

            AnchorLayer = line.AnchorLayer ?? AnchorLayer;
            LineStartWidth = line.LineStartWidth ?? LineStartWidth;
            LineEndWidth = line.LineEndWidth ?? LineEndWidth;
            LineAnchor = line.LineAnchor ?? LineAnchor;
            LineColor = line.LineColor ?? LineColor;
            TargetObjectId = line.TargetObjectId ?? TargetObjectId;
        }

        /// <summary>
        /// The field names written here must match the names read back in DeserializeConstructor.
        /// </summary>
        public new class Serializer : Serializer<HitPointTargetLineLayerChangeData>
        {
            public override void SerializeConstructor(HitPointTargetLineLayerChangeData value, ISerializationWriter writer)
            {
                WriteLayer(value, writer);
                writer.Write("AnchorLayer", value.AnchorLayer);
                writer.Write("LineStartWidth", value.LineStartWidth);
                writer.Write("LineEndWidth", value.LineEndWidth);
                writer.Write("LineAnchor", value.LineAnchor);
                writer.Write("LineColor", value.LineColor);
                // TargetObjectId goes through the struct-nullable writer, unlike the other fields,
                // and is read back with ReadStructNullable. The two calls stay paired.
                writer.WriteStructNullable("TargetObjectId", value.TargetObjectId);
            }

            public override HitPointTargetLineLayerChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // The version argument is not consulted, so every version reads the same fields.
                var value = new HitPointTargetLineLayerChangeData();
                ReadLayer(value, reader);
                value.AnchorLayer = reader.Read<Guid?>("AnchorLayer");
                value.LineStartWidth = reader.Read<float?>("LineStartWidth");
                value.LineEndWidth = reader.Read<float?>("LineEndWidth");
                value.LineAnchor = reader.Read<Vector2?>("LineAnchor");
                value.LineColor = reader.Read<Color?>("LineColor");
                value.TargetObjectId = reader.ReadStructNullable<Pid>("TargetObjectId");
                return value;
            }
        }
    }
}
