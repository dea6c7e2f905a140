/*
 * Pairs a board item model with its root control and UI registry; GetView returns a typed view,
 * which must derive from UiView.
 */
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public interface IMgBoardItemView
    {
        IMgControl Root
        {
            get;
        }

        IUiRegistry Registry
        {
            get;
        }

        IMgBoardItem Model
        {
            get;
        }

        T GetView<T>() where T : UiView;
    }
}
