/*
 * Adds optional key handling to a popup: when a subclass sets the flags, an unused cancel or
 * submit key press is consumed and handled by an overridable method that closes the popup by
 * default.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.DorriZa
{
    public abstract class PopupWithKeyActions : PopupBase
    {
        protected const float WindowMargin = 10;
        protected bool _closeOnEscape = false;
        protected bool _closeOnSubmit = false;

        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            // A press already used elsewhere skips both checks. A press handled here returns
            // before the base handler sees it; any other press falls through to the base handler.
            if (!args.IsUsed)
            {
                if (_closeOnEscape && args.IsCancelKey())
                {
                    args.Use();
                    OnCancel();
                    return;
                }

                if (_closeOnSubmit && args.IsSubmitKey())
                {
                    args.Use();
                    OnSubmit();
                    return;
                }
            }

            base.OnKeyPress(args);
        }

        protected virtual void OnCancel()
        {
            Close(true);
        }

        protected virtual void OnSubmit()
        {
            Close(true);
        }
    }
}
