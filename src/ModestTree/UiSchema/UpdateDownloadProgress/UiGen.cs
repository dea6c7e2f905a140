/*
 * Defines name tables for UI layouts. Each static class holds string constants that name one
 * layout and the elements inside it. Every class pairs a GlobalId, equal to its own class name,
 * with a UiKey made of the last namespace segment, an '@', and that GlobalId. Every other
 * constant's value is exactly its member name. The classes hold no state and no methods, so there
 * is no call order, and callers read the constants instead of typing literals. Because they are
 * const, their values are copied into each referencing assembly at compile time, so a changed
 * value reaches a dependent only when that dependent is rebuilt.
 */
namespace ModestTree.UiSchema.UpdateDownloadProgress {
    /// <summary>
    /// This class shares its name with its namespace, so its fully qualified name repeats the
    /// segment. ViewportOverlay, VrKeyboard, VrPcScreenOverlay, WelcomePopup and
    /// XapiStatementsPopup below follow the same pattern.
    /// </summary>
    public static class UpdateDownloadProgress {
		public const string GlobalId = "UpdateDownloadProgress";
		/// <summary>
		/// Worked example of the key rule: namespace segment UpdateDownloadProgress, then '@', then
		/// GlobalId UpdateDownloadProgress, gives this value. Nothing computes it, so renaming the
		/// class or namespace means editing this literal by hand.
		/// </summary>
		public const string UiKey = "UpdateDownloadProgress@UpdateDownloadProgress";
		public const string UpdateProgressPanel = "UpdateProgressPanel";
		public const string FilePercent = "FilePercent";
		/// <summary>
		/// Slider, Outline, FillArea and Fill are flat names. The constants carry no nesting, so
		/// the tree these elements form is not held in this class.
		/// </summary>
		public const string Slider = "Slider";
		public const string Outline = "Outline";
		public const string FillArea = "FillArea";
		public const string Fill = "Fill";
		public const string SpeedAndTimeLeft = "SpeedAndTimeLeft";
		/// <summary>
		/// The button and its text are two separate names, so code that sets the caption has to use
		/// CancelButtonText, not CancelButton.
		/// </summary>
		public const string CancelButton = "CancelButton";
		public const string CancelButtonText = "CancelButtonText";
		public const string ClickBlocker = "ClickBlocker";
	}
}

namespace ModestTree.UiSchema.ViewportOverlay {
    /// <summary>
    /// This class holds only the two identity constants and no child names. Its UiKey shows that a
    /// class can sit in the ViewportOverlay group while its GlobalId differs from the group name.
    /// </summary>
    public static class Camera_Ribbon_Dropdown {
		public const string GlobalId = "Camera_Ribbon_Dropdown";
		public const string UiKey = "ViewportOverlay@Camera_Ribbon_Dropdown";
	}
}

namespace ModestTree.UiSchema.ViewportOverlay {
    public static class DropdownListItemTemplate {
		public const string GlobalId = "DropdownListItemTemplate";
		public const string UiKey = "ViewportOverlay@DropdownListItemTemplate";
		/// <summary>
		/// The value is all lower case. String literals keep their case, so under ordinal
		/// comparison this value does not equal "Text".
		/// </summary>
		public const string text = "text";
	}
}

namespace ModestTree.UiSchema.ViewportOverlay {
    /// <summary>
    /// The names cover the top and bottom overlays, the camera-type panel with its dropdown, button
    /// and text, and the basic and advanced camera-control panels.
    /// </summary>
    public static class ViewportOverlay {
		public const string GlobalId = "ViewportOverlay";
		public const string UiKey = "ViewportOverlay@ViewportOverlay";
		public const string TopOverlay = "TopOverlay";
		public const string UiOverlay = "UiOverlay";
		public const string CameraTypePanel = "CameraTypePanel";
		public const string CameraTypeDropdown = "CameraTypeDropdown";
		public const string CameraTypeButton = "CameraTypeButton";
		public const string CameraTypeText = "CameraTypeText";
		public const string RowEffectsExpandIcon = "RowEffectsExpandIcon";
		public const string CameraHelpButton = "CameraHelpButton";
		public const string BasicCameraControls = "BasicCameraControls";
		/// <summary>
		/// CloseBasic and CloseAdvanced pair with BasicCameraControls and AdvancedCameraControls
		/// only by their names. No member of this class links them to each other.
		/// </summary>
		public const string CloseBasic = "CloseBasic";
		public const string AdvancedCameraControls = "AdvancedCameraControls";
		public const string CloseAdvanced = "CloseAdvanced";
		public const string BottomOverlay = "BottomOverlay";
	}
}

