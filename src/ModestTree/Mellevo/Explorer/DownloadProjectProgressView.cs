/*
 * Holds the widgets for showing download progress: two texts, a progress slider, and a cancel
 * button with its label.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class DownloadProjectProgressView : UiView
    {
        public MgText DownloadingText;
        public MgSlider Progressbar;
        public MgText MessageText;
        public MgButton CancelButton;
        public MgText CancelButtonText;
    }
}
