/*
 * Turns an MgImage control into a scrolling panel by attaching an MgScrollPanel component and
 * wiring it to a viewport, optional scrollbars and a single content child. InitProperties adds the
 * component and sets defaults. ApplyProperties looks that component up again and overrides the
 * defaults from the layout's properties. FinalizeObjectPropertiesSecondPass assigns the content
 * once the viewport's child exists. Each step depends on the one before it: ApplyProperties needs
 * the component added at init, and the final pass needs the viewport set during ApplyProperties.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    // $Id="aipv2rsr"
    public class UiScrollPanelBuilder : UiControlBuilderBase<MgImage>
    {
        [Inject]
        public UiScrollPanelBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string HorizontalScrollbar = "HorizontalScrollbar";
            public const string VerticalScrollbar = "VerticalScrollbar";

            public const string HorizontalScrollbarVisibility = "HorizontalScrollbarVisibility";
            public const string VerticalScrollbarVisibility = "VerticalScrollbarVisibility";

            public const string HorizontalScrolling = "HorizontalScrolling";
            public const string VerticalScrolling = "VerticalScrolling";

            public const string Color = "Color";
            public const string ViewportPanel = "Viewport";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.HorizontalScrolling);
            properties.Add(PropertyNames.VerticalScrolling);
            properties.Add(PropertyNames.Color);
            properties.Add(PropertyNames.ViewportPanel);
            properties.Add(PropertyNames.HorizontalScrollbarVisibility);
            properties.Add(PropertyNames.VerticalScrollbarVisibility);
            properties.Add(PropertyNames.HorizontalScrollbar);
            properties.Add(PropertyNames.VerticalScrollbar);
        }

        protected override void InitProperties(
            MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);

            var scrollRect = control.gameObject.AddComponent<MgScrollPanel>();
            var background = control.GetComponent<MgImage>();

            control.color = Color.white;
            background.color = Color.clear;
            // Both axes start scrollable, with scrollbars that auto-hide and expand the viewport;
            // the HorizontalScrolling, VerticalScrolling and visibility properties in
            // ApplyProperties can override each of these.
            scrollRect.horizontal = true;
            scrollRect.vertical = true;
            scrollRect.horizontalScrollbarVisibility = MgScrollPanel.ScrollbarVisibility.AutoHideAndExpandViewport;
            scrollRect.verticalScrollbarVisibility = MgScrollPanel.ScrollbarVisibility.AutoHideAndExpandViewport;
        }

        protected override void ApplyProperties(
            MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            // This relies on InitProperties having already added the MgScrollPanel component to
            // the same object.
            var scrollRect = control.gameObject.GetComponent<MgScrollPanel>();

            info.ApplyProperty<Color>(PropertyNames.Color, value =>
            {
                control.color = value;
            });

            info.ApplyProperty<RectTransform>(PropertyNames.ViewportPanel, value =>
            {
                scrollRect.viewport = value;
            });

            // The viewport must be set by this point, either from the Viewport property just above
            // or earlier; otherwise scrollRect.viewport is null and this line throws. The viewport
            // gets an image plus a mask with showMaskGraphic off, so the mask's own graphic is not
            // drawn.
            var viewport = scrollRect.viewport.gameObject.AddComponent<MgImage>();
            var mask = viewport.gameObject.AddComponent<MgMask>();
            mask.showMaskGraphic = false;

            info.ApplyProperty<bool>(PropertyNames.HorizontalScrolling, value =>
            {
                scrollRect.horizontal = value;
            });

            info.ApplyProperty<bool>(PropertyNames.VerticalScrolling, value =>
            {
                scrollRect.vertical = value;
            });

            var image = control.GetComponent<MgImage>();
            info.ApplyProperty<Color>(PropertyNames.Color, value =>
            {
                image.color = value;
            });

            // Scrollbars are optional and are only assigned when their property is present.
            info.ApplyProperty<MgScrollbar>(PropertyNames.HorizontalScrollbar, value =>
            {
                scrollRect.horizontalScrollbar = value;
            });

            info.ApplyProperty<MgScrollbar>(PropertyNames.VerticalScrollbar, value =>
            {
                scrollRect.verticalScrollbar = value;
            });

            info.ApplyProperty<MgScrollPanel.ScrollbarVisibility>(
                PropertyNames.HorizontalScrollbarVisibility, value =>
            {
                scrollRect.horizontalScrollbarVisibility = value;
            });

            info.ApplyProperty<MgScrollPanel.ScrollbarVisibility>(
                PropertyNames.VerticalScrollbarVisibility, value =>
            {
                scrollRect.verticalScrollbarVisibility = value;
            });
        }

        public override void FinalizeObjectPropertiesSecondPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesSecondPass(info);
            // info.Value is the MgImage control created for this object, so the scroll component
            // is found on its game object.
            var scrollRect = ((MgImage)info.Value).gameObject.GetComponent<MgScrollPanel>();
            // The viewport must have exactly one child, which becomes the scrolled content; zero
            // or several children fail this assertion.
            Assert.IsEqual(scrollRect.viewport.childCount, 1);
            scrollRect.content = scrollRect.viewport.GetChild(0).gameObject.GetOrAddComp<RectTransform>();
            // Layout is refreshed on both axes after the content is assigned, so sizes are
            // recomputed with the new content in place.
            scrollRect.SetLayoutVertical();
            scrollRect.SetLayoutHorizontal();
        }
    }
}
