/*
 * Holds the string names for the HitPointStyleEditorPopup schema, with one static class per
 * element. Each class pairs a GlobalId equal to its own class name with a UiKey made of the schema
 * name, an @ sign and that GlobalId. Every other member's value repeats its identifier exactly.
 * Nothing here holds state or runs logic, so there is no call order. Because every member is
 * const, each value is compiled into any assembly that references it, so an edited string reaches
 * that assembly only after it is rebuilt.
 */
namespace ModestTree.UiSchema.HitPointStyleEditorPopup
{
	/// <summary>
	/// As an example of the key rule, the GlobalId CanvasText prefixed with
	/// HitPointStyleEditorPopup and @ gives HitPointStyleEditorPopup@CanvasText. This class
	/// declares no other names.
	/// </summary>
	public static class CanvasText
	{
		public const string GlobalId = @"CanvasText";
		public const string UiKey = @"HitPointStyleEditorPopup@CanvasText";
	}

	/// <summary>
	/// This class shares its name with the enclosing namespace. Code declared inside
	/// ModestTree.UiSchema that writes the bare name HitPointStyleEditorPopup therefore binds to
	/// the namespace first, and must use the namespace-qualified path to reach these constants.
	/// </summary>
	public static class HitPointStyleEditorPopup
	{
		public const string GlobalId = @"HitPointStyleEditorPopup";
		public const string UiKey = @"HitPointStyleEditorPopup@HitPointStyleEditorPopup";
		public const string spr_TargetLine = @"spr_TargetLine";
		public const string spr_Text = @"spr_Text";
		public const string spr_Image = @"spr_Image";
		/// <summary>
		/// Right_Right, Right_Middle, Right_Left and Left each come as a btn_ and txt_ pair with
		/// the same suffix, so adding a slot means adding both strings.
		/// </summary>
		public const string btn_Right_Right = @"btn_Right_Right";
		public const string txt_Right_Right = @"txt_Right_Right";
		public const string btn_Right_Middle = @"btn_Right_Middle";
		public const string txt_Right_Middle = @"txt_Right_Middle";
		public const string btn_Right_Left = @"btn_Right_Left";
		public const string txt_Right_Left = @"txt_Right_Left";
		public const string btn_Left = @"btn_Left";
		public const string txt_Left = @"txt_Left";
		/// <summary>
		/// Unlike the four pairs above, btn_SaveAs and btn_UpdateTemplate have no txt_ partner.
		/// </summary>
		public const string btn_SaveAs = @"btn_SaveAs";
		public const string btn_UpdateTemplate = @"btn_UpdateTemplate";
		public const string tab_sections = @"tab_sections";
		public const string btn_Undo = @"btn_Undo";
		public const string btn_Redo = @"btn_Redo";
		public const string btn_Recenter = @"btn_Recenter";
		public const string btn_AddNewLayer = @"btn_AddNewLayer";
		public const string LayerHierarchyList = @"LayerHierarchyList";
		/// <summary>
		/// Two snap toggles and the grid-size input sit together, and each value keeps the exact
		/// casing of its identifier.
		/// </summary>
		public const string tgl_SnapToGrid = @"tgl_SnapToGrid";
		public const string tgl_SnapToPixel = @"tgl_SnapToPixel";
		public const string inp_GridSizeInPixels = @"inp_GridSizeInPixels";
		public const string LayerBoard = @"LayerBoard";
		public const string pnl_ContentsOverlay = @"pnl_ContentsOverlay";
		public const string pnl_ContentsBackground = @"pnl_ContentsBackground";
		/// <summary>
		/// Layer type has both a txt_ name and a drp_ name, and layer name has both a pnl_ name and
		/// an inp_ name.
		/// </summary>
		public const string txt_LayerType = @"txt_LayerType";
		public const string drp_LayerType = @"drp_LayerType";
		public const string pnl_LayerName = @"pnl_LayerName";
		public const string inp_LayerName = @"inp_LayerName";
		/// <summary>
		/// A pnl_ name is followed by four inputs: width, height, X and Y.
		/// </summary>
		public const string pnl_RectProperties = @"pnl_RectProperties";
		public const string inp_Width = @"inp_Width";
		public const string inp_Height = @"inp_Height";
		public const string inp_X = @"inp_X";
		public const string inp_Y = @"inp_Y";
		/// <summary>
		/// The text-layer block below holds names for placeholder, font size, color, alignment,
		/// overflow, interactivity and auto-scale.
		/// </summary>
		public const string pnl_TextLayerSettings = @"pnl_TextLayerSettings";
		public const string inp_PlaceholderText = @"inp_PlaceholderText";
		public const string inp_FontSize = @"inp_FontSize";
		public const string btn_TextColor = @"btn_TextColor";
		/// <summary>
		/// There are seven alignment toggles: four horizontal ones (Left, Center, Right, Justify),
		/// then three vertical ones (Top, Middle, Bottom).
		/// </summary>
		public const string tgl_LeftAlign = @"tgl_LeftAlign";
		public const string tgl_CenterAlign = @"tgl_CenterAlign";
		public const string tgl_RightAlign = @"tgl_RightAlign";
		public const string tgl_JustifyAlign = @"tgl_JustifyAlign";
		public const string tgl_TopAlign = @"tgl_TopAlign";
		public const string tgl_MiddleAlign = @"tgl_MiddleAlign";
		public const string tgl_BottomAlign = @"tgl_BottomAlign";
		public const string tgl_WrapAndTruncate = @"tgl_WrapAndTruncate";
		public const string tgl_VerticalOverflow = @"tgl_VerticalOverflow";
		public const string tgl_HorizontalOverflow = @"tgl_HorizontalOverflow";
		public const string tgl_TextInteractable = @"tgl_TextInteractable";
		public const string tgl_AutoScaleText = @"tgl_AutoScaleText";
		/// <summary>
		/// The image-layer block holds names for media, color, opacity, interactivity and fitting
		/// to text, followed by the pnl_SelectTextLayer and pnl_Offsets groups.
		/// </summary>
		public const string pnl_ImageLayerSettings = @"pnl_ImageLayerSettings";
		public const string pnl_ImageVideoTarget = @"pnl_ImageVideoTarget";
		public const string txt_MediaName = @"txt_MediaName";
		public const string btn_MediaSettings = @"btn_MediaSettings";
		public const string btn_ImageColor = @"btn_ImageColor";
		public const string inp_Opacity = @"inp_Opacity";
		public const string tgl_ImageInteractable = @"tgl_ImageInteractable";
		public const string tgl_AutoScaleToFitText = @"tgl_AutoScaleToFitText";
		public const string pnl_SelectTextLayer = @"pnl_SelectTextLayer";
		public const string drp_TextLayer = @"drp_TextLayer";
		/// <summary>
		/// pnl_Offsets is followed by four inputs, one per side: Top, Bottom, Left and Right.
		/// </summary>
		public const string pnl_Offsets = @"pnl_Offsets";
		public const string inp_TopOffset = @"inp_TopOffset";
		public const string inp_BottomOffset = @"inp_BottomOffset";
		public const string inp_LeftOffset = @"inp_LeftOffset";
		public const string inp_RightOffset = @"inp_RightOffset";
		/// <summary>
		/// The target-line block starts with an anchor-layer dropdown and inputs for the line's
		/// start and end widths.
		/// </summary>
		public const string pnl_TargetLineLayerSettings = @"pnl_TargetLineLayerSettings";
		public const string drp_AnchorLayer = @"drp_AnchorLayer";
		public const string inp_LineStartWidth = @"inp_LineStartWidth";
		public const string inp_LineEndWidth = @"inp_LineEndWidth";
		/// <summary>
		/// The nine anchor toggles form a three-by-three set of names: rows Upper, Middle and
		/// Lower, each with Left, Center and Right.
		/// </summary>
		public const string tgl_LineAnchorUpperLeft = @"tgl_LineAnchorUpperLeft";
		public const string tgl_LineAnchorUpperCenter = @"tgl_LineAnchorUpperCenter";
		public const string tgl_LineAnchorUpperRight = @"tgl_LineAnchorUpperRight";
		public const string tgl_LineAnchorMiddleLeft = @"tgl_LineAnchorMiddleLeft";
		public const string tgl_LineAnchorMiddleCenter = @"tgl_LineAnchorMiddleCenter";
		public const string tgl_LineAnchorMiddleRight = @"tgl_LineAnchorMiddleRight";
		public const string tgl_LineAnchorLowerLeft = @"tgl_LineAnchorLowerLeft";
		public const string tgl_LineAnchorLowerCenter = @"tgl_LineAnchorLowerCenter";
		public const string tgl_LineAnchorLowerRight = @"tgl_LineAnchorLowerRight";
		public const string btn_LineColor = @"btn_LineColor";
		public const string tgl_FaceCamera = @"tgl_FaceCamera";
		public const string tgl_RenderOnTop = @"tgl_RenderOnTop";
		public const string tgl_ScaleWithCameraDistance = @"tgl_ScaleWithCameraDistance";
	}

