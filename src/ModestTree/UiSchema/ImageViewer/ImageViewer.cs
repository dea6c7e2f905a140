/*
 * Holds name constants for the ImageViewer schema: the viewer root with its info text, scroll,
 * image and zoom-slider names, plus a Slider class with left and right text names. Both classes
 * are keyed ImageViewer@<GlobalId>.
 */
namespace ModestTree.UiSchema.ImageViewer
{
	public static class ImageViewer
	{
		public const string GlobalId = @"ImageViewer";
		public const string UiKey = @"ImageViewer@ImageViewer";
		public const string InfoText = @"InfoText";
		public const string ImageScrollPanel = @"ImageScrollPanel";
		public const string VerticalScrollBar = @"VerticalScrollBar";
		public const string HorizontalScrollBar = @"HorizontalScrollBar";
		public const string ImagePanel = @"ImagePanel";
		public const string Image = @"Image";
		public const string ZoomInOutSlider = @"ZoomInOutSlider";
	}

	public static class Slider
	{
		public const string GlobalId = @"Slider";
		public const string UiKey = @"ImageViewer@Slider";
		public const string RightText = @"RightText";
		public const string LeftText = @"LeftText";
	}
}
