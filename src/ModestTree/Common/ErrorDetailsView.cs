/*
 * Declares a view with public slots for a root control, a close button and a description text, and
 * an empty constructor.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Dalrelor;

namespace ModestTree.Common
{
    public class ErrorDetailsView : UiView
    {
#pragma warning disable 649
        [UiTagRoot]
        public MgControl Root;
        public MgButton CloseButton;
        public MgText Description;
#pragma warning restore 649

        public ErrorDetailsView()
        {
        }
    }
}
