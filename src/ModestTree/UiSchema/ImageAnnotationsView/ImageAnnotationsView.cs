/*
 * Lists name constants for the ImageAnnotationsView schema in seven static classes, each keyed
 * ImageAnnotationsView@<GlobalId>. DefaultToggle, ToggleWithBottomBorder and ToggleWithTopBorder
 * all declare CheckBg and UncheckBg with identical strings, so the string value alone does not
 * show which class it came from.
 */
namespace ModestTree.UiSchema.ImageAnnotationsView
{
	/// <summary>
	/// None of the three button classes declares anything beyond its GlobalId and UiKey.
	/// </summary>
	public static class ButtonWithBottomBorder
	{
		public const string GlobalId = @"ButtonWithBottomBorder";
		public const string UiKey = @"ImageAnnotationsView@ButtonWithBottomBorder";
	}

	public static class ButtonWithTopBorder
	{
		public const string GlobalId = @"ButtonWithTopBorder";
		public const string UiKey = @"ImageAnnotationsView@ButtonWithTopBorder";
	}

	public static class DefaultButton
	{
		public const string GlobalId = @"DefaultButton";
		public const string UiKey = @"ImageAnnotationsView@DefaultButton";
	}

	public static class DefaultToggle
	{
		public const string GlobalId = @"DefaultToggle";
		public const string UiKey = @"ImageAnnotationsView@DefaultToggle";
		/// <summary>
		/// DefaultToggle adds the UncheckColors and CheckColors pair on top of the CheckBg and
		/// UncheckBg pair that the two border toggles also declare.
		/// </summary>
		public const string UncheckColors = @"UncheckColors";
		public const string CheckColors = @"CheckColors";
		public const string CheckBg = @"CheckBg";
		public const string UncheckBg = @"UncheckBg";
	}

	public static class ImageAnnotationsPopup
	{
		public const string GlobalId = @"ImageAnnotationsPopup";
		public const string UiKey = @"ImageAnnotationsView@ImageAnnotationsPopup";
		public const string ImageAnnotations = @"ImageAnnotations";
		/// <summary>
		/// There are four drawing-mode toggles: Rectangle, Ellipse, Arrow and FreeDraw.
		/// </summary>
		public const string RectangleToggle = @"RectangleToggle";
		public const string EllipseToggle = @"EllipseToggle";
		public const string ArrowToggle = @"ArrowToggle";
		public const string FreeDrawToggle = @"FreeDrawToggle";
		/// <summary>
		/// ZoomInOut and LineThickness each get three names: a toggle, a panel and a slider.
		/// </summary>
		public const string ZoomInOutToggle = @"ZoomInOutToggle";
		public const string ZoomInOutPanel = @"ZoomInOutPanel";
		public const string ZoomInOutSlider = @"ZoomInOutSlider";
		public const string LineThicknessToggle = @"LineThicknessToggle";
		public const string LineThicknessPanel = @"LineThicknessPanel";
		public const string LineThicknessSlider = @"LineThicknessSlider";
		/// <summary>
		/// The color group has four distinct strings: a panel, a button, an icon and a button
		/// placeholder.
		/// </summary>
		public const string ChangeColorPanel = @"ChangeColorPanel";
		public const string ChangeColorButton = @"ChangeColorButton";
		public const string ColorIcon = @"ColorIcon";
		public const string ChangeColorButtonPlaceholder = @"ChangeColorButtonPlaceholder";
		public const string RedoButton = @"RedoButton";
		public const string UndoButton = @"UndoButton";
		public const string DeleteButton = @"DeleteButton";
		public const string BackButton = @"BackButton";
		public const string NextButton = @"NextButton";
		/// <summary>
		/// VerticalScrollBar and HorizontalScrollBar hold the same strings as the members of the
		/// same name in ImageViewer.
		/// </summary>
		public const string ScrollPanelLayers = @"ScrollPanelLayers";
		public const string VerticalScrollBar = @"VerticalScrollBar";
		public const string HorizontalScrollBar = @"HorizontalScrollBar";
		public const string DrawingLayer = @"DrawingLayer";
		public const string RawImage = @"RawImage";
	}

	public static class ToggleWithBottomBorder
	{
		public const string GlobalId = @"ToggleWithBottomBorder";
		public const string UiKey = @"ImageAnnotationsView@ToggleWithBottomBorder";
		public const string CheckBg = @"CheckBg";
		public const string UncheckBg = @"UncheckBg";
	}

	public static class ToggleWithTopBorder
	{
		public const string GlobalId = @"ToggleWithTopBorder";
		public const string UiKey = @"ImageAnnotationsView@ToggleWithTopBorder";
		public const string CheckBg = @"CheckBg";
		public const string UncheckBg = @"UncheckBg";
	}
}
