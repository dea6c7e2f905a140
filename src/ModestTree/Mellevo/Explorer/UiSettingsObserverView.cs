/*
 * Holds only the observer mode's category options list, tagged ObserverCategoryOptions.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UiSettingsObserverView : UiView
    {
        [UiTag("ObserverCategoryOptions")]
        public MgList CategoryOptions;
    }
}