	public static class LayerBoardItem
	{
		public const string GlobalId = @"LayerBoardItem";
		public const string UiKey = @"HitPointStyleEditorPopup@LayerBoardItem";
	}

	public static class LayerRowItem
	{
		public const string GlobalId = @"LayerRowItem";
		public const string UiKey = @"HitPointStyleEditorPopup@LayerRowItem";
		public const string btn_Drag = @"btn_Drag";
		public const string tgl_Visibility = @"tgl_Visibility";
		/// <summary>
		/// Selected and UnSelected form a pair, and so do clrt_SelectedColors and
		/// clrt_UnselectedColors below. The first pair writes UnSelected with a capital S and the
		/// second writes Unselected with a lower-case s, so the spellings cannot be swapped in a
		/// case-sensitive comparison such as ==.
		/// </summary>
		public const string Selected = @"Selected";
		public const string UnSelected = @"UnSelected";
		public const string img_LayerIcon = @"img_LayerIcon";
		public const string btn_Delete = @"btn_Delete";
		public const string txt_LayerName = @"txt_LayerName";
		public const string img_TopBorder = @"img_TopBorder";
		public const string img_BottomBorder = @"img_BottomBorder";
		public const string clrt_SelectedColors = @"clrt_SelectedColors";
		public const string clrt_UnselectedColors = @"clrt_UnselectedColors";
		public const string btn_Background = @"btn_Background";
	}

