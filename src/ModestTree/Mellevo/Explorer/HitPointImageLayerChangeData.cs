/*
 * Holds an image layer's overrides as nullable fields, where null means "leave unchanged", added
 * to the rectangle fields of the base class. Apply merges another change into this one: set values
 * replace, nulls keep the current value, and MediaSettings and ActionData are merged field by
 * field through their own Apply, created empty first when absent. The nested Serializer writes and
 * reads the same fields by name, after the rectangle fields that WriteRect and ReadRect handle.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A hit point's image layer: its media, colour and action, and the text layer it may grow
    /// around (by the four offsets).
    /// </summary>
    public class HitPointImageLayerChangeData : HitPointRectLayerChangeDataBase
    {
        public string MediaSettingsId;
        public MediaSettings MediaSettings;
        public Color? ImageColor;
        public bool? ImageInteractable;
        public ActionData ImageActionData;
        public bool? AutoScaleToFitText;
        /// <summary>
        /// Each of the four offsets below merges independently, so a change can set only one side
        /// and leave the other three as they are.
        /// </summary>
        public Guid? TextLayerTarget;
        public float? TopOffset;
        public float? BottomOffset;
        public float? LeftOffset;
        public float? RightOffset;
        public bool? IsDefaultHexBackground;

        /// <summary>
        /// The base merge runs first, so shared and rectangle fields merge even when other is a
        /// different kind of layer; the early return then skips only the image fields. E.g.
        /// TopOffset 4 here, with other's TopOffset null and LeftOffset 2, gives TopOffset 4 and
        /// LeftOffset 2.
        /// </summary>
        public override void Apply(HitPointLayerChangeDataBase other)
        {
            base.Apply(other);

            var image = other as HitPointImageLayerChangeData;
            if (image == null)
            {
                return;
            }

            MediaSettingsId = image.MediaSettingsId ?? MediaSettingsId;
            if (image.MediaSettings != null)
            {
                // A new object is created and then merged into, so this change ends up with its
                // own MediaSettings rather than a reference to other's.
                if (MediaSettings == null)
                {
                    MediaSettings = new MediaSettings();
                }
                MediaSettings.Apply(image.MediaSettings);
            }
            ImageColor = image.ImageColor ?? ImageColor;
            ImageInteractable = image.ImageInteractable ?? ImageInteractable;
            if (image.ImageActionData != null)
            {
                if (ImageActionData == null)
                {
                    // As with MediaSettings, the ActionData is built up in this change's own
                    // object.
                    ImageActionData = new ActionData();
                }
                ImageActionData.Apply(image.ImageActionData);
            }
            AutoScaleToFitText = image.AutoScaleToFitText ?? AutoScaleToFitText;
            TextLayerTarget = image.TextLayerTarget ?? TextLayerTarget;
            TopOffset = image.TopOffset ?? TopOffset;
            BottomOffset = image.BottomOffset ?? BottomOffset;
            LeftOffset = image.LeftOffset ?? LeftOffset;
            RightOffset = image.RightOffset ?? RightOffset;
            IsDefaultHexBackground = image.IsDefaultHexBackground ?? IsDefaultHexBackground;
        }

        /// <summary>
        /// The new keyword hides the base class's Serializer. The field names written here must
        /// match the names read back in DeserializeConstructor.
        /// </summary>
        public new class Serializer : Serializer<HitPointImageLayerChangeData>
        {
            public override void SerializeConstructor(HitPointImageLayerChangeData value, ISerializationWriter writer)
            {
                WriteRect(value, writer);
                writer.Write("MediaSettingsId", value.MediaSettingsId);
                writer.Write("MediaSettings", value.MediaSettings);
                writer.Write("ImageColor", value.ImageColor);
                writer.Write("ImageInteractable", value.ImageInteractable);
                writer.Write("ImageActionData", value.ImageActionData);
                writer.Write("AutoScaleToFitText", value.AutoScaleToFitText);
                writer.Write("TextLayerTarget", value.TextLayerTarget);
                writer.Write("TopOffset", value.TopOffset);
                writer.Write("BottomOffset", value.BottomOffset);
                writer.Write("LeftOffset", value.LeftOffset);
                writer.Write("RightOffset", value.RightOffset);
                writer.Write("IsDefaultHexBackground", value.IsDefaultHexBackground);
            }

            public override HitPointImageLayerChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // The version argument is not consulted, so every version reads the same fields.
                var value = new HitPointImageLayerChangeData();
                ReadRect(value, reader);
                value.MediaSettingsId = reader.Read<string>("MediaSettingsId");
                value.MediaSettings = reader.Read<MediaSettings>("MediaSettings");
                value.ImageColor = reader.Read<Color?>("ImageColor");
                value.ImageInteractable = reader.Read<bool?>("ImageInteractable");
                value.ImageActionData = reader.Read<ActionData>("ImageActionData");
                value.AutoScaleToFitText = reader.Read<bool?>("AutoScaleToFitText");
                value.TextLayerTarget = reader.Read<Guid?>("TextLayerTarget");
                value.TopOffset = reader.Read<float?>("TopOffset");
                value.BottomOffset = reader.Read<float?>("BottomOffset");
                value.LeftOffset = reader.Read<float?>("LeftOffset");
                value.RightOffset = reader.Read<float?>("RightOffset");
                value.IsDefaultHexBackground = reader.Read<bool?>("IsDefaultHexBackground");
                return value;
            }
        }
    }
}
