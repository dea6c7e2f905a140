/*
 * Holds a template image layer's settings as plain values, with defaults from
 * HitPointDefaults.ImageLayer, where the change data uses nullable overrides. The nested
 * Serializer writes the fields by name after the rectangle fields. Reading starts from a new
 * instance that already holds those defaults and reads each value into its field.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The image layer of a hit point template.
    /// </summary>
    public class HitPointImageLayerData : HitPointTemplateRectLayerDataBase
    {
        public MediaSettings MediaSettings;
        public Color ImageColor = HitPointDefaults.ImageLayer.ImageColor;
        /// <summary>
        /// Has no default initializer, so it starts as false.
        /// </summary>
        public bool ImageInteractable;
        public bool AutoScaleToFitText = HitPointDefaults.ImageLayer.AutoScaleToFitText;
        public Guid? TextLayerTarget = HitPointDefaults.ImageLayer.TextLayerTarget;
        public float TopOffset = HitPointDefaults.ImageLayer.TopOffset;
        public float BottomOffset = HitPointDefaults.ImageLayer.BottomOffset;
        public float LeftOffset = HitPointDefaults.ImageLayer.LeftOffset;
        public float RightOffset = HitPointDefaults.ImageLayer.RightOffset;

        public new class Serializer : Serializer<HitPointImageLayerData>
        {
            public override void SerializeConstructor(HitPointImageLayerData value, ISerializationWriter writer)
            {
                WriteRect(value, writer);
                writer.Write("MediaSettings", value.MediaSettings);
                writer.Write("ImageColor", value.ImageColor);
                writer.Write("ImageInteractable", value.ImageInteractable);
                writer.Write("AutoScaleToFitText", value.AutoScaleToFitText);
                writer.Write("TextLayerTarget", value.TextLayerTarget);
                writer.Write("TopOffset", value.TopOffset);
                writer.Write("BottomOffset", value.BottomOffset);
                writer.Write("LeftOffset", value.LeftOffset);
                writer.Write("RightOffset", value.RightOffset);
            }

            /// <summary>
            /// The version argument is not consulted, so every version reads the same fields.
            /// </summary>
            public override HitPointImageLayerData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new HitPointImageLayerData();
                ReadRect(value, reader);
                // MediaSettings is assigned directly. The other fields use ref reads into fields
                // that already hold their defaults.
                value.MediaSettings = reader.Read<MediaSettings>("MediaSettings");
                reader.Read("ImageColor", ref value.ImageColor);
                reader.Read("ImageInteractable", ref value.ImageInteractable);
                reader.Read("AutoScaleToFitText", ref value.AutoScaleToFitText);
                reader.Read("TextLayerTarget", ref value.TextLayerTarget);
                reader.Read("TopOffset", ref value.TopOffset);
                reader.Read("BottomOffset", ref value.BottomOffset);
                reader.Read("LeftOffset", ref value.LeftOffset);
                reader.Read("RightOffset", ref value.RightOffset);
                return value;
            }
        }
    }
}