	/// <summary>
	/// Its eight span-button values equal those in CropControls of the MediaSettingsWindow schema.
	/// Only the grid panel name differs: SelectionGridPanel here, CroppingGridPanel there.
	/// </summary>
	public static class SelectionControls
	{
		public const string GlobalId = @"SelectionControls";
		public const string UiKey = @"HitPointStyleEditorPopup@SelectionControls";
		public const string SelectionGridPanel = @"SelectionGridPanel";
		public const string TopLeftSpanButton = @"TopLeftSpanButton";
		public const string TopRightSpanButton = @"TopRightSpanButton";
		public const string BottomLeftSpanButton = @"BottomLeftSpanButton";
		public const string BottomRightSpanButton = @"BottomRightSpanButton";
		public const string RightSpanButton = @"RightSpanButton";
		public const string LeftSpanButton = @"LeftSpanButton";
		public const string TopSpanButton = @"TopSpanButton";
		public const string BottomSpanButton = @"BottomSpanButton";
	}

	public static class Toggle_Tab
	{
		public const string GlobalId = @"Toggle_Tab";
		public const string UiKey = @"HitPointStyleEditorPopup@Toggle_Tab";
		/// <summary>
		/// Toggle_Tab keeps its underscore in both GlobalId and UiKey, and it names selected text,
		/// unselected text and a Title.
		/// </summary>
		public const string SelectedText = @"SelectedText";
		public const string UnselectedText = @"UnselectedText";
		public const string Title = @"Title";
	}
}
