/*
 * Configures MgScrollbar controls in three stages. InitProperties starts each scrollbar as
 * left-to-right. ApplyProperties binds the handle, the optional handle graphic, the minimum size,
 * colour, size and direction from the description. FinalizeObjectPropertiesSecondPass then zeroes
 * the handle's offsets. That second pass reads HandleRect from the built control, so it relies on
 * ApplyProperties having assigned it.
 */
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using ModestTree.Dalrelor.Unity;
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor;

namespace ModestTree.Util
{
    public class UiScrollbarBuilder : UiSelectableBuilder<MgScrollbar>
    {
        [Inject]
        public UiScrollbarBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string Color = "Color";
            public const string Size = "Size";
            public const string MinimumSize = "MinimumSize";
            public const string Direction = "Direction";
            public const string HandleRect = "HandleRect";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.Size);
            properties.Add(PropertyNames.MinimumSize);
            properties.Add(PropertyNames.Direction);
            properties.Add(PropertyNames.Color);
            properties.Add(PropertyNames.HandleRect);
        }

        protected override void InitProperties(
            MgScrollbar control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);

            // The second argument is false here and also when a declared Direction is applied
            // below.
            control.SetDirection(Scrollbar.Direction.LeftToRight, false);
        }

        protected override void ApplyProperties(
            MgScrollbar control, UiObjectInfo info,
            UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            // HandleRect is read twice under the same key. First it is read as the RectTransform
            // assigned to the handle. Then it is tried as a Graphic, which becomes the scrollbar's
            // target graphic if found.
            if (info.HasProperty(PropertyNames.HandleRect))
            {
                control.HandleRect = info.GetProperty<RectTransform>(PropertyNames.HandleRect);

                var targetGraphic = info.TryGetProperty<UnityEngine.UI.Graphic>(PropertyNames.HandleRect);

                if (targetGraphic != null)
                {
                    control.targetGraphic = targetGraphic;

                    // set this GameObject to not active, stop messages being sent
                    control.gameObject.SetActive(false);

                    // expand rect transform to fit parent
                    control.targetGraphic.rectTransform.FillToParent();
                    // The last sibling is drawn after, and so over, the earlier children of the
                    // same parent.
                    control.targetGraphic.rectTransform.SetAsLastSibling();

                    // now set this component back to active
                    control.gameObject.SetActive(true);
                }
            }

            if (info.HasProperty(PropertyNames.MinimumSize))
            {
                info.ApplyProperty<float>(
                    PropertyNames.MinimumSize, (float value) => { control.MinimumSize = value; });
            }

            info.ApplyProperty<Color>(PropertyNames.Color,
                (Color value) =>
                {
                    // The colour goes to the IMgImage on the scrollbar's own GameObject, not to
                    // the handle graphic.
                    control.GetComponent<IMgImage>().Color = value;
                });

            info.ApplyProperty<float>(
                PropertyNames.Size, (float value) => { control.Size = value; });

            // A declared Direction replaces the left-to-right start set in InitProperties.
            info.ApplyProperty<Scrollbar.Direction>(
                PropertyNames.Direction, (Scrollbar.Direction value) => { control.SetDirection(value, false); });
        }

        public override void FinalizeObjectPropertiesSecondPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesSecondPass(info);

            // info.Value is cast directly, so this pass expects the object to be an MgScrollbar
            // with its HandleRect set.
            var scrollbar = (MgScrollbar)info.Value;

            // This fixes the width of the background
            scrollbar.HandleRect.offsetMin = Vector2.zero;
            scrollbar.HandleRect.offsetMax = Vector2.zero;
        }
    }
}
