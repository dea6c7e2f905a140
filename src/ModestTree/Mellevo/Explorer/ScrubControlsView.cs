/*
 * Holds playback scrub controls: a play/pause toggle, next and previous frame buttons, a scrub
 * slider with left and right controls and a fill, and a time label. VideoSettingsView nests one of
 * these views.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ScrubControlsView : UiView
    {
        public MgControl Root;
        public MgToggle PlayPauseToggle;
        public MgButton NextFrameButton;
        public MgButton PreviousFrameButton;
        public MgSlider ScrubSlider;
        public MgControl RightScrubControl;
        public MgControl LeftScrubControl;
        public MgControl ScrubFillImage;
        public MgText TimeLabel;
    }
}
