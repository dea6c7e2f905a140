/*
 * Holds a template text layer's settings on top of the rect fields, with a nested Serializer that
 * writes them after WriteRect and reads them back after ReadRect. Most settings are plain values
 * with HitPointDefaults initializers and are read by reference into a fresh instance. FontSize and
 * TextColor stay nullable and are assigned from Read<T?> instead.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The text layer of a hit point template: the text shown until the hit point has its own,
    /// and the font size and colour (null leaves the hit point's font settings alone).
    /// </summary>
    public class HitPointTextLayerData : HitPointTemplateRectLayerDataBase
    {
        /// <summary>
        /// Stored under the key "PlaceHolderText"; the key string, not the field name, is what
        /// serialization matches, so keep it when renaming.
        /// </summary>
        public string PlaceHolderText = HitPointDefaults.TextLayer.PlaceholderText;
        /// <summary>
        /// Read with Read&lt;float?&gt; and Read&lt;Color?&gt; rather than by reference, so a null
        /// value is assigned as it comes back from the reader.
        /// </summary>
        public float? FontSize;
        public Color? TextColor;
        public TextAnchor TextAnchor = HitPointDefaults.TextLayer.TextAnchor;
        /// <summary>
        /// The wrap modes have no initializer and start at their enum's zero value;
        /// TextInteractable starts false.
        /// </summary>
        public HorizontalWrapMode HorizontalWrapMode;
        public VerticalWrapMode VerticalWrapMode;
        public bool AutoScaleText = HitPointDefaults.TextLayer.AutoScaleText;
        public bool TextInteractable;

        public new class Serializer : Serializer<HitPointTextLayerData>
        {
            public override void SerializeConstructor(HitPointTextLayerData value, ISerializationWriter writer)
            {
                WriteRect(value, writer);
                writer.Write("PlaceHolderText", value.PlaceHolderText);
                writer.Write("FontSize", value.FontSize);
                writer.Write("TextColor", value.TextColor);
                writer.Write("TextAnchor", value.TextAnchor);
                writer.Write("HorizontalWrapMode", value.HorizontalWrapMode);
                writer.Write("VerticalWrapMode", value.VerticalWrapMode);
                writer.Write("AutoScaleText", value.AutoScaleText);
                writer.Write("TextInteractable", value.TextInteractable);
            }

            public override HitPointTextLayerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // A new instance first, so the initializers set the defaults before any read runs.
                var value = new HitPointTextLayerData();
                ReadRect(value, reader);
                reader.Read("PlaceHolderText", ref value.PlaceHolderText);
                value.FontSize = reader.Read<float?>("FontSize");
                value.TextColor = reader.Read<Color?>("TextColor");
                reader.Read("TextAnchor", ref value.TextAnchor);
                reader.Read("HorizontalWrapMode", ref value.HorizontalWrapMode);
                reader.Read("VerticalWrapMode", ref value.VerticalWrapMode);
                reader.Read("AutoScaleText", ref value.AutoScaleText);
                reader.Read("TextInteractable", ref value.TextInteractable);
                return value;
            }
        }
    }
}
