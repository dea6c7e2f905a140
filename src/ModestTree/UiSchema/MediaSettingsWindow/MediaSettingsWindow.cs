/*
 * Provides name constants for the MediaSettingsWindow schema in six static classes keyed
 * MediaSettingsWindow@<GlobalId>. AudioControls, ImageControls and VideoControls each declare
 * Spinner, SaveButon and CancelButton, so each of those strings appears in three classes. The
 * names CropControls, ScrubControls and SpinnerPanel are classes of their own, and only string
 * names such as ScrubControlsPlaceholder and CropControlsPlaceholder echo them elsewhere.
 */
namespace ModestTree.UiSchema.MediaSettingsWindow
{
	public static class AudioControls
	{
		public const string GlobalId = @"AudioControls";
		public const string UiKey = @"MediaSettingsWindow@AudioControls";
		public const string AudioSettingsWindow = @"AudioSettingsWindow";
		public const string Spinner = @"Spinner";
		public const string VolumeSlider = @"VolumeSlider";
		public const string LoopToggle = @"LoopToggle";
		public const string ScrubControlsPlaceholder = @"ScrubControlsPlaceholder";
		/// <summary>
		/// The value is spelled SaveButon, matching the identifier, so any comparison against it
		/// needs that exact spelling. The same string appears in ImageControls and VideoControls.
		/// </summary>
		public const string SaveButon = @"SaveButon";
		public const string CancelButton = @"CancelButton";
	}

	public static class CropControls
	{
		public const string GlobalId = @"CropControls";
		public const string UiKey = @"MediaSettingsWindow@CropControls";
		/// <summary>
		/// CroppingGridPanel is followed by four corner-named and four edge-named span buttons.
		/// </summary>
		public const string CroppingGridPanel = @"CroppingGridPanel";
		public const string TopLeftSpanButton = @"TopLeftSpanButton";
		public const string TopRightSpanButton = @"TopRightSpanButton";
		public const string BottomLeftSpanButton = @"BottomLeftSpanButton";
		public const string BottomRightSpanButton = @"BottomRightSpanButton";
		public const string RightSpanButton = @"RightSpanButton";
		public const string LeftSpanButton = @"LeftSpanButton";
		public const string TopSpanButton = @"TopSpanButton";
		public const string BottomSpanButton = @"BottomSpanButton";
	}

	public static class ImageControls
	{
		public const string GlobalId = @"ImageControls";
		public const string UiKey = @"MediaSettingsWindow@ImageControls";
		public const string ImageSettingsWindow = @"ImageSettingsWindow";
		public const string Spinner = @"Spinner";
		public const string ImageAndCropGridPlaceholder = @"ImageAndCropGridPlaceholder";
		/// <summary>
		/// ImageControls has width and height inputs but no volume or loop names, unlike the audio
		/// and video classes.
		/// </summary>
		public const string WidthInputField = @"WidthInputField";
		public const string HeightInputField = @"HeightInputField";
		public const string SaveButon = @"SaveButon";
		public const string CancelButton = @"CancelButton";
	}

	public static class ScrubControls
	{
		public const string GlobalId = @"ScrubControls";
		public const string UiKey = @"MediaSettingsWindow@ScrubControls";
		/// <summary>
		/// The class holds a play/pause toggle, previous and next frame buttons, a slider with left
		/// and right controls, a fill image, and TimeLable, whose value keeps the identifier's
		/// spelling.
		/// </summary>
		public const string PlayPauseToggle = @"PlayPauseToggle";
		public const string PreviousFrameButton = @"PreviousFrameButton";
		public const string NextFrameButton = @"NextFrameButton";
		public const string ScrubSlider = @"ScrubSlider";
		public const string RightScrubControl = @"RightScrubControl";
		public const string LeftScrubControl = @"LeftScrubControl";
		public const string FillImage = @"FillImage";
		public const string TimeLable = @"TimeLable";
	}

	public static class SpinnerPanel
	{
		public const string GlobalId = @"SpinnerPanel";
		public const string UiKey = @"MediaSettingsWindow@SpinnerPanel";
		public const string SpinnerImage = @"SpinnerImage";
		public const string Background = @"Background";
	}

	public static class VideoControls
	{
		public const string GlobalId = @"VideoControls";
		public const string UiKey = @"MediaSettingsWindow@VideoControls";
		/// <summary>
		/// VideoControls is the largest class in this file, with twelve names after its identity
		/// pair. Width and height inputs sit apart in declaration order, which has no effect on
		/// their values.
		/// </summary>
		public const string VideoSettingsWindow = @"VideoSettingsWindow";
		public const string Spinner = @"Spinner";
		public const string VideoPlaceholder = @"VideoPlaceholder";
		public const string CropControlsPlaceholder = @"CropControlsPlaceholder";
		public const string WidthInputField = @"WidthInputField";
		public const string MuteToggle = @"MuteToggle";
		public const string LoopToggle = @"LoopToggle";
		public const string HeightInputField = @"HeightInputField";
		public const string ScrubControlsPlaceholder = @"ScrubControlsPlaceholder";
		public const string VolumeSlider = @"VolumeSlider";
		public const string SaveButon = @"SaveButon";
		public const string CancelButton = @"CancelButton";
	}
}
