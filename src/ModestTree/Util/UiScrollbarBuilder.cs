/*
 * Configures an MgScrollbar through the selectable builder chain, adding handle, colour, size and
 * direction properties. ApplyProperties wires the handle and its graphic.
 * FinalizeObjectPropertiesFirstPass runs after the base pass has resolved transitions and zeroes
 * the handle's offsets, so the handle's edges sit exactly on its anchors.
 */
using System.Collections.Generic;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    // $Id="aipv0k2f"
    public class UiScrollBarBuilder : UiSelectableBuilder<MgScrollbar>
    {
        [Inject]
        public UiScrollBarBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string Color = "Color";
            public const string Size = "Size";
            public const string Direction = "Direction";
            public const string HandleRect = "HandleRect";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.Size);
            properties.Add(PropertyNames.Direction);
            properties.Add(PropertyNames.Color);
            properties.Add(PropertyNames.HandleRect);
        }

        protected override void InitProperties(
            MgScrollbar control, UiObjectInfo info
            , UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);
            // Left-to-right is the default; the Direction property in ApplyProperties can replace
            // it.
            control.SetDirection(MgScrollbar.Direction.LeftToRight, false);
        }

        protected override void ApplyProperties(
            MgScrollbar control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            if (info.HasProperty(PropertyNames.HandleRect))
            {
                control.handleRect = info.GetProperty<RectTransform>(PropertyNames.HandleRect);

                // The same HandleRect property is read a second time as an MgImage; when it
                // resolves to one, the handle's image also becomes the scrollbar's target graphic.
                var graphic = info.TryGetProperty<MgImage>(PropertyNames.HandleRect);

                if (graphic != null)
                {
                    control.targetGraphic = graphic;

                    // The scrollbar's object is deactivated while the handle graphic is stretched
                    // over its parent and moved to the last sibling position, which draws it after
                    // its siblings, and is then reactivated.
                    control.gameObject.SetActive(false);

                    control.targetGraphic.rectTransform.FillToParent();
                    control.targetGraphic.rectTransform.SetAsLastSibling();
                    control.gameObject.SetActive(true);
                }
            }

            info.ApplyProperty<Color>(PropertyNames.Color, value =>
            {
                control.GetComponent<MgImage>().color = value;
            });

            info.ApplyProperty<float>(PropertyNames.Size, value =>
            {
                control.size = value;
            });

            info.ApplyProperty<MgScrollbar.Direction>(PropertyNames.Direction, value =>
            {
                control.SetDirection(value, false);
            });
        }

        public override void FinalizeObjectPropertiesFirstPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesFirstPass(info);
            var scrollbar = (MgScrollbar)info.Value;
            // This assumes handleRect was set, normally from HandleRect in ApplyProperties; with
            // no handle it is null and this throws.
            scrollbar.handleRect.offsetMin = Vector2.zero;
            scrollbar.handleRect.offsetMax = Vector2.zero;
        }
    }
}
