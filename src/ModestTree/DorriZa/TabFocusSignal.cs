/*
 * Holds one window id string, set once by its constructor.
 */
namespace ModestTree.DorriZa
{
    public class TabFocusSignal
    {
        public string WindowId;

        public TabFocusSignal(string windowId)
        {
            WindowId = windowId;
        }
    }
}
