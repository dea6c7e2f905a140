/*
 * Holds only the mode tab control of the UI settings panel.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UiSettingsView : UiView
    {
        public MgTab ModeTabs;
    }
}
