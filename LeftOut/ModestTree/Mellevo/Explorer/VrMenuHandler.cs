/*
 * Extends the base VR menu handler with a content window: Initialize also registers the window
 * with this handler, and Show shows or hides the window and resets its position before the base
 * show runs.
 */
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class VrMenuHandler : BaseVrMenuHandler
    {
        VrContentWindow _vrContentWindow;

        public VrMenuHandler(VrContentWindow vrContentWindow)
        {
            _vrContentWindow = vrContentWindow;
        }

        public override void Initialize()
        {
            base.Initialize();

            _vrContentWindow.AddTo(this);
        }

        public override void Show(bool show = true)
        {
            _vrContentWindow.Show(show);

            _vrContentWindow.ResetContentWindowPosition();

            base.Show(show);
        }
    }
}// Namespace ModestTree.Mellevo.Explorer
