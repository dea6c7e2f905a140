/*
 * Gathers the controls of an audio settings panel and exposes five of them through
 * IMediaSettingsView. Those interface members are implemented explicitly, so they are reachable
 * only through an IMediaSettingsView reference. Each getter returns the public field of the same
 * name, typed as the matching interface.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AudioSettingsView : UiView, IMediaSettingsView 
    {
        /// <summary>
        /// These are compile-time constants, so other assemblies build the values into their own
        /// code and must be rebuilt after a change. MaxHeight exceeds MinHeight by 80.
        /// </summary>
        public const int MaxHeight = 324;
        public const int MinHeight = 244;

        public MgControl Root;
	   	public MgControl Window;

        public MgButton SaveButton;
	    public MgButton CancelButton;

	    [UiTag("Spinner")]
        public MgControl SpinnerPanel;
        
        /// <summary>
        /// The first tag string repeats the one on SpinnerPanel above.
        /// </summary>
        [UiTag2("Spinner", "SpinnerImage")]
	    public MgImage SpinnerImage;

        public ScrubControlsView ScrubControlsView;

        public MgSlider VolumeSlider;
	    public MgToggle SpatialToggle;
	    public MgToggle LoopToggle;
	    public MgToggle MuteToggle;

        public MgControl SpatialPanel;
        public MgInputField MinRangeInputField;
	    public MgSlider MinRangeSlider;
        public MgInputField MaxRangeInputField;
	    public MgSlider MaxRangeSlider;
	    public MgDropdown RolloffDropdown;

        IMgControl IMediaSettingsView.Root
        {
            get { return Root; }
        }

        IMgButton IMediaSettingsView.SaveButton
        {
            get { return SaveButton; }
        }

        IMgButton IMediaSettingsView.CancelButton
        {
            get { return CancelButton; }
        }

        IMgControl IMediaSettingsView.SpinnerPanel
        {
            get { return SpinnerPanel; }
        }

        IMgImage IMediaSettingsView.SpinnerImage
        {
            get { return SpinnerImage; }
        }
    }
}
