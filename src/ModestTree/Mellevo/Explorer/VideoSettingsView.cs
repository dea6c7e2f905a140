/*
 * Holds the controls of a video settings panel. It has the same root, save, cancel and spinner
 * members as ImageSettingsView, exposed through IMediaSettingsView. It also has video and audio
 * tabs with their images, nested crop and scrub views, a video panel with size and loop controls,
 * and an audio panel with volume, spatial and mute toggles. The spatial panel pairs an input field
 * with a slider for each of the minimum and maximum ranges, and adds a rolloff dropdown.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class VideoSettingsView : UiView, IMediaSettingsView
    {
        public MgControl Root;
        public MgButton SaveButton;
        public MgButton CancelButton;
        /// <summary>
        /// The spinner tags match those in ImageSettingsView: Spinner for the panel, and Spinner
        /// then SpinnerImage for the image.
        /// </summary>
        [UiTag("Spinner")]
        public MgControl SpinnerPanel;
        [UiTag2("Spinner", "SpinnerImage")]
        public MgImage SpinnerImage;

        public MgButton VideoTab;
        public MgImage VideoTabImage;

        public MgButton AudioTab;
        public MgImage AudioTabImage;

        public MgControl VideoPlaceholder;
        public CropControlsView CropControlsView;
        public ScrubControlsView ScrubControlsView;

        public MgControl VideoPanel;
        public MgInputField WidthInputField;
        public MgInputField HeightInputField;
        public MgToggle LoopToggle;

        public MgControl AudioPanel;
        public MgSlider VolumeSlider;
        public MgToggle SpatialToggle;
        public MgToggle MuteToggle;
        public MgControl SpatialPanel;

        /// <summary>
        /// The minimum and maximum ranges each pair a field with a slider, as the numeric settings
        /// in CameraSettingsView do, but without tags.
        /// </summary>
        public MgInputField MinRangeInputField;
        public MgSlider MinRangeSlider;

        public MgInputField MaxRangeInputField;
        public MgSlider MaxRangeSlider;

        public MgDropdown RolloffDropdown;

        /// <summary>
        /// These are the same explicit interface mapping as in ImageSettingsView. Code typed
        /// against IMediaSettingsView handles both panels alike.
        /// </summary>
        IMgControl IMediaSettingsView.Root { get { return this.Root; } }
        IMgButton IMediaSettingsView.SaveButton { get { return this.SaveButton; } }
        IMgButton IMediaSettingsView.CancelButton { get { return this.CancelButton; } }
        IMgControl IMediaSettingsView.SpinnerPanel { get { return this.SpinnerPanel; } }
        IMgImage IMediaSettingsView.SpinnerImage { get { return this.SpinnerImage; } }
    }
}
