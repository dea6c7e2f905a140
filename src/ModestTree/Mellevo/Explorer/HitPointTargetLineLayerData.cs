/*
 * Holds a template's target line layer settings and turns them to and from named fields through
 * the nested Serializer. Writing puts the shared layer fields first through WriteLayer, then the
 * anchor layer and the line's widths, anchor and colour. Reading creates an instance whose
 * initializers supply the HitPointDefaults values, lets ReadLayer fill the base fields, then reads
 * each line field by reference into that same instance.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The target line layer of a hit point template: the layer the line starts from and how it
    /// is drawn.
    /// </summary>
    public class HitPointTargetLineLayerData : HitPointTemplateLayerDataBase
    {
        public Guid? AnchorLayer;
        public float LineStartWidth = HitPointDefaults.TargetLineLayer.LineStartWidth;
        public float LineEndWidth = HitPointDefaults.TargetLineLayer.LineEndWidth;
        public Vector2 LineAnchor = HitPointDefaults.TargetLineLayer.LineAnchor;
        public Color LineColor = HitPointDefaults.TargetLineLayer.LineColor;

        /// <summary>
        /// The new modifier hides the Serializer member inherited from
        /// HitPointTemplateLayerDataBase, so this one handles the derived type and its extra
        /// fields.
        /// </summary>
        public new class Serializer : Serializer<HitPointTargetLineLayerData>
        {
            public override void SerializeConstructor(HitPointTargetLineLayerData value, ISerializationWriter writer)
            {
                WriteLayer(value, writer);
                // The key strings here and in DeserializeConstructor must stay identical, since
                // each value is read back under the same key it was written with.
                writer.Write("AnchorLayer", value.AnchorLayer);
                writer.Write("LineStartWidth", value.LineStartWidth);
                writer.Write("LineEndWidth", value.LineEndWidth);
                writer.Write("LineAnchor", value.LineAnchor);
                writer.Write("LineColor", value.LineColor);
            }

            public override HitPointTargetLineLayerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new HitPointTargetLineLayerData();
                ReadLayer(value, reader);
                reader.Read("AnchorLayer", ref value.AnchorLayer);
                reader.Read("LineStartWidth", ref value.LineStartWidth);
                reader.Read("LineEndWidth", ref value.LineEndWidth);
                reader.Read("LineAnchor", ref value.LineAnchor);
                reader.Read("LineColor", ref value.LineColor);
                return value;
            }
        }
    }
}
