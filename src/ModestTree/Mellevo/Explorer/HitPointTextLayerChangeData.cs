/*
 * Describes a partial change to a text layer, where null in any field means leave it as it is.
 * Apply lets the base class merge the shared rect and layer fields; then, when the other change is
 * also a text change, it takes each set value and merges the font settings and click action into
 * objects of this change's own. The nested Serializer writes the rect fields through WriteRect and
 * then the text fields, and reads each back with Read<T>, assigning whatever the reader returns.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A hit point's text layer: its text, font and layout, and the action run when it is clicked.
    /// </summary>
    public class HitPointTextLayerChangeData : HitPointRectLayerChangeDataBase
    {
        public string Text;
        public FontSettings FontSettings;
        public TextAnchor? TextAnchor;
        public HorizontalWrapMode? HorizontalWrapMode;
        public VerticalWrapMode? VerticalWrapMode;
        public bool? AutoScaleText;
        public bool? TextInteractable;
        public ActionData TextActionData;

        public override void Apply(HitPointLayerChangeDataBase other)
        {
            base.Apply(other);

            // A change for another layer kind still merges the shared fields in base.Apply, then
            // stops here.
            var text = other as HitPointTextLayerChangeData;
            if (text == null)
            {
                return;
            }

            // Example: current Text "Start" with other.Text null keeps "Start"; other.Text ""
            // replaces it with the empty string.
            Text = text.Text ?? Text;
            // Font settings are merged through FontSettings.Apply rather than replaced, so the
            // object held here is changed in place; a missing one is created empty first so there
            // is something to merge into.
            if (text.FontSettings != null)
            {
                if (FontSettings == null)
                {
                    FontSettings = new FontSettings();
                }
                FontSettings.Apply(text.FontSettings);
            }
            TextAnchor = text.TextAnchor ?? TextAnchor;
            HorizontalWrapMode = text.HorizontalWrapMode ?? HorizontalWrapMode;
            VerticalWrapMode = text.VerticalWrapMode ?? VerticalWrapMode;
            AutoScaleText = text.AutoScaleText ?? AutoScaleText;
            TextInteractable = text.TextInteractable ?? TextInteractable;
            // The click action follows the same pattern: merged into this layer's own ActionData,
            // which is created on first use.
            if (text.TextActionData != null)
            {
                if (TextActionData == null)
                {
                    TextActionData = new ActionData();
                }
                TextActionData.Apply(text.TextActionData);
            }
        }

        public new class Serializer : Serializer<HitPointTextLayerChangeData>
        {
            public override void SerializeConstructor(HitPointTextLayerChangeData value, ISerializationWriter writer)
            {
                // Rect and base layer fields go first through the base's WriteRect; ReadRect in
                // DeserializeConstructor reads the same keys.
                WriteRect(value, writer);
                writer.Write("Text", value.Text);
                writer.Write("FontSettings", value.FontSettings);
                writer.Write("TextAnchor", value.TextAnchor);
                writer.Write("HorizontalWrapMode", value.HorizontalWrapMode);
                writer.Write("VerticalWrapMode", value.VerticalWrapMode);
                writer.Write("AutoScaleText", value.AutoScaleText);
                writer.Write("TextInteractable", value.TextInteractable);
                writer.Write("TextActionData", value.TextActionData);
            }

            public override HitPointTextLayerChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new HitPointTextLayerChangeData();
                ReadRect(value, reader);
                // Values are assigned from Read<T> rather than read by reference, so each nullable
                // field takes exactly what the reader returns, and a null one later counts as
                // unchanged in Apply.
                value.Text = reader.Read<string>("Text");
                value.FontSettings = reader.Read<FontSettings>("FontSettings");
                value.TextAnchor = reader.Read<TextAnchor?>("TextAnchor");
                value.HorizontalWrapMode = reader.Read<HorizontalWrapMode?>("HorizontalWrapMode");
                value.VerticalWrapMode = reader.Read<VerticalWrapMode?>("VerticalWrapMode");
                value.AutoScaleText = reader.Read<bool?>("AutoScaleText");
                value.TextInteractable = reader.Read<bool?>("TextInteractable");
                value.TextActionData = reader.Read<ActionData>("TextActionData");
                return value;
            }
        }
    }
}
