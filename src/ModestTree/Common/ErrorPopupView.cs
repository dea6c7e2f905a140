/*
 * Declares a popup view with public slots for a root control, close, details and send buttons and
 * a status text, and an empty constructor.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Dalrelor;

namespace ModestTree.Common
{
    public class ErrorPopupView : UiView
    {
#pragma warning disable 649
        [UiTagRoot]
        public MgControl Root;
        public MgButton CloseButton;
        public MgButton DetailsButton;
        public MgButton SendButton;
        public MgText StatusText;
#pragma warning restore 649

        public ErrorPopupView()
        {
        }
    }
}
