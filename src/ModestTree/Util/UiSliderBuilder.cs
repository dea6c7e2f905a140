/*
 * Configures an MgSlider through the selectable builder chain. InitProperties sets a 0 to 1 range
 * and left-to-right direction, and ApplyProperties overrides range, direction, fill and handle
 * from the layout. The second finalize pass can then move the handle under a separate root. The
 * HandleRect property is read as an MgImage when wiring the slider and as a RectTransform when
 * reparenting, so it must resolve to both.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // $Id="aipv2rn0"
    public class UiSliderBuilder : UiSelectableBuilder<MgSlider>
    {
        [Inject]
        public UiSliderBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string MinValue = "MinValue";
            public const string MaxValue = "MaxValue";
            public const string Direction = "Direction";
            public const string HandleRect = "HandleRect";
            public const string HandleRectRoot = "HandleRectRoot";
            public const string FillRect = "FillRect";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.MinValue);
            properties.Add(PropertyNames.MaxValue);
            properties.Add(PropertyNames.Direction);
            properties.Add(PropertyNames.HandleRect);
            properties.Add(PropertyNames.HandleRectRoot);
            properties.Add(PropertyNames.FillRect);
        }

        protected override void InitProperties(
            MgSlider control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);
            control.minValue = 0.0f;
            control.maxValue = 1.0f;
            control.SetDirection(MgSlider.Direction.LeftToRight, false);
        }

        protected override void ApplyProperties(
            MgSlider control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            // MinValue is applied before MaxValue, and each is only set when its property is
            // present, so one end can keep its default of 0 or 1.
            info.ApplyProperty<float>(PropertyNames.MinValue, value =>
            {
                control.minValue = value;
            });

            info.ApplyProperty<float>(PropertyNames.MaxValue, value =>
            {
                control.maxValue = value;
            });

            info.ApplyProperty<MgSlider.Direction>(PropertyNames.Direction, value =>
            {
                control.SetDirection(value, false);
            });

            info.ApplyProperty<MgImage>(PropertyNames.FillRect, value =>
            {
                // FillRect names an image, but only its RectTransform is stored on the slider.
                control.fillRect = value.RectTransform;
            });

            if (info.HasProperty(PropertyNames.HandleRect))
            {
                // The handle image becomes both the target graphic and, through its RectTransform,
                // the handle rect.
                control.targetGraphic = info.GetProperty<MgImage>(PropertyNames.HandleRect);
                control.handleRect = control.targetGraphic.rectTransform;
            }
        }

        public override void FinalizeObjectPropertiesSecondPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesSecondPass(info);

            // Reparenting needs both properties; SetParent with false keeps the handle's local
            // values, and the zero anchored position then puts it at its anchor point inside the
            // new root.
            if (info.HasProperty(PropertyNames.HandleRect) && info.HasProperty(PropertyNames.HandleRectRoot))
            {
                var handleRect = info.GetProperty<RectTransform>(PropertyNames.HandleRect);
                var handleRectRoot = info.GetProperty<RectTransform>(PropertyNames.HandleRectRoot);
                handleRect.SetParent(handleRectRoot, false);
                handleRect.anchoredPosition = Vector2.zero;
            }
        }
    }
}
