/*
 * Configures MgInputField controls in two stages. InitProperties sets baseline values: standard
 * content is forced to single-line and the caret blink rate is fixed. ApplyProperties then binds
 * the text and placeholder, the optional colour-tint transition and target graphics, line mode,
 * scrolling, fit-to-children sizing through MgBuilderUtils and an optional RectMask2D. Order
 * matters inside ApplyProperties. The text and placeholder are bound before they are added as
 * target graphics. MultiLine is applied before LineType, so an explicit LineType wins for standard
 * content.
 */
using System.Collections.Generic;
using System.Linq;
using Zenject;
using UnityEngine.UI;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Util
{
    public class UiInputFieldBuilder : UiControlBuilderBase<MgInputField>
    {
        [Inject]
        public UiInputFieldBuilder()
        {
        }

        /// <summary>
        /// FitMinHeight has the same string as MgBuilderUtils.PropertyNames.FitMinHeight, so
        /// registering it here makes the fitter's minimum height a valid key for this builder.
        /// </summary>
        public static class PropertyNames
        {
            public const string AllowScroll = "AllowScroll";
            public const string Masked = "Masked";
            public const string PlaceholderText = "PlaceholderText";
            public const string Text = "Text";
            public const string LineType = "LineType";
            public const string MultiLine = "MultiLine";
            public const string FitMinHeight = "FitMinHeight";
            public const string ExpandRectHeight = "ExpandRectHeight";
            public const string TargetImage = "TargetImage";
            public const string Transition = "Transition";
        }

        /// <summary>
        /// Besides its own keys, the builder accepts the four direction flags that
        /// MgBuilderUtils.ApplyFitToChildrenProperties reads.
        /// </summary>
        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.AllowScroll);
            properties.Add(PropertyNames.MultiLine);
            properties.Add(PropertyNames.FitMinHeight);
            properties.Add(PropertyNames.ExpandRectHeight);
            properties.Add(PropertyNames.PlaceholderText);
            properties.Add(PropertyNames.Text);
            properties.Add(PropertyNames.LineType);
            properties.Add(PropertyNames.Masked);
            properties.Add(PropertyNames.TargetImage);
            properties.Add(PropertyNames.Transition);
            properties.Add(MgBuilderUtils.PropertyNames.FitToChildrenUp);
            properties.Add(MgBuilderUtils.PropertyNames.FitToChildrenDown);
            properties.Add(MgBuilderUtils.PropertyNames.FitToChildrenLeft);
            properties.Add(MgBuilderUtils.PropertyNames.FitToChildrenRight);
        }

        protected override void InitProperties(
            MgInputField rawControl, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            IMgInputField control = rawControl;

            base.InitProperties(rawControl, info, rootKeyPair, objectRegistry);

            // Only standard content is forced to single-line; other content types keep the line
            // type they already have.
            if (control.ContentType == ModestTree.Dalrelor.Unity.InputField.ContentTypes.Standard)
            {
                control.LineType = MgInputFieldTypes.LineType.SingleLine;
            }

            // The blink rate is fixed at 1.6, and no property overrides it.
            control.CaretBlinkRate = 1.6f;
        }

        protected override void ApplyProperties(
            MgInputField rawControl, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            IMgInputField control = rawControl;

            base.ApplyProperties(rawControl, info, rootKeyPair, objectRegistry);

            // Text and PlaceholderText are bound first because the target graphic calls further
            // down read these two components.
            info.ApplyProperty(PropertyNames.Text, (IMgText value) => { control.TextComponent = value; });
            info.ApplyProperty(PropertyNames.PlaceholderText, (IMgText value) => { control.Placeholder = value; });

            // The result is null when Transition is not declared, which leaves the control's
            // colours and transition mode untouched.
            var transition = info.TryGetPropertyNullable<ColorBlock>(PropertyNames.Transition);
            if (transition != null)
            {
                var transitionValue = transition.Value;
                // A selectedColor left at default(Color), with all channels zero, counts as unset
                // and is replaced by normalColor. For example, a white normal colour with selected
                // 0,0,0,0 ends up with white as the selected colour. The check is exact equality,
                // so a deliberately chosen 0,0,0,0 is replaced too.
                if (transitionValue.selectedColor == default(UnityEngine.Color))
                {
                    Log.Info("selectedColor not set for " + info.FullPath
                        + " '" + info.Id + "'. Using normalColor instead.");
                    transitionValue.selectedColor = transitionValue.normalColor;
                }
                // ColorBlock is a struct, so the adjusted local copy is what gets assigned. The
                // transition is then switched to ColorTint so these colours take effect.
                control.colors = transitionValue;
                control.transition = ModestTree.Dalrelor.Unity.Selectable.Transition.ColorTint;
            }

            if (info.HasProperty(PropertyNames.TargetImage))
            {
                // TargetImage may name several graphics, and each is prefixed with the control's
                // name. For example, a graphic "Frame" under a control "Search" becomes "Search -
                // Frame" before the set is passed to SetTargetGraphics.
                var graphics = info.GetProperties<Graphic>(PropertyNames.TargetImage).ToArray();

                foreach (var graphic in graphics)
                {
                    graphic.name = control.name + " - " + graphic.name;
                }

                control.SetTargetGraphics(graphics);
            }

            // Make sure to always include the text in the transitions
            control.AddTargetGraphic((Graphic)control.TextComponent);
            // The text and placeholder are added after SetTargetGraphics, so a TargetImage list
            // does not leave them out.
            control.AddTargetGraphic((Graphic)control.Placeholder);

            // True selects MultiLineNewline and false selects SingleLine. An explicit LineType
            // below can still replace this for standard content.
            info.ApplyProperty<bool>(PropertyNames.MultiLine, (bool value) =>
                {
                    control.LineType = value
                        ? MgInputFieldTypes.LineType.MultiLineNewline
                        : MgInputFieldTypes.LineType.SingleLine;
                });
            info.ApplyProperty<bool>(PropertyNames.AllowScroll, (bool value) => { control.AllowScroll = value; });

            MgBuilderUtils.ApplyFitToChildrenProperties(control, info);

            // LineType is honoured only for standard content, the same content type that
            // InitProperties forces to single-line.
            if (control.ContentType == ModestTree.Dalrelor.Unity.InputField.ContentTypes.Standard)
            {
                info.ApplyProperty<MgInputFieldTypes.LineType>(
                    PropertyNames.LineType, (MgInputFieldTypes.LineType value) => { control.LineType = value; });
            }

            // Masked defaults to false. When it is set, a RectMask2D on the field's GameObject
            // clips the field's children to its rect.
            if (info.GetProperty<bool>(PropertyNames.Masked, false))
            {
                control.gameObject.AddComponent<RectMask2D>();
            }
        }
    }
}
