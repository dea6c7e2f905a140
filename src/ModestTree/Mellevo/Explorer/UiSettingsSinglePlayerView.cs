/*
 * Holds the single-player mode's state-list toggle, a SameAsPresenterToggle, and its category
 * options list. Apart from SameAsPresenterToggle, the tags start with SinglePlayer, to match the
 * presenter view's naming.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class UiSettingsSinglePlayerView : UiView
    {
        [UiTag("SinglePlayerStateListToggle")]
        public MgToggle StateListToggle;

        [UiTag("SameAsPresenterToggle")]
        public MgToggle SameAsPresenterToggle;

        [UiTag("SinglePlayerCategoryOptions")]
        public MgList CategoryOptions;
    }
}
