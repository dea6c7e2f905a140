/*
 * Reads fit-to-children flags from a control's UiObjectInfo and configures an MgChildSizeFitter on
 * the control's game object. The vertical and horizontal axes are handled independently. An axis
 * adds or reuses the fitter only when one of its two direction flags is set, and only then reads
 * its minimum size and padding. Setting both directions on one axis trips an assertion.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Util
{
    public static class MguiUiBuilderUtil
    {
        public static class PropertyNames
        {
            public const string FitToChildrenUp = "FitToChildrenUp";
            public const string FitToChildrenDown = "FitToChildrenDown";
            public const string FitToChildrenLeft = "FitToChildrenLeft";
            public const string FitToChildrenRight = "FitToChildrenRight";

            public const string FitMinHeight = "FitMinHeight";
            public const string FitMinWidth = "FitMinWidth";
            public const string FitVPadding = "FitVPadding";
            public const string FitHPadding = "FitHPadding";
        }

        /// <summary>
        /// Both axes go through GetOrAddComp, so a control that fits vertically and horizontally
        /// ends up with one shared fitter carrying both settings. With no flags set, the flags
        /// default to false and nothing is added.
        /// </summary>
        public static void ApplyFitToChildrenProperties(this Component control, UiObjectInfo info)
        {
            var toFitGrowDown = info.GetProperty<bool>(PropertyNames.FitToChildrenDown, false);
            var toFitGrowUp = info.GetProperty<bool>(PropertyNames.FitToChildrenUp, false);

            if (toFitGrowDown || toFitGrowUp)
            {
                var contentFitter = control.gameObject.GetOrAddComp<MgChildSizeFitter>();

                if (toFitGrowDown)
                {
                    // Down is tested first, so when both Down and Up are set this assertion is the
                    // one that fails.
                    Assert.That(!toFitGrowUp);
                    contentFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.Down;
                }
                else
                {
                    Assert.That(toFitGrowUp);
                    contentFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.Up;
                }

                // FitMinHeight and FitVPadding are only read inside this branch, so they have no
                // effect unless Up or Down is set.
                info.ApplyProperty<float>(PropertyNames.FitMinHeight, p => contentFitter.MinHeight = p);
                info.ApplyProperty<float>(PropertyNames.FitVPadding, p => contentFitter.PaddingVertical = p);
            }

            var toFitGrowRight = info.GetProperty<bool>(PropertyNames.FitToChildrenRight, false);
            var toFitGrowLeft = info.GetProperty<bool>(PropertyNames.FitToChildrenLeft, false);

            if (toFitGrowRight || toFitGrowLeft)
            {
                var contentFitter = control.gameObject.GetOrAddComp<MgChildSizeFitter>();

                // Unlike the vertical axis, Left is tested first here; with both Left and Right
                // set, the assertion in this branch fails.
                if (toFitGrowLeft)
                {
                    Assert.That(!toFitGrowRight);
                    contentFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.Left;
                }
                else
                {
                    Assert.That(toFitGrowRight);
                    contentFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.Right;
                }

                // FitMinWidth and FitHPadding likewise take effect only when Left or Right is set.
                info.ApplyProperty<float>(PropertyNames.FitMinWidth, p => contentFitter.MinWidth = p);
                info.ApplyProperty<float>(PropertyNames.FitHPadding, p => contentFitter.PaddingHorizontal = p);
            }
        }
    }
}
