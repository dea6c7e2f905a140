/*
 * Defines static classes that hold nothing but string constants, grouped by namespace, with no
 * methods, no state and no required call order. In every class, GlobalId repeats the class name,
 * and UiKey joins the last namespace segment, an '@' and the class name. Every other constant
 * holds exactly its own identifier as its value. Many of those values recur across classes, so a
 * bare value does not show which class it came from. Because every member is const, C# copies each
 * value into the code that reads it at compile time.
 */
namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Besides the two identity constants, this class holds sixteen entries. Twelve of them match
	/// SinglePlayerFooterButtons value for value. The four extra entries are CancelButton,
	/// CancelButtonText, CancelWithVrParentPanel and CancelWithoutVrParentPanel. The seven Vr* and
	/// RefreshSprite values also appear in MultiplayerPromptPopup.
	/// </summary>
	public static class FooterButtons
	{
		/// <summary>
		/// The value is a literal spelled out by hand, so renaming the class leaves it unchanged
		/// unless this string is edited too. The same pattern holds in every class below.
		/// </summary>
		public const string GlobalId = "FooterButtons";
		/// <summary>
		/// Worked example: "EntryPointPopups" + "@" + "FooterButtons" gives this value. Splitting
		/// it at the '@' gives back the namespace segment and the GlobalId. No two classes here
		/// share a UiKey, though some share member values.
		/// </summary>
		public const string UiKey = "EntryPointPopups@FooterButtons";
		public const string RefreshSprite = "RefreshSprite";
		public const string VrToggleButton = "VrToggleButton";
		public const string VrButtonCenteredText = "VrButtonCenteredText";
		public const string VrButtonText = "VrButtonText";
		public const string VrDetectedPanel = "VrDetectedPanel";
		public const string VrToggleCheck = "VrToggleCheck";
		public const string VrMissingPanel = "VrMissingPanel";
		public const string VrRefreshIcon = "VrRefreshIcon";
		public const string LaunchButton = "LaunchButton";
		public const string LaunchButtonText = "LaunchButtonText";
		public const string CancelButton = "CancelButton";
		public const string CancelButtonText = "CancelButtonText";
		/// <summary>
		/// The four parent-panel names cover two actions (Launch, Cancel) times two VR states
		/// (With, Without), giving four distinct strings.
		/// </summary>
		public const string LaunchWithVrParentPanel = "LaunchWithVrParentPanel";
		public const string CancelWithVrParentPanel = "CancelWithVrParentPanel";
		public const string LaunchWithoutVrParentPanel = "LaunchWithoutVrParentPanel";
		public const string CancelWithoutVrParentPanel = "CancelWithoutVrParentPanel";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Its six member names and values match FrontendPopupWindowCloseButton one for one. Only
	/// GlobalId and UiKey tell the two classes apart.
	/// </summary>
	public static class FrontendPopupWindow
	{
		public const string GlobalId = "FrontendPopupWindow";
		public const string UiKey = "EntryPointPopups@FrontendPopupWindow";
		public const string Window = "Window";
		public const string Title = "Title";
		public const string TitleBackground = "TitleBackground";
		public const string Body = "Body";
		public const string Background = "Background";
		public const string Clickblocker = "Clickblocker";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// This class has the same six Window, Title, TitleBackground, Body, Background and
	/// Clickblocker values as FrontendPopupWindow. Any change to one list is not mirrored in the
	/// other.
	/// </summary>
	public static class FrontendPopupWindowCloseButton
	{
		public const string GlobalId = "FrontendPopupWindowCloseButton";
		public const string UiKey = "EntryPointPopups@FrontendPopupWindowCloseButton";
		public const string Window = "Window";
		public const string Title = "Title";
		public const string TitleBackground = "TitleBackground";
		public const string Body = "Body";
		public const string Background = "Background";
		public const string Clickblocker = "Clickblocker";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// GlobalId "HeaderText" is the same string as the HeaderText constant in HostMultiplayerPopup
	/// and in MultiplayerPromptPopup. Only UiKey "EntryPointPopups@HeaderText" is unique to this
	/// class. Inside those two classes, the bare name HeaderText binds to their own constant, not
	/// to this class, so code there must qualify the name to reach this class.
	/// </summary>
	public static class HeaderText
	{
		public const string GlobalId = "HeaderText";
		public const string UiKey = "EntryPointPopups@HeaderText";
		/// <summary>
		/// TopText and BottomText also appear, with the same values, in LaunchMultiplayerPopup.
		/// </summary>
		public const string TopText = "TopText";
		public const string BottomText = "BottomText";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// LaunchButton and LaunchButtonText repeat the values in FooterButtons and
	/// SinglePlayerFooterButtons. The remaining six values are not found in any other class in this
	/// namespace.
	/// </summary>
	public static class HostMultiplayerPopup
	{
		public const string GlobalId = "HostMultiplayerPopup";
		public const string UiKey = "EntryPointPopups@HostMultiplayerPopup";
		/// <summary>
		/// This constant shares its name and value with the HeaderText class's GlobalId. Within
		/// this class, the name HeaderText means this string.
		/// </summary>
		public const string HeaderText = "HeaderText";
		public const string NoUsersFoundText = "NoUsersFoundText";
		public const string LaunchButton = "LaunchButton";
		public const string LaunchButtonText = "LaunchButtonText";
		public const string ListPlaceholder = "ListPlaceholder";
		public const string InviteUsersText = "InviteUsersText";
		public const string InviteUsersInputField = "InviteUsersInputField";
		public const string SelectAllToggle = "SelectAllToggle";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// The Decline* entries and JoinPopupContent share prefixes only. SelectLanguagePanel,
	/// LanguageDropDown and FooterPlaceholder match LaunchSingleplayerPopup, and TopText and
	/// BottomText match HeaderText.
	/// </summary>
	public static class LaunchMultiplayerPopup
	{
		public const string GlobalId = "LaunchMultiplayerPopup";
		public const string UiKey = "EntryPointPopups@LaunchMultiplayerPopup";
		public const string DeclinePopupContent = "DeclinePopupContent";
		public const string DeclinePopupBody = "DeclinePopupBody";
		public const string DeclinePopupCloseButton = "DeclinePopupCloseButton";
		public const string DeclinePopupCloseButtonText = "DeclinePopupCloseButtonText";
		public const string DeclinePopupCancelButton = "DeclinePopupCancelButton";
		public const string JoinPopupContent = "JoinPopupContent";
		public const string HeaderPanel = "HeaderPanel";
		public const string TopText = "TopText";
		public const string BottomText = "BottomText";
		public const string SelectLanguagePanel = "SelectLanguagePanel";
		public const string LanguageDropDown = "LanguageDropDown";
		public const string FooterPlaceholder = "FooterPlaceholder";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// All four entries have counterparts elsewhere. SelectLanguagePanel and LanguageDropDown also
	/// appear in LaunchMultiplayerPopup and MultiplayerPromptPopup, and FooterPlaceholder appears
	/// in LaunchMultiplayerPopup.
	/// </summary>
	public static class LaunchSingleplayerPopup
	{
		public const string GlobalId = "LaunchSingleplayerPopup";
		public const string UiKey = "EntryPointPopups@LaunchSingleplayerPopup";
		public const string HeaderPlaceholder = "HeaderPlaceholder";
		public const string SelectLanguagePanel = "SelectLanguagePanel";
		public const string LanguageDropDown = "LanguageDropDown";
		public const string FooterPlaceholder = "FooterPlaceholder";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Holds only GlobalId and UiKey. PopupBackground and SingleplayerIcon in this namespace have
	/// the same shape.
	/// </summary>
	public static class MultiplayerIcon
	{
		public const string GlobalId = "MultiplayerIcon";
		public const string UiKey = "EntryPointPopups@MultiplayerIcon";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// This class holds seventeen entries, more than any other class in this namespace.
	/// LaunchButtonFullSize is a separate value from LaunchButton, so matching on one never matches
	/// the other. The Vr* and RefreshSprite entries repeat FooterButtons' values.
	/// </summary>
	public static class MultiplayerPromptPopup
	{
		public const string GlobalId = "MultiplayerPromptPopup";
		public const string UiKey = "EntryPointPopups@MultiplayerPromptPopup";
		public const string HeaderText = "HeaderText";
		public const string SinglePlayerButton = "SinglePlayerButton";
		public const string SelectedSinglePlayerBorder = "SelectedSinglePlayerBorder";
		public const string MultiPlayerButton = "MultiPlayerButton";
		public const string SelectedMultiPlayerBorder = "SelectedMultiPlayerBorder";
		public const string SelectLanguagePanel = "SelectLanguagePanel";
		public const string LanguageDropDown = "LanguageDropDown";
		public const string LaunchButtonFullSize = "LaunchButtonFullSize";
		public const string LaunchButton = "LaunchButton";
		public const string VrToggleButton = "VrToggleButton";
		public const string VrButtonCenteredText = "VrButtonCenteredText";
		public const string VrButtonText = "VrButtonText";
		public const string RefreshSprite = "RefreshSprite";
		public const string VrDetectedPanel = "VrDetectedPanel";
		public const string VrToggleCheck = "VrToggleCheck";
		public const string VrMissingPanel = "VrMissingPanel";
		public const string VrRefreshIcon = "VrRefreshIcon";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Content is shared with ThreeButtonDialog and TwoButtonDialog. Each label value here is
	/// spelled exactly as its identifier, and nothing in this file ties it to another class's
	/// label.
	/// </summary>
	public static class OneButtonDialog
	{
		public const string GlobalId = "OneButtonDialog";
		public const string UiKey = "EntryPointPopups@OneButtonDialog";
		public const string OkayButton = "OkayButton";
		public const string OkeyLabel = "OkeyLabel";
		public const string Content = "Content";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Holds only the two identity constants.
	/// </summary>
	public static class PopupBackground
	{
		public const string GlobalId = "PopupBackground";
		public const string UiKey = "EntryPointPopups@PopupBackground";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Entries fall into Prompt*, Download* and Cancel* groups by prefix. CancelButton and
	/// CancelButtonText repeat FooterButtons' values. InputField_Input keeps its underscore in the
	/// value, because values here copy identifiers exactly.
	/// </summary>
	public static class ProjectDownloaderPopup
	{
		public const string GlobalId = "ProjectDownloaderPopup";
		public const string UiKey = "EntryPointPopups@ProjectDownloaderPopup";
		public const string PromptDownloadPanel = "PromptDownloadPanel";
		public const string PromptStatusText = "PromptStatusText";
		public const string PromptProjectText = "PromptProjectText";
		public const string MessagePanel = "MessagePanel";
		public const string FieldsPanel = "FieldsPanel";
		public const string InputField_Input = "InputField_Input";
		public const string DownloadProgressPanel = "DownloadProgressPanel";
		public const string FileName = "FileName";
		public const string FileProgress = "FileProgress";
		public const string DownloadSpeed = "DownloadSpeed";
		public const string DownloadButtonPanel = "DownloadButtonPanel";
		public const string DownloadButton = "DownloadButton";
		public const string DownloadButtonText = "DownloadButtonText";
		public const string CancelButtonPanel = "CancelButtonPanel";
		public const string CancelButton = "CancelButton";
		public const string CancelButtonText = "CancelButtonText";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// StatusText and ProjectText recur in ProjectTwoButtonPopup, ProjectThreeButtonPopup and
	/// VersionPopup. The single button here is "MiddleButton", while ProjectThreeButtonPopup uses
	/// "CenterButton". A search for one string therefore never finds the other.
	/// </summary>
	public static class ProjectOneButtonPopup
	{
		public const string GlobalId = "ProjectOneButtonPopup";
		public const string UiKey = "EntryPointPopups@ProjectOneButtonPopup";
		public const string StatusText = "StatusText";
		public const string ProjectText = "ProjectText";
		public const string MiddleButton = "MiddleButton";
		public const string MiddleButtonText = "MiddleButtonText";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Declares its buttons in Right, Center, Left order. Declaration order has no effect on const
	/// values, so any ordering callers need comes from elsewhere.
	/// </summary>
	public static class ProjectThreeButtonPopup
	{
		public const string GlobalId = "ProjectThreeButtonPopup";
		public const string UiKey = "EntryPointPopups@ProjectThreeButtonPopup";
		public const string StatusText = "StatusText";
		public const string ProjectText = "ProjectText";
		public const string RightButton = "RightButton";
		public const string RightButtonText = "RightButtonText";
		public const string CenterButton = "CenterButton";
		public const string CenterButtonText = "CenterButtonText";
		public const string LeftButton = "LeftButton";
		public const string LeftButtonText = "LeftButtonText";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Shares LeftButton, LeftButtonText, RightButton and RightButtonText with
	/// ProjectThreeButtonPopup, value for value.
	/// </summary>
	public static class ProjectTwoButtonPopup
	{
		public const string GlobalId = "ProjectTwoButtonPopup";
		public const string UiKey = "EntryPointPopups@ProjectTwoButtonPopup";
		public const string StatusText = "StatusText";
		public const string ProjectText = "ProjectText";
		public const string LeftButton = "LeftButton";
		public const string LeftButtonText = "LeftButtonText";
		public const string RightButton = "RightButton";
		public const string RightButtonText = "RightButtonText";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Holds one extra entry, List, beside the identity constants.
	/// </summary>
	public static class ScrollableList
	{
		public const string GlobalId = "ScrollableList";
		public const string UiKey = "EntryPointPopups@ScrollableList";
		public const string List = "List";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Identical to FooterButtons minus the four Cancel* entries: twelve of its sixteen values, all
	/// kept with the same spelling.
	/// </summary>
	public static class SinglePlayerFooterButtons
	{
		public const string GlobalId = "SinglePlayerFooterButtons";
		public const string UiKey = "EntryPointPopups@SinglePlayerFooterButtons";
		public const string RefreshSprite = "RefreshSprite";
		public const string VrToggleButton = "VrToggleButton";
		public const string VrButtonCenteredText = "VrButtonCenteredText";
		public const string VrButtonText = "VrButtonText";
		public const string VrDetectedPanel = "VrDetectedPanel";
		public const string VrToggleCheck = "VrToggleCheck";
		public const string VrMissingPanel = "VrMissingPanel";
		public const string VrRefreshIcon = "VrRefreshIcon";
		public const string LaunchButton = "LaunchButton";
		public const string LaunchButtonText = "LaunchButtonText";
		public const string LaunchWithVrParentPanel = "LaunchWithVrParentPanel";
		public const string LaunchWithoutVrParentPanel = "LaunchWithoutVrParentPanel";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// The GlobalId is written "Singleplayer", while SinglePlayerFooterButtons uses "SinglePlayer".
	/// C# string == is ordinal and case-sensitive, so these spellings never compare equal.
	/// </summary>
	public static class SingleplayerIcon
	{
		public const string GlobalId = "SingleplayerIcon";
		public const string UiKey = "EntryPointPopups@SingleplayerIcon";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Yes, No and Cancel each pair a Button with a Label. CancelButton and CancelLabel match
	/// TwoButtonDialog's values.
	/// </summary>
	public static class ThreeButtonDialog
	{
		public const string GlobalId = "ThreeButtonDialog";
		public const string UiKey = "EntryPointPopups@ThreeButtonDialog";
		public const string YesButton = "YesButton";
		public const string YesLabel = "YesLabel";
		public const string NoButton = "NoButton";
		public const string NoLabel = "NoLabel";
		public const string CancelButton = "CancelButton";
		public const string CancelLabel = "CancelLabel";
		public const string Content = "Content";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// Pairs Delete and Cancel buttons with labels. Content repeats OneButtonDialog and
	/// ThreeButtonDialog.
	/// </summary>
	public static class TwoButtonDialog
	{
		public const string GlobalId = "TwoButtonDialog";
		public const string UiKey = "EntryPointPopups@TwoButtonDialog";
		public const string DeleteButton = "DeleteButton";
		public const string DeleteLabel = "DeleteLabel";
		public const string CancelButton = "CancelButton";
		public const string CancelLabel = "CancelLabel";
		public const string Content = "Content";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// txt_label keeps its lowercase prefix. The same value appears in ListRow, DoubleTextListRow,
	/// ProjectListRow, UserListRow and HierarchyTreeRow.
	/// </summary>
	public static class UserRow
	{
		public const string GlobalId = "UserRow";
		public const string UiKey = "EntryPointPopups@UserRow";
		public const string txt_label = "txt_label";
		public const string UserToggleBox = "UserToggleBox";
	}
}

namespace ModestTree.UiSchema.EntryPointPopups
{
	/// <summary>
	/// StatusText matches the project popups' value. The update button follows the same Button plus
	/// ButtonText pairing used elsewhere in this namespace.
	/// </summary>
	public static class VersionPopup
	{
		public const string GlobalId = "VersionPopup";
		public const string UiKey = "EntryPointPopups@VersionPopup";
		public const string StatusText = "StatusText";
		public const string CurrentVersion = "CurrentVersion";
		public const string AvailableVersion = "AvailableVersion";
		public const string Message = "Message";
		public const string UpdateButton = "UpdateButton";
		public const string UpdateButtonText = "UpdateButtonText";
	}
}

namespace ModestTree.UiSchema.ErrorPopup
{
	/// <summary>
	/// The namespace changes here, so UiKey takes the prefix "ErrorPopup", giving
	/// "ErrorPopup@Details". CloseButton also appears in Popup, but this class uses CloseLabel
	/// while Popup uses CloseText.
	/// </summary>
	public static class Details
	{
		public const string GlobalId = "Details";
		public const string UiKey = "ErrorPopup@Details";
		public const string CloseButton = "CloseButton";
		public const string CloseLabel = "CloseLabel";
		public const string Description = "Description";
	}
}

namespace ModestTree.UiSchema.ErrorPopup
{
	/// <summary>
	/// Worked example: UiKey "ErrorPopup@Popup" splits into segment "ErrorPopup" and GlobalId
	/// "Popup". Each of the three buttons has its own label entry, and SendStatusLabel stands apart
	/// from SendLabel.
	/// </summary>
	public static class Popup
	{
		public const string GlobalId = "Popup";
		public const string UiKey = "ErrorPopup@Popup";
		public const string CloseButton = "CloseButton";
		public const string CloseText = "CloseText";
		public const string DetailsButton = "DetailsButton";
		public const string DetailsLabel = "DetailsLabel";
		public const string SendButton = "SendButton";
		public const string SendLabel = "SendLabel";
		public const string SendStatusLabel = "SendStatusLabel";
	}
}

namespace ModestTree.UiSchema.ExplorerFileMenu
{
	/// <summary>
	/// The class has the same name as its namespace, so UiKey reads
	/// "ExplorerFileMenu@ExplorerFileMenu". Where that namespace is in scope, C# can bind the bare
	/// name to the namespace rather than the type, so referring code may need the full qualified
	/// name. The same holds for the other classes named after their namespace below.
	/// </summary>
	public static class ExplorerFileMenu
	{
		public const string GlobalId = "ExplorerFileMenu";
		public const string UiKey = "ExplorerFileMenu@ExplorerFileMenu";
		public const string File_New_Sprite = "File_New_Sprite";
		public const string File_Open_Sprite = "File_Open_Sprite";
		public const string File_Save_Sprite = "File_Save_Sprite";
		public const string File_Save_As_Sprite = "File_Save_As_Sprite";
		public const string File_Import_Assets_Sprite = "File_Import_Assets_Sprite";
		public const string File_Settings_Sprite = "File_Settings_Sprite";
		public const string File_About_Sprite = "File_About_Sprite";
		public const string File_Exit_Sprite = "File_Exit_Sprite";
	}
}

namespace ModestTree.UiSchema.ExplorerSettingsPopup
{
	/// <summary>
	/// Values keep mixed prefixes (clr_, btn_, tab_) and unprefixed names exactly as declared. The
	/// camera speed and sensitivity entries split by axis: three move-speed axes and two
	/// sensitivity axes.
	/// </summary>
	public static class ExplorerSettingsPopup
	{
		public const string GlobalId = "ExplorerSettingsPopup";
		public const string UiKey = "ExplorerSettingsPopup@ExplorerSettingsPopup";
		public const string clr_textHighlightColor = "clr_textHighlightColor";
		public const string clr_textNormalColor = "clr_textNormalColor";
		public const string btn_close = "btn_close";
		public const string tab_selection = "tab_selection";
		public const string General = "General";
		public const string AutoRefreshFilesToggle = "AutoRefreshFilesToggle";
		public const string btn_ResetLayout = "btn_ResetLayout";
		public const string btn_ShowWelcomePopup = "btn_ShowWelcomePopup";
		public const string AutoSetCameraToggle = "AutoSetCameraToggle";
		public const string GoToCameraToggle = "GoToCameraToggle";
		public const string ViewportCamera = "ViewportCamera";
		public const string CameraTypeToggle = "CameraTypeToggle";
		public const string UseLessonCameraSettingsToggle = "UseLessonCameraSettingsToggle";
		public const string AdvCamMoveSpeedX = "AdvCamMoveSpeedX";
		public const string AdvCamMoveSpeedY = "AdvCamMoveSpeedY";
		public const string AdvCamMoveSpeedZ = "AdvCamMoveSpeedZ";
		public const string AdvCamSensitivityX = "AdvCamSensitivityX";
		public const string AdvCamSensitivityY = "AdvCamSensitivityY";
		public const string BasicCamPanSpeed = "BasicCamPanSpeed";
		public const string BasicCamRotateSpeed = "BasicCamRotateSpeed";
		public const string BasicCamZoomSpeed = "BasicCamZoomSpeed";
	}
}

namespace ModestTree.UiSchema.ExplorerSettingsPopup
{
	/// <summary>
	/// SelectedText and UnselectedText are separate values, and Title repeats the values in
	/// FrontendPopupWindow and its CloseButton variant.
	/// </summary>
	public static class Settings_Toggle_Tab
	{
		public const string GlobalId = "Settings_Toggle_Tab";
		public const string UiKey = "ExplorerSettingsPopup@Settings_Toggle_Tab";
		public const string SelectedText = "SelectedText";
		public const string UnselectedText = "UnselectedText";
		public const string Title = "Title";
	}
}

namespace ModestTree.UiSchema.ExplorerTabIcons
{
	/// <summary>
	/// Three spr_-prefixed entries, each holding its full identifier as the value.
	/// </summary>
	public static class TabIcons
	{
		public const string GlobalId = "TabIcons";
		public const string UiKey = "ExplorerTabIcons@TabIcons";
		public const string spr_ViewportTabIcon = "spr_ViewportTabIcon";
		public const string spr_LessonTabIcon = "spr_LessonTabIcon";
		public const string spr_SceneTabIcon = "spr_SceneTabIcon";
	}
}

namespace ModestTree.UiSchema.ExplorerWatermark
{
	/// <summary>
	/// Holds only GlobalId and UiKey, both built from the shared namespace and class name.
	/// </summary>
	public static class ExplorerWatermark
	{
		public const string GlobalId = "ExplorerWatermark";
		public const string UiKey = "ExplorerWatermark@ExplorerWatermark";
	}
}

namespace ModestTree.UiSchema.ExportPopup
{
	/// <summary>
	/// Values keep their btn_, tgl_ and drp_ prefixes. OkayLabel and CancelLabel have no prefix.
	/// CancelLabel matches the dialogs' value.
	/// </summary>
	public static class ExportPopup
	{
		public const string GlobalId = "ExportPopup";
		public const string UiKey = "ExportPopup@ExportPopup";
		public const string btn_ok = "btn_ok";
		public const string OkayLabel = "OkayLabel";
		public const string btn_cancel = "btn_cancel";
		public const string CancelLabel = "CancelLabel";
		public const string tgl_IncludeAll = "tgl_IncludeAll";
		public const string drp_Tracking = "drp_Tracking";
		public const string drp_Platform = "drp_Platform";
	}
}

namespace ModestTree.UiSchema.Feedback
{
	/// <summary>
	/// Holds only the two identity constants.
	/// </summary>
	public static class ButtonTemplate
	{
		public const string GlobalId = "ButtonTemplate";
		public const string UiKey = "Feedback@ButtonTemplate";
	}
}

namespace ModestTree.UiSchema.Feedback
{
	/// <summary>
	/// The five img_ entries sit beside pnl_ProductLogo. The three buttons each pair btn_ and txt_
	/// entries. Parent names split into three ThreeButton and two TwoButton positions.
	/// </summary>
	public static class Feedback
	{
		public const string GlobalId = "Feedback";
		public const string UiKey = "Feedback@Feedback";
		public const string pnl_ProductLogo = "pnl_ProductLogo";
		public const string img_TechCompanion = "img_TechCompanion";
		public const string img_Xplorer = "img_Xplorer";
		public const string img_Barc = "img_Barc";
		public const string img_Designer = "img_Designer";
		public const string img_Editor = "img_Editor";
		public const string txt_Message = "txt_Message";
		public const string btn_ButtonOne = "btn_ButtonOne";
		public const string txt_ButtonOne = "txt_ButtonOne";
		public const string btn_ButtonTwo = "btn_ButtonTwo";
		public const string txt_ButtonTwo = "txt_ButtonTwo";
		public const string btn_ButtonQuit = "btn_ButtonQuit";
		public const string txt_ButtonQuit = "txt_ButtonQuit";
		public const string ThreeButtonTopParent = "ThreeButtonTopParent";
		public const string ThreeButtonMiddleParent = "ThreeButtonMiddleParent";
		public const string ThreeButtonBottomParent = "ThreeButtonBottomParent";
		public const string TwoButtonTopParent = "TwoButtonTopParent";
		public const string TwoButtonBottomParent = "TwoButtonBottomParent";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// Same four entries as ListRow and UserListRow, plus SubLabel.
	/// </summary>
	public static class DoubleTextListRow
	{
		public const string GlobalId = "DoubleTextListRow";
		public const string UiKey = "Frontend@DoubleTextListRow";
		public const string SelectedColor = "SelectedColor";
		public const string UnselectedColor = "UnselectedColor";
		public const string txt_label = "txt_label";
		public const string SubLabel = "SubLabel";
		public const string Selected = "Selected";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// The class shares its namespace's name. Its one entry, Background, repeats the value in
	/// FrontendPopupWindow and FrontendPopupWindowCloseButton.
	/// </summary>
	public static class Frontend
	{
		public const string GlobalId = "Frontend";
		public const string UiKey = "Frontend@Frontend";
		public const string Background = "Background";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// All five non-identity values also appear in TopLayer: ProjectsButton, InvitesButton,
	/// InvitesNumberPanel, InvitesNumber and SettingsButton.
	/// </summary>
	public static class HomeScreen
	{
		public const string GlobalId = "HomeScreen";
		public const string UiKey = "Frontend@HomeScreen";
		public const string ProjectsButton = "ProjectsButton";
		public const string InvitesButton = "InvitesButton";
		public const string InvitesNumberPanel = "InvitesNumberPanel";
		public const string InvitesNumber = "InvitesNumber";
		public const string SettingsButton = "SettingsButton";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// AcceptInviteButton and DeclineInviteButton differ from TopLayer's AcceptButton and
	/// DeclineButton, so matching one never matches the other.
	/// </summary>
	public static class InvitesScreen
	{
		public const string GlobalId = "InvitesScreen";
		public const string UiKey = "Frontend@InvitesScreen";
		public const string InviteButtonsPanel = "InviteButtonsPanel";
		public const string AcceptInviteButton = "AcceptInviteButton";
		public const string DeclineInviteButton = "DeclineInviteButton";
		public const string JoinableRoomsPanel = "JoinableRoomsPanel";
		public const string JoinableRoomsList = "JoinableRoomsList";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// The base row set is SelectedColor, UnselectedColor, txt_label and Selected. UserListRow
	/// repeats it exactly, and DoubleTextListRow and ProjectListRow each add one entry.
	/// </summary>
	public static class ListRow
	{
		public const string GlobalId = "ListRow";
		public const string UiKey = "Frontend@ListRow";
		public const string SelectedColor = "SelectedColor";
		public const string UnselectedColor = "UnselectedColor";
		public const string txt_label = "txt_label";
		public const string Selected = "Selected";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// RememberMeButton and RememberMeCheck are separate values. Username and Password are plain
	/// entries with no prefix.
	/// </summary>
	public static class LoginScreen
	{
		public const string GlobalId = "LoginScreen";
		public const string UiKey = "Frontend@LoginScreen";
		public const string LoginButton = "LoginButton";
		public const string RememberMeButton = "RememberMeButton";
		public const string RememberMeCheck = "RememberMeCheck";
		public const string ForgotPasswordButton = "ForgotPasswordButton";
		public const string RegisterButton = "RegisterButton";
		public const string OfflineButton = "OfflineButton";
		public const string LoginStatus = "LoginStatus";
		public const string Username = "Username";
		public const string Password = "Password";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// ListRow's four values plus CloudIcon.
	/// </summary>
	public static class ProjectListRow
	{
		public const string GlobalId = "ProjectListRow";
		public const string UiKey = "Frontend@ProjectListRow";
		public const string SelectedColor = "SelectedColor";
		public const string UnselectedColor = "UnselectedColor";
		public const string CloudIcon = "CloudIcon";
		public const string txt_label = "txt_label";
		public const string Selected = "Selected";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// Singleplayer and Multiplayer each get four entries (Button, Text, Disabled, Highlight),
	/// eight in all. The VR pair matches FooterButtons' VrToggleButton and VrToggleCheck.
	/// </summary>
	public static class ProjectsScreen
	{
		public const string GlobalId = "ProjectsScreen";
		public const string UiKey = "Frontend@ProjectsScreen";
		public const string ProjectsPanel = "ProjectsPanel";
		public const string RemoveSelectedProjectsButton = "RemoveSelectedProjectsButton";
		public const string AddProjectButton = "AddProjectButton";
		public const string ProjectList = "ProjectList";
		public const string LessonsPanel = "LessonsPanel";
		public const string LessonList = "LessonList";
		public const string InvitePlayersPanel = "InvitePlayersPanel";
		public const string InvitePlayersList = "InvitePlayersList";
		public const string VrToggleButton = "VrToggleButton";
		public const string VrToggleCheck = "VrToggleCheck";
		public const string SingleplayerButton = "SingleplayerButton";
		public const string SingleplayerText = "SingleplayerText";
		public const string SingleplayerDisabled = "SingleplayerDisabled";
		public const string SingleplayerHighlight = "SingleplayerHighlight";
		public const string MultiplayerButton = "MultiplayerButton";
		public const string MultiplayerText = "MultiplayerText";
		public const string MultiplayerDisabled = "MultiplayerDisabled";
		public const string MultiplayerHighlight = "MultiplayerHighlight";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// Holds only GlobalId and UiKey.
	/// </summary>
	public static class SettingsScreen
	{
		public const string GlobalId = "SettingsScreen";
		public const string UiKey = "Frontend@SettingsScreen";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// Each of the four sidebar items (Home, Projects, Invites, Settings) gets Button, Icon and
	/// ButtonHighlight, twelve values in all. IconSelectedColor and IconUnselectedColor add two
	/// more.
	/// </summary>
	public static class TopLayer
	{
		public const string GlobalId = "TopLayer";
		public const string UiKey = "Frontend@TopLayer";
		public const string DialogBox = "DialogBox";
		public const string AcceptButton = "AcceptButton";
		public const string AcceptText = "AcceptText";
		public const string DeclineButton = "DeclineButton";
		public const string DeclineText = "DeclineText";
		public const string DialogText = "DialogText";
		public const string DialogBlocker = "DialogBlocker";
		public const string Dashboard = "Dashboard";
		public const string CurrentUserButton = "CurrentUserButton";
		public const string CurrentUsername = "CurrentUsername";
		public const string Sidebar = "Sidebar";
		public const string IconSelectedColor = "IconSelectedColor";
		public const string IconUnselectedColor = "IconUnselectedColor";
		public const string InvitesNumberPanel = "InvitesNumberPanel";
		public const string InvitesNumber = "InvitesNumber";
		public const string HomeButton = "HomeButton";
		public const string HomeIcon = "HomeIcon";
		public const string HomeButtonHighlight = "HomeButtonHighlight";
		public const string ProjectsButton = "ProjectsButton";
		public const string ProjectsIcon = "ProjectsIcon";
		public const string ProjectsButtonHighlight = "ProjectsButtonHighlight";
		public const string InvitesButton = "InvitesButton";
		public const string InvitesIcon = "InvitesIcon";
		public const string InvitesButtonHighlight = "InvitesButtonHighlight";
		public const string SettingsButton = "SettingsButton";
		public const string SettingsIcon = "SettingsIcon";
		public const string SettingsButtonHighlight = "SettingsButtonHighlight";
		public const string DefaultTextColor = "DefaultTextColor";
		public const string ErrorTextColor = "ErrorTextColor";
		public const string StatusButtonPanel = "StatusButtonPanel";
		public const string StatusText = "StatusText";
	}
}

namespace ModestTree.UiSchema.Frontend
{
	/// <summary>
	/// Values match ListRow one for one. Only the identity constants differ.
	/// </summary>
	public static class UserListRow
	{
		public const string GlobalId = "UserListRow";
		public const string UiKey = "Frontend@UserListRow";
		public const string SelectedColor = "SelectedColor";
		public const string UnselectedColor = "UnselectedColor";
		public const string txt_label = "txt_label";
		public const string Selected = "Selected";
	}
}

namespace ModestTree.UiSchema.Gizmos2d
{
	/// <summary>
	/// Eight btn_ entries cover four corners and four edges, alongside img_Background.
	/// </summary>
	public static class Gizmos2d
	{
		public const string GlobalId = "Gizmos2d";
		public const string UiKey = "Gizmos2d@Gizmos2d";
		public const string img_Background = "img_Background";
		public const string btn_TopLeft = "btn_TopLeft";
		public const string btn_BottomLeft = "btn_BottomLeft";
		public const string btn_TopRight = "btn_TopRight";
		public const string btn_BottomRight = "btn_BottomRight";
		public const string btn_Top = "btn_Top";
		public const string btn_Right = "btn_Right";
		public const string btn_Left = "btn_Left";
		public const string btn_Bottom = "btn_Bottom";
	}
}

namespace ModestTree.UiSchema.Gizmos2dCorner
{
	/// <summary>
	/// The class is named after its namespace and holds only the identity constants.
	/// </summary>
	public static class Gizmos2dCorner
	{
		public const string GlobalId = "Gizmos2dCorner";
		public const string UiKey = "Gizmos2dCorner@Gizmos2dCorner";
	}
}

namespace ModestTree.UiSchema.Gizmos3dPopup
{
	/// <summary>
	/// Holds a single toggle entry. Gizmos3dPopup's AdvancedGizmo and AdvancedGizmoR are different
	/// strings.
	/// </summary>
	public static class Advanced_Gizmos
	{
		public const string GlobalId = "Advanced_Gizmos";
		public const string UiKey = "Gizmos3dPopup@Advanced_Gizmos";
		public const string AdvancedGizmoToggle = "AdvancedGizmoToggle";
	}
}

namespace ModestTree.UiSchema.Gizmos3dPopup
{
	/// <summary>
	/// RowEffectsExpandIcon repeats the value in HierarchyTab, so that string alone does not tell
	/// these classes apart.
	/// </summary>
	public static class Camera_Ribbon_Dropdown
	{
		public const string GlobalId = "Camera_Ribbon_Dropdown";
		public const string UiKey = "Gizmos3dPopup@Camera_Ribbon_Dropdown";
		public const string RowEffectsExpandIcon = "RowEffectsExpandIcon";
	}
}

namespace ModestTree.UiSchema.Gizmos3dPopup
{
	/// <summary>
	/// The value is lowercase "text". Under ordinal comparison it differs from any capitalized
	/// Text.
	/// </summary>
	public static class DropdownListItemTemplate
	{
		public const string GlobalId = "DropdownListItemTemplate";
		public const string UiKey = "Gizmos3dPopup@DropdownListItemTemplate";
		public const string text = "text";
	}
}

namespace ModestTree.UiSchema.Gizmos3dPopup
{
	/// <summary>
	/// Rotation entries carry an R suffix (SpaceTypeR, CenterTypeR, AdvancedGizmoR), which makes
	/// them distinct strings from the position entries. Seven *PH entries sit after pnl_Popup.
	/// </summary>
	public static class Gizmos3dPopup
	{
		public const string GlobalId = "Gizmos3dPopup";
		public const string UiKey = "Gizmos3dPopup@Gizmos3dPopup";
		public const string PositionPanel = "PositionPanel";
		public const string SpaceType = "SpaceType";
		public const string CenterType = "CenterType";
		public const string AdvancedGizmo = "AdvancedGizmo";
		public const string RotationPanel = "RotationPanel";
		public const string SpaceTypeR = "SpaceTypeR";
		public const string CenterTypeR = "CenterTypeR";
		public const string Snap = "Snap";
		public const string AdvancedGizmoR = "AdvancedGizmoR";
		public const string ScalePanel = "ScalePanel";
		public const string LockToggle = "LockToggle";
		public const string ColliderPanel = "ColliderPanel";
		public const string ColliderType = "ColliderType";
		public const string LightPanel = "LightPanel";
		public const string LightType = "LightType";
		public const string CameraPanel = "CameraPanel";
		public const string CameraType = "CameraType";
		public const string pnl_Popup = "pnl_Popup";
		public const string CameraPH = "CameraPH";
		public const string LightPH = "LightPH";
		public const string ColliderPH = "ColliderPH";
		public const string PivotPointPH = "PivotPointPH";
		public const string ScalePH = "ScalePH";
		public const string RotationPH = "RotationPH";
		public const string PositionPH = "PositionPH";
	}
}

namespace ModestTree.UiSchema.GizmosBasic
{
	/// <summary>
	/// The colored icons combine three colors (Red, Green, Blue), two kinds (Translation, Rotation)
	/// and three sides (Left, Bottom, Right). That gives 3 × 2 × 3 = 18 names. Each side also has a
	/// Control, an Icon and a Guideline entry.
	/// </summary>
	public static class Controls
	{
		public const string GlobalId = "Controls";
		public const string UiKey = "GizmosBasic@Controls";
		public const string GizmoControls = "GizmoControls";
		public const string LeftControl = "LeftControl";
		public const string LeftIcon = "LeftIcon";
		public const string BottomControl = "BottomControl";
		public const string BottomIcon = "BottomIcon";
		public const string RightControl = "RightControl";
		public const string RightIcon = "RightIcon";
		public const string ValueTextT = "ValueTextT";
		public const string Guidelines = "Guidelines";
		public const string LeftGuideline = "LeftGuideline";
		public const string BottomGuideline = "BottomGuideline";
		public const string RightGuideline = "RightGuideline";
		/// <summary>
		/// Translation icons are listed Left, Bottom, Right, while the rotation block below lists
		/// Left, Right, Bottom. The order does not affect any value.
		/// </summary>
		public const string RedTranslationLeftIcon = "RedTranslationLeftIcon";
		public const string GreenTranslationLeftIcon = "GreenTranslationLeftIcon";
		public const string BlueTranslationLeftIcon = "BlueTranslationLeftIcon";
		public const string RedTranslationBottomIcon = "RedTranslationBottomIcon";
		public const string GreenTranslationBottomIcon = "GreenTranslationBottomIcon";
		public const string BlueTranslationBottomIcon = "BlueTranslationBottomIcon";
		public const string RedTranslationRightIcon = "RedTranslationRightIcon";
		public const string GreenTranslationRightIcon = "GreenTranslationRightIcon";
		public const string BlueTranslationRightIcon = "BlueTranslationRightIcon";
		public const string RedRotationLeftIcon = "RedRotationLeftIcon";
		public const string GreenRotationLeftIcon = "GreenRotationLeftIcon";
		public const string BlueRotationLeftIcon = "BlueRotationLeftIcon";
		public const string RedRotationRightIcon = "RedRotationRightIcon";
		public const string GreenRotationRightIcon = "GreenRotationRightIcon";
		public const string BlueRotationRightIcon = "BlueRotationRightIcon";
		public const string RedRotationBottomIcon = "RedRotationBottomIcon";
		public const string GreenRotationBottomIcon = "GreenRotationBottomIcon";
		public const string BlueRotationBottomIcon = "BlueRotationBottomIcon";
	}
}

namespace ModestTree.UiSchema.HierarchyView
{
	/// <summary>
	/// "UnSelected" has a capital S. Ordinal comparison treats it as a different string from any
	/// "Unselected" spelling.
	/// </summary>
	public static class HierarchyEffectButton
	{
		public const string GlobalId = "HierarchyEffectButton";
		public const string UiKey = "HierarchyView@HierarchyEffectButton";
		public const string Selected = "Selected";
		public const string UnSelected = "UnSelected";
	}
}

namespace ModestTree.UiSchema.HierarchyView
{
	/// <summary>
	/// "background" is lowercase here, unlike the "Background" entries elsewhere. The two never
	/// compare equal under ordinal comparison.
	/// </summary>
	public static class HierarchyTab
	{
		public const string GlobalId = "HierarchyTab";
		public const string UiKey = "HierarchyView@HierarchyTab";
		public const string pnl_Filter = "pnl_Filter";
		public const string Focus = "Focus";
		public const string ShowRowEffectsToggle = "ShowRowEffectsToggle";
		public const string RowEffectsExpandIcon = "RowEffectsExpandIcon";
		public const string RowEffectsCollapseIcon = "RowEffectsCollapseIcon";
		public const string Tree = "Tree";
		public const string background = "background";
	}
}

namespace ModestTree.UiSchema.HierarchyView
{
	/// <summary>
	/// Holds only GlobalId and UiKey.
	/// </summary>
	public static class HierarchyTree
	{
		public const string GlobalId = "HierarchyTree";
		public const string UiKey = "HierarchyView@HierarchyTree";
	}
}

namespace ModestTree.UiSchema.HierarchyView
{
	/// <summary>
	/// Four effects (Visibility, Xray, SolidColor, Highlight) each get Button, OnIcon and OffIcon,
	/// 4 × 3 = 12 entries. The three spr_ entries name the Expanded, Collapsed and Leaf states.
	/// </summary>
	public static class HierarchyTreeRow
	{
		public const string GlobalId = "HierarchyTreeRow";
		public const string UiKey = "HierarchyView@HierarchyTreeRow";
		public const string img_IconButton = "img_IconButton";
		public const string img_Icon = "img_Icon";
		public const string spr_Expanded = "spr_Expanded";
		public const string spr_Collapsed = "spr_Collapsed";
		public const string spr_Leaf = "spr_Leaf";
		public const string SelectChildrenToggle = "SelectChildrenToggle";
		public const string EffectsPanel = "EffectsPanel";
		public const string VisibilityButton = "VisibilityButton";
		public const string VisibilityOnIcon = "VisibilityOnIcon";
		public const string VisibilityOffIcon = "VisibilityOffIcon";
		public const string XrayButton = "XrayButton";
		public const string XrayOnIcon = "XrayOnIcon";
		public const string XrayOffIcon = "XrayOffIcon";
		public const string SolidColorButton = "SolidColorButton";
		public const string SolidColorOnIcon = "SolidColorOnIcon";
		public const string SolidColorOffIcon = "SolidColorOffIcon";
		public const string HighlightButton = "HighlightButton";
		public const string HighlightOnIcon = "HighlightOnIcon";
		public const string HighlightOffIcon = "HighlightOffIcon";
		public const string txt_label = "txt_label";
		public const string ExpandedEffectsLabel = "ExpandedEffectsLabel";
		/// <summary>
		/// clrs_ is a prefix found on no other entry in this file. The value keeps it exactly.
		/// </summary>
		public const string clrs_SelectedColors = "clrs_SelectedColors";
	}
}

namespace ModestTree.UiSchema.HitPointStyleEditorPopup
{
	/// <summary>
	/// The img_ and pnl_ prefixes stay in the values.
	/// </summary>
	public static class CanvasImage
	{
		public const string GlobalId = "CanvasImage";
		public const string UiKey = "HitPointStyleEditorPopup@CanvasImage";
		public const string img_Image = "img_Image";
		public const string pnl_VideoPlaceHolder = "pnl_VideoPlaceHolder";
	}
}

namespace ModestTree.UiSchema.HitPointStyleEditorPopup
{
	/// <summary>
	/// Both entries keep their btn_ and img_ prefixes, and UiKey takes the prefix
	/// "HitPointStyleEditorPopup".
	/// </summary>
	public static class CanvasTargetLine
	{
		public const string GlobalId = "CanvasTargetLine";
		public const string UiKey = "HitPointStyleEditorPopup@CanvasTargetLine";
		public const string btn_Base = "btn_Base";
		public const string img_Circle = "img_Circle";
	}
}
