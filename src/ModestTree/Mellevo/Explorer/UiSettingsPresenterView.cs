/*
 * Holds the presenter mode's state-list toggle and its category options list. Both tags start with
 * Presenter.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UiSettingsPresenterView : UiView
    {
        [UiTag("PresenterStateListToggle")]
        public MgToggle StateListToggle;

        [UiTag("PresenterCategoryOptions")]
        public MgList CategoryOptions;
    }
}