namespace ModestTree.UiSchema.VrKeyboard {
    /// <summary>
    /// This class is in the same VrKeyboard group as the class below but has its own GlobalId, so
    /// its key is VrKeyboard@KeyButton. Its single child name, KeyLabel, is a different value from
    /// ShiftKeyLabel in VrKeyboard.
    /// </summary>
    public static class KeyButton {
		public const string GlobalId = "KeyButton";
		public const string UiKey = "VrKeyboard@KeyButton";
		public const string KeyLabel = "KeyLabel";
	}
}

namespace ModestTree.UiSchema.VrKeyboard {
    /// <summary>
    /// The class declares forty-two Key_ constants. There are six special keys (Period, Backspace,
    /// At, Symbols, Shift, Space), ten digits, and twenty-six letters.
    /// </summary>
    public static class VrKeyboard {
		public const string GlobalId = "VrKeyboard";
		public const string UiKey = "VrKeyboard@VrKeyboard";
		/// <summary>
		/// These two colour entries are names like the rest. The colours themselves are not stored
		/// in this class.
		/// </summary>
		public const string SelectedIconColor = "SelectedIconColor";
		public const string UnselectedIconColor = "UnselectedIconColor";
		public const string KeyboardPanel = "KeyboardPanel";
		public const string CloseButton = "CloseButton";
		public const string CloseButtonLabel = "CloseButtonLabel";
		public const string Key_Period = "Key_Period";
		public const string Key_Backspace = "Key_Backspace";
		public const string BackspaceIcon = "BackspaceIcon";
		public const string Key_At = "Key_At";
		public const string Key_Symbols = "Key_Symbols";
		/// <summary>
		/// The shift key has four names (key, icon, background and label), more than any other key
		/// here, so each of those parts can be addressed on its own.
		/// </summary>
		public const string Key_Shift = "Key_Shift";
		public const string ShiftIcon = "ShiftIcon";
		public const string ShiftBackground = "ShiftBackground";
		public const string ShiftKeyLabel = "ShiftKeyLabel";
		public const string Key_Space = "Key_Space";
		/// <summary>
		/// The digits run 1 through 9 and then 0. Sorting these names alphabetically would move
		/// Key_0 ahead of Key_1 and lose this order.
		/// </summary>
		public const string Key_1 = "Key_1";
		public const string Key_2 = "Key_2";
		public const string Key_3 = "Key_3";
		public const string Key_4 = "Key_4";
		public const string Key_5 = "Key_5";
		public const string Key_6 = "Key_6";
		public const string Key_7 = "Key_7";
		public const string Key_8 = "Key_8";
		public const string Key_9 = "Key_9";
		public const string Key_0 = "Key_0";
		/// <summary>
		/// The letter rows start here. Q through P gives ten names, A through L nine, and Z through
		/// M seven, for twenty-six in all.
		/// </summary>
		public const string Key_Q = "Key_Q";
		public const string Key_W = "Key_W";
		public const string Key_E = "Key_E";
		public const string Key_R = "Key_R";
		public const string Key_T = "Key_T";
		public const string Key_Y = "Key_Y";
		public const string Key_U = "Key_U";
		public const string Key_I = "Key_I";
		public const string Key_O = "Key_O";
		public const string Key_P = "Key_P";
		public const string Key_A = "Key_A";
		public const string Key_S = "Key_S";
		public const string Key_D = "Key_D";
		public const string Key_F = "Key_F";
		public const string Key_G = "Key_G";
		public const string Key_H = "Key_H";
		public const string Key_J = "Key_J";
		public const string Key_K = "Key_K";
		public const string Key_L = "Key_L";
		public const string Key_Z = "Key_Z";
		public const string Key_X = "Key_X";
		public const string Key_C = "Key_C";
		public const string Key_V = "Key_V";
		public const string Key_B = "Key_B";
		public const string Key_N = "Key_N";
		public const string Key_M = "Key_M";
	}
}

