/*
 * Adds and configures an MgChildSizeFitter from the FitToChildren properties of a UI object. The
 * vertical and horizontal axes are handled independently. An axis asks for the fitter only when
 * one of its two direction flags is set, picks the expand mode from that flag, and then copies
 * that axis's optional minimum size and padding. Both axes call GetOrAddComp on the same
 * GameObject.
 */
using ModestTree;
using ModestTree.Dalrelor;

namespace ModestTree.Util
{
    public static class MgBuilderUtils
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
        /// Every direction flag defaults to false, so a control that declares none of them gets no
        /// fitter from this method.
        /// </summary>
        public static void ApplyFitToChildrenProperties(IMgElementBase control, UiObjectInfo info)
        {
            var fitToChildrenDown = info.GetProperty<bool>(MgBuilderUtils.PropertyNames.FitToChildrenDown, false);
            var fitToChildrenUp = info.GetProperty<bool>(MgBuilderUtils.PropertyNames.FitToChildrenUp, false);

            if (fitToChildrenDown || fitToChildrenUp)
            {
                var contentFitter = control.gameObject.GetOrAddComp<MgChildSizeFitter>();

                // Down and up are exclusive: with down set, the assertion requires up to be unset.
                // Otherwise up must be the set flag, which the enclosing check already guarantees.
                if (fitToChildrenDown)
                {
                    Assert.That(!fitToChildrenUp);
                    contentFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.ExpandDown;
                }
                else
                {
                    Assert.That(fitToChildrenUp);
                    contentFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.ExpandUp;
                }

                // FitMinHeight and FitVPadding are read only inside this branch, so they have no
                // effect unless a vertical fit direction is declared.
                info.ApplyProperty<float>(MgBuilderUtils.PropertyNames.FitMinHeight,
                    x => contentFitter.MinHeight = x);

                info.ApplyProperty<float>(MgBuilderUtils.PropertyNames.FitVPadding,
                    x => contentFitter.PaddingVertical = x);
            }

            var fitToChildrenLeft = info.GetProperty<bool>(MgBuilderUtils.PropertyNames.FitToChildrenLeft, false);
            var fitToChildrenRight = info.GetProperty<bool>(MgBuilderUtils.PropertyNames.FitToChildrenRight, false);

            if (fitToChildrenLeft || fitToChildrenRight)
            {
                var contentFitter = control.gameObject.GetOrAddComp<MgChildSizeFitter>();

                // Left and right are exclusive in the same way as down and up.
                if (fitToChildrenLeft)
                {
                    Assert.That(!fitToChildrenRight);
                    contentFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.ExpandLeft;
                }
                else
                {
                    Assert.That(fitToChildrenRight);
                    contentFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.ExpandRight;
                }

                // FitMinWidth and FitHPadding likewise apply only when a horizontal fit direction
                // is declared.
                info.ApplyProperty<float>(MgBuilderUtils.PropertyNames.FitMinWidth,
                    x => contentFitter.MinWidth = x);

                info.ApplyProperty<float>(MgBuilderUtils.PropertyNames.FitHPadding,
                    x => contentFitter.PaddingHorizontal = x);
            }
        }
    }
}
