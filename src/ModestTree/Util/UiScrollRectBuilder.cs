/*
 * Builds a scrollable, masked area on an image control. InitProperties adds a scroll rect and a
 * mask to the image's game object and gives them fixed defaults. ApplyProperties then reads the
 * layout's properties onto those two components and the image. FinalizeObjectPropertiesFirstPass
 * lays the scroll rect out. Later steps get the components back with GetComponent rather than
 * keeping them in fields, so InitProperties has to run before the other two.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    // $Id="aipv3nny"
    public class UiScrollRectBuilder : UiControlBuilderBase<MgImage>
    {
        /// <summary>
        /// Marked for injection, but the builder takes no dependencies and keeps no state, so one
        /// instance can build any number of scroll rects.
        /// </summary>
        [Inject]
        public UiScrollRectBuilder()
        {
        }

        /// <summary>
        /// These are the keys a layout uses for this control. GetValidProperties registers each of
        /// the thirteen, so the layout accepts them.
        /// </summary>
        public static class PropertyNames
        {
            public const string ShowMaskGraphic = "ShowMaskGraphic";
            public const string HorizontalScrollbar = "HorizontalScrollbar";
            public const string VerticalScrollbar = "VerticalScrollbar";

            public const string HorizontalScrollbarVisibility = "HorizontalScrollbarVisibility";
            public const string VerticalScrollbarVisibility = "VerticalScrollbarVisibility";

            public const string HorizontalScrolling = "HorizontalScrolling";
            public const string VerticalScrolling = "VerticalScrolling";

            public const string MovementType = "MovementType";
            public const string Elasticity = "Elasticity";
            public const string Inertia = "Inertia";
            public const string DecelerationRate = "DecelerationRate";

            public const string Color = "Color";
            public const string ContentPanel = "ContentPanel";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            // The base set comes first, so the keys the base builder accepts stay valid alongside
            // this builder's own keys.
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.ShowMaskGraphic);
            properties.Add(PropertyNames.HorizontalScrolling);
            properties.Add(PropertyNames.VerticalScrolling);
            properties.Add(PropertyNames.MovementType);
            properties.Add(PropertyNames.Elasticity);
            properties.Add(PropertyNames.Inertia);
            properties.Add(PropertyNames.DecelerationRate);
            properties.Add(PropertyNames.Color);
            properties.Add(PropertyNames.ContentPanel);
            properties.Add(PropertyNames.HorizontalScrollbarVisibility);
            properties.Add(PropertyNames.VerticalScrollbarVisibility);
            properties.Add(PropertyNames.HorizontalScrollbar);
            properties.Add(PropertyNames.VerticalScrollbar);
        }

        /// <summary>
        /// The scroll rect masks its own area, so, unlike the scroll panel, no separate viewport is
        /// needed.
        /// </summary>
        protected override void InitProperties(
            MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);

            // The scroll rect and mask created here are what ApplyProperties and the finalize pass
            // look up again. If this step were skipped, those lookups would find nothing.
            var scrollRect = control.gameObject.AddComponent<MgScrollRect>();
            var background = control.GetComponent<MgImage>();
            // The background image does not catch raycast events and is fully clear, so it only
            // serves as the mask shape.
            background.SetUseRaycastEvent(false);
            var mask = control.gameObject.AddComponent<MgMask>();
            control.color = Color.white;
            background.color = Color.clear;
            mask.showMaskGraphic = false;
            scrollRect.horizontal = true;
            scrollRect.vertical = true;
            scrollRect.inertia = true;
            // Scroll sensitivity is fixed at 1 here, and no layout property changes it.
            scrollRect.scrollSensitivity = 1.0f;
            // Defaults: inertia on, deceleration 0.135, elasticity 0.1 with elastic movement, and
            // scrollbars that auto hide and expand the viewport.
            scrollRect.decelerationRate = 0.135f;
            scrollRect.elasticity = 0.1f;
            scrollRect.movementType = MgScrollRect.MovementType.Elastic;
            // Both scrollbar visibilities start at auto hide and expand, and the two visibility
            // properties can replace them.
            scrollRect.horizontalScrollbarVisibility = MgScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scrollRect.verticalScrollbarVisibility = MgScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
        }

        protected override void ApplyProperties(
            MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            // The builder has no fields, so the components added in InitProperties are found again
            // on the control's game object.
            var scrollRect = control.gameObject.GetComponent<MgScrollRect>();
            var mask = control.gameObject.GetComponent<MgMask>();

            var image = control.GetComponent<MgImage>();
            info.ApplyProperty<Color>(PropertyNames.Color, value =>
            {
                control.color = value;
            });

            // The content panel arrives as a rect transform and becomes the content that the
            // scroll rect moves. The layout pass in FinalizeObjectPropertiesFirstPass works on
            // whatever content is set here.
            info.ApplyProperty<RectTransform>(PropertyNames.ContentPanel, value =>
            {
                scrollRect.content = value;
            });

            info.ApplyProperty<bool>(PropertyNames.HorizontalScrolling, value =>
            {
                scrollRect.horizontal = value;
            });

            info.ApplyProperty<bool>(PropertyNames.VerticalScrolling, value =>
            {
                scrollRect.vertical = value;
            });

            // MovementType replaces the elastic default set in InitProperties, and Elasticity sets
            // the value that started at 0.1.
            info.ApplyProperty<MgScrollRect.MovementType>(PropertyNames.MovementType, value =>
            {
                scrollRect.movementType = value;
            });

            info.ApplyProperty<float>(PropertyNames.Elasticity, value =>
            {
                scrollRect.elasticity = value;
            });

            info.ApplyProperty<bool>(PropertyNames.Inertia, value =>
            {
                scrollRect.inertia = value;
            });

            info.ApplyProperty<float>(PropertyNames.DecelerationRate, value =>
            {
                scrollRect.decelerationRate = value;
            });

            info.ApplyProperty<Color>(PropertyNames.Color, value =>
            {
                image.color = value;
            });

            // Only with ShowMaskGraphic true does the masking image itself get drawn; otherwise it
            // just clips.
            info.ApplyProperty<bool>(PropertyNames.ShowMaskGraphic, value =>
            {
                mask.showMaskGraphic = value;
            });

            // Both scrollbars are existing scrollbar objects that the layout refers to. They are
            // only linked to the scroll rect here and are not created here.
            info.ApplyProperty<MgScrollbar>(PropertyNames.HorizontalScrollbar, value =>
            {
                scrollRect.horizontalScrollbar = value;
            });

            info.ApplyProperty<MgScrollbar>(PropertyNames.VerticalScrollbar, value =>
            {
                scrollRect.verticalScrollbar = value;
            });

            info.ApplyProperty<MgScrollRect.ScrollbarVisibility>(
                PropertyNames.HorizontalScrollbarVisibility, value =>
            {
                scrollRect.horizontalScrollbarVisibility = value;
            });

            info.ApplyProperty<MgScrollRect.ScrollbarVisibility>(
                PropertyNames.VerticalScrollbarVisibility, value =>
            {
                scrollRect.verticalScrollbarVisibility = value;
            });
        }

        /// <summary>
        /// Layout runs in the first pass, after the content panel and scrollbars from the
        /// properties are in place.
        /// </summary>
        public override void FinalizeObjectPropertiesFirstPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesFirstPass(info);

            // The cast to MgImage matches this builder's control type. The scroll rect found here
            // is the one that InitProperties added.
            var scrollRect = ((MgImage)info.Value).gameObject.GetComponent<MgScrollRect>();
            scrollRect.SetLayoutVertical();
            scrollRect.SetLayoutHorizontal();
        }
    }
}