namespace ModestTree.UiSchema.VrPcScreenOverlay {
    /// <summary>
    /// PartialCover and FullCover are two separate names, not one name with a mode value.
    /// </summary>
    public static class VrPcScreenOverlay {
		public const string GlobalId = "VrPcScreenOverlay";
		public const string UiKey = "VrPcScreenOverlay@VrPcScreenOverlay";
		public const string TextPanel = "TextPanel";
		/// <summary>
		/// txt_label is lower case after the underscore, while the dock button classes use
		/// txt_Label. The two values differ only in that letter's case.
		/// </summary>
		public const string txt_label = "txt_label";
		public const string PartialCover = "PartialCover";
		public const string FullCover = "FullCover";
	}
}

namespace ModestTree.UiSchema.WelcomePopup {
    /// <summary>
    /// btn_close is lower case, while the Pin and Tab button classes use btn_Close. The literal
    /// values differ, so neither constant can stand in for the other.
    /// </summary>
    public static class WelcomePopup {
		public const string GlobalId = "WelcomePopup";
		public const string UiKey = "WelcomePopup@WelcomePopup";
		public const string btn_Import = "btn_Import";
		public const string btn_New = "btn_New";
		public const string DontShowAgain = "DontShowAgain";
		public const string btn_close = "btn_close";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The value "AddButton" is also a member of XapiStatementsCustomView. For this class, the
    /// UiKey prefix WindowDockDecorations@ is what tells the two uses apart.
    /// </summary>
    public static class AddButton {
		public const string GlobalId = "AddButton";
		public const string UiKey = "WindowDockDecorations@AddButton";
		public const string Background = "Background";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The member values are identical to those in MenuItem below, so a lookup by child name alone
    /// cannot tell the two layouts apart. Only GlobalId and UiKey differ.
    /// </summary>
    public static class FileMenuItem {
		public const string GlobalId = "FileMenuItem";
		public const string UiKey = "WindowDockDecorations@FileMenuItem";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string label = "label";
		public const string SubmenuArrow = "SubmenuArrow";
		public const string Highlight = "Highlight";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// Compared with FileMenuItem, the only added name is Icon. The other four values match
    /// exactly.
    /// </summary>
    public static class FileMenuItemWithIcon {
		public const string GlobalId = "FileMenuItemWithIcon";
		public const string UiKey = "WindowDockDecorations@FileMenuItemWithIcon";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string Icon = "Icon";
		public const string label = "label";
		public const string SubmenuArrow = "SubmenuArrow";
		public const string Highlight = "Highlight";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// Every splitter class in this group, the Flow horizontal and vertical ones and the Span
    /// bottom, left, right and top ones, names a single child, img_Split, with the same value.
    /// </summary>
    public static class FlowHorizontalSplitter_Panel {
		public const string GlobalId = "FlowHorizontalSplitter_Panel";
		public const string UiKey = "WindowDockDecorations@FlowHorizontalSplitter_Panel";
		public const string img_Split = "img_Split";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This class has the same single child name as FlowHorizontalSplitter_Panel. Only the identity
    /// constants tell them apart.
    /// </summary>
    public static class FlowVerticalSplitter_Panel {
		public const string GlobalId = "FlowVerticalSplitter_Panel";
		public const string UiKey = "WindowDockDecorations@FlowVerticalSplitter_Panel";
		public const string img_Split = "img_Split";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// There are eight names: a Dock entry and a Pin entry for each of left, bottom, right and top,
    /// listed in that order.
    /// </summary>
    public static class InsertGlobal {
		public const string GlobalId = "InsertGlobal";
		public const string UiKey = "WindowDockDecorations@InsertGlobal";
		public const string GlobalDockLeft = "GlobalDockLeft";
		public const string GlobalPinLeft = "GlobalPinLeft";
		public const string GlobalDockBottom = "GlobalDockBottom";
		public const string GlobalPinBottom = "GlobalPinBottom";
		public const string GlobalDockRight = "GlobalDockRight";
		public const string GlobalPinRight = "GlobalPinRight";
		public const string GlobalDockTop = "GlobalDockTop";
		public const string GlobalPinTop = "GlobalPinTop";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// There are nine names: a Dock entry and a Split entry for each side, in the same side order
    /// as InsertGlobal, plus LocalFill, which has no side.
    /// </summary>
    public static class InsertLocal {
		public const string GlobalId = "InsertLocal";
		public const string UiKey = "WindowDockDecorations@InsertLocal";
		public const string LocalDockLeft = "LocalDockLeft";
		public const string LocalSplitLeft = "LocalSplitLeft";
		public const string LocalDockBottom = "LocalDockBottom";
		public const string LocalSplitBottom = "LocalSplitBottom";
		public const string LocalDockRight = "LocalDockRight";
		public const string LocalSplitRight = "LocalSplitRight";
		public const string LocalDockTop = "LocalDockTop";
		public const string LocalSplitTop = "LocalSplitTop";
		public const string LocalFill = "LocalFill";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The names cover padding for four sides, a row padding, and a left and right submenu overlap.
    /// They are names only and carry no sizes.
    /// </summary>
    public static class MenuBackground {
		public const string GlobalId = "MenuBackground";
		public const string UiKey = "WindowDockDecorations@MenuBackground";
		public const string Background = "Background";
		public const string LeftPadding = "LeftPadding";
		public const string RightPadding = "RightPadding";
		public const string TopPadding = "TopPadding";
		public const string BottomPadding = "BottomPadding";
		public const string RowPadding = "RowPadding";
		public const string SubmenuLeftOverlap = "SubmenuLeftOverlap";
		public const string SubmenuRightOverlap = "SubmenuRightOverlap";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This class has the same four child values as FileMenuItem, in the same order, under a
    /// different UiKey.
    /// </summary>
    public static class MenuItem {
		public const string GlobalId = "MenuItem";
		public const string UiKey = "WindowDockDecorations@MenuItem";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string label = "label";
		public const string SubmenuArrow = "SubmenuArrow";
		public const string Highlight = "Highlight";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The four Pin button classes list the same nine names in the same order. TabButton has the
    /// same nine but places txt_Label after IconPositionX. Declaration order does not change any
    /// const value.
    /// </summary>
    public static class PinBottomButton {
		public const string GlobalId = "PinBottomButton";
		public const string UiKey = "WindowDockDecorations@PinBottomButton";
		public const string pnl_CloseMask = "pnl_CloseMask";
		public const string btn_Close = "btn_Close";
		public const string img_CloseBackground = "img_CloseBackground";
		public const string txt_Label = "txt_Label";
		public const string pnl_IconMask = "pnl_IconMask";
		public const string img_Icon = "img_Icon";
		public const string IconPositionX = "IconPositionX";
		public const string img_BackgroundActive = "img_BackgroundActive";
		/// <summary>
		/// "InActive" keeps a capital A, so the value matches only that exact spelling.
		/// </summary>
		public const string img_BackgroundInActive = "img_BackgroundInActive";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The four Pin group classes and TabGroup share the same eight names with identical values.
    /// TabGroup lists TabsPanel before AddButtonPH.
    /// </summary>
    public static class PinBottomGroup {
		public const string GlobalId = "PinBottomGroup";
		public const string UiKey = "WindowDockDecorations@PinBottomGroup";
		public const string AddButtonPH = "AddButtonPH";
		public const string ActiveTabColors = "ActiveTabColors";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string DefaultTabColors = "DefaultTabColors";
		public const string TabsPanel = "TabsPanel";
		public const string Background = "Background";
		/// <summary>
		/// TabWithoutTextWidth and TabSpacing are names like the others. Any width or spacing
		/// number is held outside this class.
		/// </summary>
		public const string TabWithoutTextWidth = "TabWithoutTextWidth";
		public const string TabSpacing = "TabSpacing";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The member values are identical to PinBottomButton's. Only GlobalId and UiKey change, to
    /// PinLeftButton.
    /// </summary>
    public static class PinLeftButton {
		public const string GlobalId = "PinLeftButton";
		public const string UiKey = "WindowDockDecorations@PinLeftButton";
		public const string pnl_CloseMask = "pnl_CloseMask";
		public const string btn_Close = "btn_Close";
		public const string img_CloseBackground = "img_CloseBackground";
		public const string txt_Label = "txt_Label";
		public const string pnl_IconMask = "pnl_IconMask";
		public const string img_Icon = "img_Icon";
		public const string IconPositionX = "IconPositionX";
		public const string img_BackgroundActive = "img_BackgroundActive";
		public const string img_BackgroundInActive = "img_BackgroundInActive";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The member values match PinBottomGroup. Its key is WindowDockDecorations@PinLeftGroup.
    /// </summary>
    public static class PinLeftGroup {
		public const string GlobalId = "PinLeftGroup";
		public const string UiKey = "WindowDockDecorations@PinLeftGroup";
		public const string AddButtonPH = "AddButtonPH";
		public const string ActiveTabColors = "ActiveTabColors";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string DefaultTabColors = "DefaultTabColors";
		public const string TabsPanel = "TabsPanel";
		public const string Background = "Background";
		public const string TabWithoutTextWidth = "TabWithoutTextWidth";
		public const string TabSpacing = "TabSpacing";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This is the same nine-name set as the other Pin button classes, under the PinRightButton
    /// key.
    /// </summary>
    public static class PinRightButton {
		public const string GlobalId = "PinRightButton";
		public const string UiKey = "WindowDockDecorations@PinRightButton";
		public const string pnl_CloseMask = "pnl_CloseMask";
		public const string btn_Close = "btn_Close";
		public const string img_CloseBackground = "img_CloseBackground";
		public const string txt_Label = "txt_Label";
		public const string pnl_IconMask = "pnl_IconMask";
		public const string img_Icon = "img_Icon";
		public const string IconPositionX = "IconPositionX";
		public const string img_BackgroundActive = "img_BackgroundActive";
		public const string img_BackgroundInActive = "img_BackgroundInActive";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This is the same eight-name set as the other Pin group classes, under the PinRightGroup key.
    /// </summary>
    public static class PinRightGroup {
		public const string GlobalId = "PinRightGroup";
		public const string UiKey = "WindowDockDecorations@PinRightGroup";
		public const string AddButtonPH = "AddButtonPH";
		public const string ActiveTabColors = "ActiveTabColors";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string DefaultTabColors = "DefaultTabColors";
		public const string TabsPanel = "TabsPanel";
		public const string Background = "Background";
		public const string TabWithoutTextWidth = "TabWithoutTextWidth";
		public const string TabSpacing = "TabSpacing";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This is the same nine-name set as the other Pin button classes, under the PinTopButton key.
    /// </summary>
    public static class PinTopButton {
		public const string GlobalId = "PinTopButton";
		public const string UiKey = "WindowDockDecorations@PinTopButton";
		public const string pnl_CloseMask = "pnl_CloseMask";
		public const string btn_Close = "btn_Close";
		public const string img_CloseBackground = "img_CloseBackground";
		public const string txt_Label = "txt_Label";
		public const string pnl_IconMask = "pnl_IconMask";
		public const string img_Icon = "img_Icon";
		public const string IconPositionX = "IconPositionX";
		public const string img_BackgroundActive = "img_BackgroundActive";
		public const string img_BackgroundInActive = "img_BackgroundInActive";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This is the same eight-name set as the other Pin group classes, under the PinTopGroup key.
    /// </summary>
    public static class PinTopGroup {
		public const string GlobalId = "PinTopGroup";
		public const string UiKey = "WindowDockDecorations@PinTopGroup";
		public const string AddButtonPH = "AddButtonPH";
		public const string ActiveTabColors = "ActiveTabColors";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string DefaultTabColors = "DefaultTabColors";
		public const string TabsPanel = "TabsPanel";
		public const string Background = "Background";
		public const string TabWithoutTextWidth = "TabWithoutTextWidth";
		public const string TabSpacing = "TabSpacing";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This Span splitter class has the img_Split child only. Its key is
    /// WindowDockDecorations@SpanBottomSplitter_Panel.
    /// </summary>
    public static class SpanBottomSplitter_Panel {
		public const string GlobalId = "SpanBottomSplitter_Panel";
		public const string UiKey = "WindowDockDecorations@SpanBottomSplitter_Panel";
		public const string img_Split = "img_Split";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This Span splitter class has the same single child name. Only the side in its GlobalId
    /// differs.
    /// </summary>
    public static class SpanLeftSplitter_Panel {
		public const string GlobalId = "SpanLeftSplitter_Panel";
		public const string UiKey = "WindowDockDecorations@SpanLeftSplitter_Panel";
		public const string img_Split = "img_Split";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This Span splitter class has the same single child name. Its key ends in
    /// SpanRightSplitter_Panel.
    /// </summary>
    public static class SpanRightSplitter_Panel {
		public const string GlobalId = "SpanRightSplitter_Panel";
		public const string UiKey = "WindowDockDecorations@SpanRightSplitter_Panel";
		public const string img_Split = "img_Split";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This Span splitter class has the same single child name. Its key ends in
    /// SpanTopSplitter_Panel.
    /// </summary>
    public static class SpanTopSplitter_Panel {
		public const string GlobalId = "SpanTopSplitter_Panel";
		public const string UiKey = "WindowDockDecorations@SpanTopSplitter_Panel";
		public const string img_Split = "img_Split";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The nine names here match the Pin button classes with one ordering difference: txt_Label
    /// follows IconPositionX here instead of preceding pnl_IconMask.
    /// </summary>
    public static class TabButton {
		public const string GlobalId = "TabButton";
		public const string UiKey = "WindowDockDecorations@TabButton";
		public const string pnl_CloseMask = "pnl_CloseMask";
		public const string btn_Close = "btn_Close";
		public const string img_CloseBackground = "img_CloseBackground";
		public const string pnl_IconMask = "pnl_IconMask";
		public const string img_Icon = "img_Icon";
		public const string IconPositionX = "IconPositionX";
		public const string txt_Label = "txt_Label";
		public const string img_BackgroundActive = "img_BackgroundActive";
		public const string img_BackgroundInActive = "img_BackgroundInActive";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// The eight names here match the Pin group classes. In this class TabsPanel comes before
    /// AddButtonPH.
    /// </summary>
    public static class TabGroup {
		public const string GlobalId = "TabGroup";
		public const string UiKey = "WindowDockDecorations@TabGroup";
		public const string ActiveTabColors = "ActiveTabColors";
		public const string FocusedTabColors = "FocusedTabColors";
		public const string DefaultTabColors = "DefaultTabColors";
		public const string TabsPanel = "TabsPanel";
		public const string AddButtonPH = "AddButtonPH";
		public const string Background = "Background";
		public const string TabWithoutTextWidth = "TabWithoutTextWidth";
		public const string TabSpacing = "TabSpacing";
	}
}

namespace ModestTree.UiSchema.WindowDockDecorations {
    /// <summary>
    /// This class names left, right and bottom padding but no TopPadding, unlike MenuBackground,
    /// which names all four sides.
    /// </summary>
    public static class TabGroupBorder_Panel {
		public const string GlobalId = "TabGroupBorder_Panel";
		public const string UiKey = "WindowDockDecorations@TabGroupBorder_Panel";
		public const string Background = "Background";
		public const string LeftPadding = "LeftPadding";
		public const string RightPadding = "RightPadding";
		public const string BottomPadding = "BottomPadding";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// ActionRow shares txt_label, UnselectedColors, SelectedColors and BgImage with StatementRow.
    /// StatementRow adds StateObject and DeleteButton.
    /// </summary>
    public static class ActionRow {
		public const string GlobalId = "ActionRow";
		public const string UiKey = "XapiStatementsPopup@ActionRow";
		public const string txt_label = "txt_label";
		public const string UnselectedColors = "UnselectedColors";
		public const string SelectedColors = "SelectedColors";
		public const string BgImage = "BgImage";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// The title name is paired with separate selected and unselected text-colour names. Those are
    /// names only, not colour values.
    /// </summary>
    public static class Default_Tab_Toggle {
		public const string GlobalId = "Default_Tab_Toggle";
		public const string UiKey = "XapiStatementsPopup@Default_Tab_Toggle";
		public const string SelectedText = "SelectedText";
		public const string UnselectedText = "UnselectedText";
		public const string Title = "Title";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// The three colour names are also in InputField with identical values. SpecialDropdownButton
    /// keeps Label, InteractButton and Outline but drops the three colour names.
    /// </summary>
    public static class Dropdown {
		public const string GlobalId = "Dropdown";
		public const string UiKey = "XapiStatementsPopup@Dropdown";
		public const string DisabledTextAndBorderColor = "DisabledTextAndBorderColor";
		public const string DefaultTextColor = "DefaultTextColor";
		public const string DefaultBorderColor = "DefaultBorderColor";
		public const string Label = "Label";
		public const string InteractButton = "InteractButton";
		public const string Outline = "Outline";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This class adds selectedImage to the single lower-case "text" name also found in
    /// DropdownListItemTemplate. Its values start in lower case, unlike most names here.
    /// </summary>
    public static class EditDropdownListItemTemplate {
		public const string GlobalId = "EditDropdownListItemTemplate";
		public const string UiKey = "XapiStatementsPopup@EditDropdownListItemTemplate";
		public const string text = "text";
		public const string selectedImage = "selectedImage";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This class holds the identity constants only and names no children.
    /// </summary>
    public static class FilterToggle {
		public const string GlobalId = "FilterToggle";
		public const string UiKey = "XapiStatementsPopup@FilterToggle";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// Its single child name is Panel. Tab content is addressed through this one name.
    /// </summary>
    public static class GenericTabTemplate {
		public const string GlobalId = "GenericTabTemplate";
		public const string UiKey = "XapiStatementsPopup@GenericTabTemplate";
		public const string Panel = "Panel";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This class shares three colour names and Outline with Dropdown, but it has no Label or
    /// InteractButton names.
    /// </summary>
    public static class InputField {
		public const string GlobalId = "InputField";
		public const string UiKey = "XapiStatementsPopup@InputField";
		public const string DisabledTextAndBorderColor = "DisabledTextAndBorderColor";
		public const string DefaultTextColor = "DefaultTextColor";
		public const string DefaultBorderColor = "DefaultBorderColor";
		public const string Outline = "Outline";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This class holds the identity constants only. Its key is
    /// XapiStatementsPopup@InputField_Disabled, distinct from InputField's key.
    /// </summary>
    public static class InputField_Disabled {
		public const string GlobalId = "InputField_Disabled";
		public const string UiKey = "XapiStatementsPopup@InputField_Disabled";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This class holds the identity constants only. Like InputField_Disabled, it names no children
    /// of its own.
    /// </summary>
    public static class InputField_LeftAlign {
		public const string GlobalId = "InputField_LeftAlign";
		public const string UiKey = "XapiStatementsPopup@InputField_LeftAlign";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This class holds the identity constants only and names no children.
    /// </summary>
    public static class ScrollBarVertical {
		public const string GlobalId = "ScrollBarVertical";
		public const string UiKey = "XapiStatementsPopup@ScrollBarVertical";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// These three names repeat Dropdown's Label, InteractButton and Outline with the same values.
    /// </summary>
    public static class SpecialDropdownButton {
		public const string GlobalId = "SpecialDropdownButton";
		public const string UiKey = "XapiStatementsPopup@SpecialDropdownButton";
		public const string Label = "Label";
		public const string InteractButton = "InteractButton";
		public const string Outline = "Outline";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// It shares UnselectedColors and SelectedColors with ActionRow and StatementRow, but its text
    /// element is TemplateLabel rather than txt_label.
    /// </summary>
    public static class SpecialDropdownRow {
		public const string GlobalId = "SpecialDropdownRow";
		public const string UiKey = "XapiStatementsPopup@SpecialDropdownRow";
		public const string UnselectedColors = "UnselectedColors";
		public const string SelectedColors = "SelectedColors";
		public const string TemplateLabel = "TemplateLabel";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This row extends ActionRow's four names with StateObject and DeleteButton, for six child
    /// names in all.
    /// </summary>
    public static class StatementRow {
		public const string GlobalId = "StatementRow";
		public const string UiKey = "XapiStatementsPopup@StatementRow";
		public const string txt_label = "txt_label";
		public const string StateObject = "StateObject";
		public const string DeleteButton = "DeleteButton";
		public const string UnselectedColors = "UnselectedColors";
		public const string SelectedColors = "SelectedColors";
		public const string BgImage = "BgImage";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// A row names only Toggle and TextLabel. Its key differs from the view's list name
    /// XapiAutomaticStatementsList below.
    /// </summary>
    public static class XapiAutomaticStatementsListRow {
		public const string GlobalId = "XapiAutomaticStatementsListRow";
		public const string UiKey = "XapiStatementsPopup@XapiAutomaticStatementsListRow";
		public const string Toggle = "Toggle";
		public const string TextLabel = "TextLabel";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// The btn_Save/txt_Save and btn_Cancel/txt_Cancel pairs also appear in
    /// XapiStatementsCustomView with identical values, so each button and its text are named apart
    /// in both views.
    /// </summary>
    public static class XapiStatementsAutomaticView {
		public const string GlobalId = "XapiStatementsAutomaticView";
		public const string UiKey = "XapiStatementsPopup@XapiStatementsAutomaticView";
		public const string LeftPanel = "LeftPanel";
		public const string ActionsList = "ActionsList";
		public const string ContentPanel = "ContentPanel";
		public const string StatementHeader = "StatementHeader";
		public const string VerbDropdown = "VerbDropdown";
		public const string ActivityNameText = "ActivityNameText";
		public const string DescriptionInputField = "DescriptionInputField";
		public const string SearchInputField = "SearchInputField";
		public const string SelectAllToggle = "SelectAllToggle";
		/// <summary>
		/// This names the list element inside this view. The row layout has its own class,
		/// XapiAutomaticStatementsListRow, with a separate UiKey.
		/// </summary>
		public const string XapiAutomaticStatementsList = "XapiAutomaticStatementsList";
		public const string btn_Save = "btn_Save";
		public const string txt_Save = "txt_Save";
		public const string btn_Cancel = "btn_Cancel";
		public const string txt_Cancel = "txt_Cancel";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// This is the largest class in the XapiStatementsPopup group, with thirty-one child names
    /// beside GlobalId and UiKey.
    /// </summary>
    public static class XapiStatementsCustomView {
		public const string GlobalId = "XapiStatementsCustomView";
		public const string UiKey = "XapiStatementsPopup@XapiStatementsCustomView";
		public const string LeftPanel = "LeftPanel";
		public const string AddButton = "AddButton";
		public const string ActiveColor = "ActiveColor";
		public const string DisabledColor = "DisabledColor";
		public const string StatementsList = "StatementsList";
		public const string NoStatementsText = "NoStatementsText";
		public const string ContentPanel = "ContentPanel";
		public const string StatementName = "StatementName";
		/// <summary>
		/// VerbDropDown uses a capital D, while XapiStatementsAutomaticView spells it VerbDropdown.
		/// The values differ in case, so one cannot be used for the other.
		/// </summary>
		public const string VerbDropDown = "VerbDropDown";
		public const string ActivityNameInputField = "ActivityNameInputField";
		public const string DescriptionInputField = "DescriptionInputField";
		public const string ResultsToggle = "ResultsToggle";
		/// <summary>
		/// There are four score input names, for scaled, raw, min and max. Each is its own constant
		/// with no link to the others.
		/// </summary>
		public const string ScaledScoreInputField = "ScaledScoreInputField";
		public const string RawScoreInputField = "RawScoreInputField";
		public const string MinScoreInputField = "MinScoreInputField";
		public const string MaxScoreInputField = "MaxScoreInputField";
		public const string SuccessDropDown = "SuccessDropDown";
		public const string CompletionDropDown = "CompletionDropDown";
		public const string ActionDropDown = "ActionDropDown";
		public const string StateDropDown = "StateDropDown";
		public const string StateObjectDropDown = "StateObjectDropDown";
		public const string SpecialDropdownPanel = "SpecialDropdownPanel";
		/// <summary>
		/// Each filter toggle has a separate text name, ObjectFilterToggleText and
		/// HitpointFilterToggleText. A toggle's caption is addressed apart from the toggle itself.
		/// </summary>
		public const string ObjectFilterToggle = "ObjectFilterToggle";
		public const string ObjectFilterToggleText = "ObjectFilterToggleText";
		public const string HitpointFilterToggle = "HitpointFilterToggle";
		public const string HitpointFilterToggleText = "HitpointFilterToggleText";
		public const string StateObjectOptionsList = "StateObjectOptionsList";
		public const string btn_Save = "btn_Save";
		public const string txt_Save = "txt_Save";
		public const string btn_Cancel = "btn_Cancel";
		public const string txt_Cancel = "txt_Cancel";
	}
}

namespace ModestTree.UiSchema.XapiStatementsPopup {
    /// <summary>
    /// Its UiKey repeats the group name on both sides of the '@', the same shape as the first class
    /// in this file.
    /// </summary>
    public static class XapiStatementsPopup {
		public const string GlobalId = "XapiStatementsPopup";
		public const string UiKey = "XapiStatementsPopup@XapiStatementsPopup";
		public const string XapiStatementsEditorTab = "XapiStatementsEditorTab";
		public const string TabContentPanel = "TabContentPanel";
		/// <summary>
		/// ActiveTextColor and InactiveTextColor are names like the rest. The colours they stand
		/// for are not stored here.
		/// </summary>
		public const string ActiveTextColor = "ActiveTextColor";
		public const string InactiveTextColor = "InactiveTextColor";
	}
}
