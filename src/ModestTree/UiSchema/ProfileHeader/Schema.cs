/*
 * Declares string constants that name UI elements. There is one static class per element and one
 * namespace per schema group under UiSchema. Every class has a GlobalId equal to its own class
 * name and a UiKey made of the namespace's last segment, an '@', and that GlobalId. All other
 * constants hold strings identical to their identifiers. Nothing here runs or keeps state, and
 * because the members are const, their values are copied into calling code at compile time, so
 * changing one means rebuilding everything that uses it.
 */
using System;

namespace ModestTree.UiSchema.ProfileHeader
{
    /// <summary>
    /// The class has the same name as its namespace's last segment. From code inside the UiSchema
    /// namespace, the simple name ProfileHeader resolves to the namespace first, so the type has to
    /// be written as ProfileHeader.ProfileHeader.
    /// </summary>
    public static class ProfileHeader
    {
        /// <summary>
        /// GlobalId repeats the class name exactly, here "ProfileHeader". Other classes in this
        /// file reuse the same GlobalId text under different namespaces, so GlobalId alone does not
        /// identify an element across groups.
        /// </summary>
        public const string GlobalId = "ProfileHeader";
        /// <summary>
        /// UiKey is the schema group, then '@', then GlobalId: "ProfileHeader" + "@" +
        /// "ProfileHeader". Since the group prefix comes from the namespace, UiKey stays distinct
        /// even where two classes share a GlobalId.
        /// </summary>
        public const string UiKey = "ProfileHeader@ProfileHeader";

        /// <summary>
        /// Each child constant's value is spelled the same as its identifier. A rename of only the
        /// identifier, or only the string, breaks that match. Code that compares against the string
        /// at run time sees only the value, not the identifier.
        /// </summary>
        public const string ButtonsPanel = "ButtonsPanel";
        public const string NotificationButton = "NotificationButton";
        public const string NotificationCountPanel = "NotificationCountPanel";
        public const string NotificationCountText = "NotificationCountText";
        public const string ProfileOptionsButton = "ProfileOptionsButton";
        public const string DefaultProfileText = "DefaultProfileText";
        public const string ProfileImage = "ProfileImage";
        public const string NotificationPanel = "NotificationPanel";
        public const string ProfileOptionsList = "ProfileOptionsList";
    }
}

namespace ModestTree.UiSchema.ProjectDownloadProgress
{
    /// <summary>
    /// Holds only GlobalId and UiKey, with no child names. QrScannerPopup.ColoredButton has the
    /// same GlobalId "ColoredButton", but its UiKey starts with "QrScannerPopup@" instead of
    /// "ProjectDownloadProgress@".
    /// </summary>
    public static class ColoredButton
    {
        public const string GlobalId = "ColoredButton";
        public const string UiKey = "ProjectDownloadProgress@ColoredButton";
    }

    /// <summary>
    /// Shares the GlobalId "DefaultButton" with PropertyControlsButtons.DefaultButton. The two
    /// differ only in the UiKey prefix, "ProjectDownloadProgress@" versus
    /// "PropertyControlsButtons@".
    /// </summary>
    public static class DefaultButton
    {
        public const string GlobalId = "DefaultButton";
        public const string UiKey = "ProjectDownloadProgress@DefaultButton";
    }

    public static class DefaultToggle
    {
        public const string GlobalId = "DefaultToggle";
        public const string UiKey = "ProjectDownloadProgress@DefaultToggle";
    }

    /// <summary>
    /// Holds one label name and one toggle-box name. The label string "txt_label" is identical to
    /// the label constants in ProjectsScreen.LessonRow, ProjectsScreen.ProjectRow and
    /// PublishSettingsPopup_ModelSettingsTab.ModelSettingsRow.
    /// </summary>
    public static class LanguageRow
    {
        public const string GlobalId = "LanguageRow";
        public const string UiKey = "ProjectDownloadProgress@LanguageRow";

        /// <summary>
        /// The value is lower-case with an underscore, unlike most names in this class. It must be
        /// matched with that exact spelling, because C# string equality is ordinal and
        /// case-sensitive.
        /// </summary>
        public const string txt_label = "txt_label";
        public const string LanguageToggleBox = "LanguageToggleBox";
    }

    /// <summary>
    /// The largest group in the file. Its names cover logo, progress, prompt, button and
    /// language-list panels and their children, all flat in one class. Membership in a panel is not
    /// encoded in the strings.
    /// </summary>
    public static class ProjectDownloadProgress
    {
        public const string GlobalId = "ProjectDownloadProgress";
        public const string UiKey = "ProjectDownloadProgress@ProjectDownloadProgress";

        /// <summary>
        /// The four logo names and "Logo" also appear with identical values in ProxySettingsScreen.
        /// Only the owning class, not the string, tells them apart.
        /// </summary>
        public const string TechCompanionLogo = "TechCompanionLogo";
        public const string XplorerLogo = "XplorerLogo";
        public const string BarcLogo = "BarcLogo";
        public const string EditorLogo = "EditorLogo";
        public const string DownloadProgressPanel = "DownloadProgressPanel";
        public const string FileCount = "FileCount";
        public const string FileName = "FileName";
        public const string SpeedAndTimeLeft = "SpeedAndTimeLeft";
        public const string LogoPanel = "LogoPanel";
        public const string Logo = "Logo";
        /// <summary>
        /// "Slider", "Outline", "FillArea" and "Fill" are plain child names here. The identically
        /// named PropertyControls.Slider class is a separate type with its own GlobalId and UiKey.
        /// </summary>
        public const string Slider = "Slider";
        public const string Outline = "Outline";
        public const string FillArea = "FillArea";
        public const string Fill = "Fill";
        public const string PromptDownloadPanel = "PromptDownloadPanel";
        public const string PromptStatusText = "PromptStatusText";
        public const string PromptProjectText = "PromptProjectText";
        public const string PromptUpdatedPanel = "PromptUpdatedPanel";
        public const string PromptTitleText = "PromptTitleText";
        public const string PromptMessageText = "PromptMessageText";
        public const string MessagePanelScrollView = "MessagePanelScrollView";
        /// <summary>
        /// Same value as PublishSettingsPopup_ModelSettingsTab.InputField.InputField_Input, so a
        /// search by this string alone finds elements from both groups.
        /// </summary>
        public const string InputField_Input = "InputField_Input";
        public const string DownloadButtonPanel = "DownloadButtonPanel";
        /// <summary>
        /// The left/right buttons each pair with a text name ending in "Text". UpdateButton and
        /// CancelUpdateButton follow the same pairing.
        /// </summary>
        public const string LeftButton = "LeftButton";
        public const string LeftButtonText = "LeftButtonText";
        public const string RightButton = "RightButton";
        public const string RightButtonText = "RightButtonText";
        public const string UpdateButtonPanel = "UpdateButtonPanel";
        public const string UpdateButton = "UpdateButton";
        public const string UpdateButtonText = "UpdateButtonText";
        public const string CancelUpdateButton = "CancelUpdateButton";
        public const string CancelUpdateButtonText = "CancelUpdateButtonText";
        public const string DownloadLanguagesListPanel = "DownloadLanguagesListPanel";
        public const string SelectLanguagesText = "SelectLanguagesText";
        public const string LanguagesList = "LanguagesList";
        public const string DownloadLanguagesButtonPanel = "DownloadLanguagesButtonPanel";
        /// <summary>
        /// DownloadLanguageButtonCenter and DownloadLanguageButton are distinct strings. Code
        /// addressing one does not reach the other.
        /// </summary>
        public const string DownloadLanguageButtonCenter = "DownloadLanguageButtonCenter";
        public const string DownloadLanguageButton = "DownloadLanguageButton";
        public const string CancelLanguageButton = "CancelLanguageButton";
        /// <summary>
        /// "CancelButton" is also a child of ProjectsScreen.ProjectsScreen with the same value.
        /// "CancelLanguageButton" and "CancelUpdateButton" are different strings.
        /// </summary>
        public const string CancelButton = "CancelButton";
        public const string CancelButtonText = "CancelButtonText";
        public const string SplashBackgroundImage = "SplashBackgroundImage";
        public const string ClickBlocker = "ClickBlocker";
    }
}

namespace ModestTree.UiSchema.ProjectPathSelector
{
    /// <summary>
    /// Child names here carry no group prefix or suffix, so single words such as "Select", "Clear"
    /// and "Status" appear with these exact values.
    /// </summary>
    public static class ProjectPathSelector
    {
        public const string GlobalId = "ProjectPathSelector";
        public const string UiKey = "ProjectPathSelector@ProjectPathSelector";

        public const string ProductLogo = "ProductLogo";
        public const string Xplorer = "Xplorer";
        public const string Designer = "Designer";
        public const string Editor = "Editor";
        public const string Select = "Select";
        public const string Browse = "Browse";
        public const string Clear = "Clear";
        public const string Logout = "Logout";
        /// <summary>
        /// "RoomId", "RecentFileList" and "RoomList" are the only names in this class that combine
        /// two or more words. Like the rest, each value equals its identifier.
        /// </summary>
        public const string RoomId = "RoomId";
        public const string RecentFileList = "RecentFileList";
        public const string RoomList = "RoomList";
        public const string UseVr = "UseVr";
        /// <summary>
        /// "Status" also appears as a child of ProxySettingsScreen with the same value.
        /// </summary>
        public const string Status = "Status";
        public const string Background = "Background";
    }
}

namespace ModestTree.UiSchema.ProjectsScreen
{
    /// <summary>
    /// Shares GlobalId "Dropdown" with PropertyControls.Dropdown, with UiKeys
    /// "ProjectsScreen@Dropdown" and "PropertyControls@Dropdown". The child sets differ: this one
    /// has Label, RowEffectsExpandIcon, Content and a lower-case background.
    /// </summary>
    public static class Dropdown
    {
        public const string GlobalId = "Dropdown";
        public const string UiKey = "ProjectsScreen@Dropdown";

        public const string Label = "Label";
        public const string RowEffectsExpandIcon = "RowEffectsExpandIcon";
        public const string Content = "Content";
        /// <summary>
        /// Lower-case "background" is a different string from "Background" used in
        /// PropertyControls. An ordinal comparison between the two returns false.
        /// </summary>
        public const string background = "background";
    }

    /// <summary>
    /// Both child names start lower-case, "text" and "selectedImage". Lookups must use that casing
    /// exactly.
    /// </summary>
    public static class DropdownListRowTemplate
    {
        public const string GlobalId = "DropdownListRowTemplate";
        public const string UiKey = "ProjectsScreen@DropdownListRowTemplate";

        public const string text = "text";
        public const string selectedImage = "selectedImage";
    }

    /// <summary>
    /// Color-set names such as NormalTextColor and SelectedColors sit alongside element names such
    /// as txt_label and Outline. The strings themselves do not mark which kind a name is.
    /// </summary>
    public static class LessonRow
    {
        public const string GlobalId = "LessonRow";
        public const string UiKey = "ProjectsScreen@LessonRow";

        public const string NormalTextColor = "NormalTextColor";
        public const string DisabledTextColor = "DisabledTextColor";
        public const string SelectedColors = "SelectedColors";
        public const string UnselectedColors = "UnselectedColors";
        public const string txt_label = "txt_label";
        public const string Outline = "Outline";
    }

    /// <summary>
    /// Holds two parallel sets of names, suffixed 1 and 2, preceded by shared sprite, icon and
    /// color names. The label is not suffixed the same way in both sets: the first is "txt_label"
    /// and the second "txt_label2". For index 1, a name built as "txt_label" + index gives
    /// "txt_label1", which is none of these.
    /// </summary>
    public static class ProjectRow
    {
        public const string GlobalId = "ProjectRow";
        public const string UiKey = "ProjectsScreen@ProjectRow";

        public const string DownloadIcon = "DownloadIcon";
        public const string FolderIcon = "FolderIcon";
        public const string RefreshIcon = "RefreshIcon";
        public const string ExpandedSprite = "ExpandedSprite";
        public const string CollapsedSprite = "CollapsedSprite";
        public const string UnselectedColors = "UnselectedColors";
        public const string SelectedColors = "SelectedColors";
        public const string DisabledColors = "DisabledColors";
        public const string UnselectedPrimaryTextColor = "UnselectedPrimaryTextColor";
        public const string UnselectedSecondaryTextColor = "UnselectedSecondaryTextColor";
        public const string SelectedPrimaryTextColor = "SelectedPrimaryTextColor";
        public const string SelectedSecondaryTextColor = "SelectedSecondaryTextColor";
        public const string DisabledTextColor = "DisabledTextColor";
        public const string Project1 = "Project1";
        public const string StatusButton1 = "StatusButton1";
        public const string StatusImage1 = "StatusImage1";
        public const string ExpandButton1 = "ExpandButton1";
        public const string ExpandImage1 = "ExpandImage1";
        public const string TitlePanel1 = "TitlePanel1";
        /// <summary>
        /// The unsuffixed label belongs with the set whose other names end in 1 (Project1 to
        /// Outline1). There is no "txt_label1" constant.
        /// </summary>
        public const string txt_label = "txt_label";
        public const string Date1 = "Date1";
        public const string Author1 = "Author1";
        public const string Outline1 = "Outline1";
        public const string Project2 = "Project2";
        public const string StatusButton2 = "StatusButton2";
        public const string StatusImage2 = "StatusImage2";
        public const string ExpandButton2 = "ExpandButton2";
        public const string ExpandImage2 = "ExpandImage2";
        public const string TitlePanel2 = "TitlePanel2";
        /// <summary>
        /// Counterpart of txt_label in the second set. Only this label carries the numeric suffix.
        /// </summary>
        public const string txt_label2 = "txt_label2";
        public const string Date2 = "Date2";
        public const string Author2 = "Author2";
        /// <summary>
        /// Outline2 closes the second set. Both sets have nine names each, Project through Outline.
        /// </summary>
        public const string Outline2 = "Outline2";
    }

    /// <summary>
    /// Covers lessons, projects, search and buttons panels in one flat list. Several button names
    /// exist in Center, Left, small and plain variants, each a separate string.
    /// </summary>
    public static class ProjectsScreen
    {
        public const string GlobalId = "ProjectsScreen";
        public const string UiKey = "ProjectsScreen@ProjectsScreen";

        public const string LessonsPanel = "LessonsPanel";
        public const string LessonOneButtonPanel = "LessonOneButtonPanel";
        public const string NewLessonButtonCenter = "NewLessonButtonCenter";
        /// <summary>
        /// DeleteProjectButtonCenter and DeleteProjectButtonLeft are distinct names. Code that uses
        /// only one of them never refers to the other.
        /// </summary>
        public const string DeleteProjectButtonCenter = "DeleteProjectButtonCenter";
        public const string LessonTwoButtonPanel = "LessonTwoButtonPanel";
        public const string NewLessonButton = "NewLessonButton";
        public const string DeleteProjectButtonLeft = "DeleteProjectButtonLeft";
        /// <summary>
        /// Same text as LessonTwoButtonPanel plus the suffix "Barc". It is a separate string, not a
        /// child path.
        /// </summary>
        public const string LessonTwoButtonPanelBarc = "LessonTwoButtonPanelBarc";
        public const string LaunchArScannerButton = "LaunchArScannerButton";
        public const string CancelButton = "CancelButton";
        public const string LessonList = "LessonList";
        public const string NoLessonsText = "NoLessonsText";
        public const string LessonsHeaderText = "LessonsHeaderText";
        public const string CloseLessonsWindowButton = "CloseLessonsWindowButton";
        public const string LessonsClickBlocker = "LessonsClickBlocker";
        public const string ProjectsPanel = "ProjectsPanel";
        public const string ProjectList = "ProjectList";
        public const string NoProjectsText = "NoProjectsText";
        public const string SearchPanel = "SearchPanel";
        public const string SearchField = "SearchField";
        public const string FilterDropdown = "FilterDropdown";
        public const string SortDropdown = "SortDropdown";
        public const string ButtonsPanel = "ButtonsPanel";
        public const string RefreshProjectButton = "RefreshProjectButton";
        public const string RefreshText = "RefreshText";
        public const string RefreshIcon = "RefreshIcon";
        /// <summary>
        /// The small and full-size add-project names differ only by the "Small" suffix: for example
        /// "AddProjectIconSmall" versus "AddProjectIcon".
        /// </summary>
        public const string AddLocalProjectSmallButton = "AddLocalProjectSmallButton";
        public const string AddLocalProjectTextSmall = "AddLocalProjectTextSmall";
        public const string AddProjectIconSmall = "AddProjectIconSmall";
        public const string AddLocalProjectButton = "AddLocalProjectButton";
        public const string AddLocalProjectText = "AddLocalProjectText";
        public const string AddProjectIcon = "AddProjectIcon";
    }
}

namespace ModestTree.UiSchema.PropertiesTab
{
    /// <summary>
    /// Holds one scroll panel's child names. Content and lower-case background match the
    /// ProjectsScreen.Dropdown spelling rather than the capitalized "Background" of
    /// PropertyControls.
    /// </summary>
    public static class PropertiesScrollPanel
    {
        public const string GlobalId = "PropertiesScrollPanel";
        public const string UiKey = "PropertiesTab@PropertiesScrollPanel";

        public const string PropertiesBackgroundText = "PropertiesBackgroundText";
        public const string Viewport = "Viewport";
        public const string Content = "Content";
        public const string background = "background";
    }
}

namespace ModestTree.UiSchema.PropertyControls
{
    /// <summary>
    /// Inside this namespace, the simple names Boolean, String, Image, Rect, Vector2, Vector3,
    /// Slider, List and Label refer to these classes, because types in the enclosing namespace win
    /// over a using directive. The keyword string used in the declarations is unaffected, since it
    /// always means System.String.
    /// </summary>
    public static class Boolean
    {
        public const string GlobalId = "Boolean";
        public const string UiKey = "PropertyControls@Boolean";

        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// Besides element names, holds two toggle color names, toggleImageUnselectedColor and
    /// toggleImageSelectedColor, whose values are those exact strings.
    /// </summary>
    public static class CategoryGroup
    {
        public const string GlobalId = "CategoryGroup";
        public const string UiKey = "PropertyControls@CategoryGroup";

        public const string pnl_Properties = "pnl_Properties";
        public const string toggle = "toggle";
        public const string toggleImageUnselectedColor = "toggleImageUnselectedColor";
        public const string toggleImageSelectedColor = "toggleImageSelectedColor";
        public const string Content = "Content";
        public const string toggleImage = "toggleImage";
        public const string Background = "Background";
    }

    /// <summary>
    /// The only class in this namespace without Content or Background. Its children are one
    /// tab-icon name and three highlight-color names.
    /// </summary>
    public static class CommonSettings
    {
        public const string GlobalId = "CommonSettings";
        public const string UiKey = "PropertyControls@CommonSettings";

        public const string img_TabIcon = "img_TabIcon";
        public const string clr_ToggleHighlight = "clr_ToggleHighlight";
        public const string clr_RowHighlight1 = "clr_RowHighlight1";
        public const string clr_RowHighlight2 = "clr_RowHighlight2";
    }

    /// <summary>
    /// Holds the same seven child names, with identical values, as List. Only GlobalId and UiKey
    /// distinguish the two.
    /// </summary>
    public static class DataModelList
    {
        public const string GlobalId = "DataModelList";
        public const string UiKey = "PropertyControls@DataModelList";

        public const string pnl_Content = "pnl_Content";
        public const string header = "header";
        public const string txt_Count = "txt_Count";
        public const string txt_Title = "txt_Title";
        public const string btn_Add = "btn_Add";
        public const string tgl_Title = "tgl_Title";
        public const string img_Background = "img_Background";
    }

    /// <summary>
    /// Same five child names as ListRow, with identical values, and differs only in GlobalId and
    /// UiKey.
    /// </summary>
    public static class DataModelListRow
    {
        public const string GlobalId = "DataModelListRow";
        public const string UiKey = "PropertyControls@DataModelListRow";

        public const string pnl_Content = "pnl_Content";
        public const string pnl_Padding = "pnl_Padding";
        public const string btn_Drag = "btn_Drag";
        public const string btn_Remove = "btn_Remove";
        public const string img_Background = "img_Background";
    }

    /// <summary>
    /// Has a Background child, whereas the DropTarget classes under the PublishSettingsPopup tab
    /// namespaces have a RemoveButton in that place. All three share GlobalId "DropTarget".
    /// </summary>
    public static class DropTarget
    {
        public const string GlobalId = "DropTarget";
        public const string UiKey = "PropertyControls@DropTarget";

        public const string Dot = "Dot";
        public const string Content = "Content";
        public const string Background = "Background";
    }

    public static class Dropdown
    {
        public const string GlobalId = "Dropdown";
        public const string UiKey = "PropertyControls@Dropdown";

        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// The only class in this namespace with a ResetButton child, alongside the common Content and
    /// Background pair.
    /// </summary>
    public static class FallbackValue
    {
        public const string GlobalId = "FallbackValue";
        public const string UiKey = "PropertyControls@FallbackValue";

        public const string Content = "Content";
        public const string ResetButton = "ResetButton";
        public const string Background = "Background";
    }

    /// <summary>
    /// The class name Image here hides any other Image type for simple-name lookups inside this
    /// namespace. Its extra child txt_MultipleSelected is the only name of that kind in the file.
    /// </summary>
    public static class Image
    {
        public const string GlobalId = "Image";
        public const string UiKey = "PropertyControls@Image";

        public const string txt_MultipleSelected = "txt_MultipleSelected";
        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// Label, like Dropdown, Slider and String, has only the Content and Background child names, so
    /// these classes differ only in their GlobalId and UiKey.
    /// </summary>
    public static class Label
    {
        public const string GlobalId = "Label";
        public const string UiKey = "PropertyControls@Label";

        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// Inside this namespace, the simple name List means this static class. A generic List type
    /// from another namespace would need qualifying here.
    /// </summary>
    public static class List
    {
        public const string GlobalId = "List";
        public const string UiKey = "PropertyControls@List";

        public const string pnl_Content = "pnl_Content";
        public const string header = "header";
        public const string txt_Count = "txt_Count";
        public const string txt_Title = "txt_Title";
        public const string btn_Add = "btn_Add";
        public const string tgl_Title = "tgl_Title";
        public const string img_Background = "img_Background";
    }

    public static class ListRow
    {
        public const string GlobalId = "ListRow";
        public const string UiKey = "PropertyControls@ListRow";

        public const string pnl_Content = "pnl_Content";
        public const string pnl_Padding = "pnl_Padding";
        public const string btn_Drag = "btn_Drag";
        public const string btn_Remove = "btn_Remove";
        public const string img_Background = "img_Background";
    }

    /// <summary>
    /// Same four child names as LocalizedString, with identical values. Each pairs a String and an
    /// Id variant of Content and of Bg.
    /// </summary>
    public static class LocalizedMultilineString
    {
        public const string GlobalId = "LocalizedMultilineString";
        public const string UiKey = "PropertyControls@LocalizedMultilineString";

        public const string StringContent = "StringContent";
        public const string IdContent = "IdContent";
        public const string StringBg = "StringBg";
        public const string IdBg = "IdBg";
    }

    public static class LocalizedString
    {
        public const string GlobalId = "LocalizedString";
        public const string UiKey = "PropertyControls@LocalizedString";

        public const string StringContent = "StringContent";
        public const string IdContent = "IdContent";
        public const string StringBg = "StringBg";
        public const string IdBg = "IdBg";
    }

    /// <summary>
    /// MediaSettingsButton here has the same value as the GlobalId of
    /// PropertyControlsButtons.MediaSettingsButton.
    /// </summary>
    public static class Media
    {
        public const string GlobalId = "Media";
        public const string UiKey = "PropertyControls@Media";

        public const string FileDropTarget = "FileDropTarget";
        public const string MediaSettingsButton = "MediaSettingsButton";
    }

    /// <summary>
    /// Holds two toggle names, tgl_Relative and tgl_Absolute, plus one input name inp_Number, with
    /// values equal to those identifiers.
    /// </summary>
    public static class MultiCoord
    {
        public const string GlobalId = "MultiCoord";
        public const string UiKey = "PropertyControls@MultiCoord";

        public const string tgl_Relative = "tgl_Relative";
        public const string tgl_Absolute = "tgl_Absolute";
        public const string inp_Number = "inp_Number";
        public const string Background = "Background";
    }

    public static class MultiLineString
    {
        public const string GlobalId = "MultiLineString";
        public const string UiKey = "PropertyControls@MultiLineString";

        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// tgl_Enabled is the only child beyond the common Content and Background pair.
    /// </summary>
    public static class NullableValue
    {
        public const string GlobalId = "NullableValue";
        public const string UiKey = "PropertyControls@NullableValue";

        public const string tgl_Enabled = "tgl_Enabled";
        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// Has pnl_Content, tgl_Title, txt_Title and img_Background but, unlike List and ParameterList,
    /// no header.
    /// </summary>
    public static class ObjectGroup
    {
        public const string GlobalId = "ObjectGroup";
        public const string UiKey = "PropertyControls@ObjectGroup";

        public const string pnl_Content = "pnl_Content";
        public const string tgl_Title = "tgl_Title";
        public const string txt_Title = "txt_Title";
        public const string img_Background = "img_Background";
    }

    /// <summary>
    /// Has no txt_Count or btn_Add, which is the difference from List and DataModelList.
    /// </summary>
    public static class ParameterList
    {
        public const string GlobalId = "ParameterList";
        public const string UiKey = "PropertyControls@ParameterList";

        public const string pnl_Content = "pnl_Content";
        public const string header = "header";
        public const string txt_Title = "txt_Title";
        public const string tgl_Title = "tgl_Title";
        public const string img_Background = "img_Background";
    }

    public static class ParameterListRow
    {
        public const string GlobalId = "ParameterListRow";
        public const string UiKey = "PropertyControls@ParameterListRow";

        public const string pnl_Content = "pnl_Content";
        public const string img_Background = "img_Background";
    }

    /// <summary>
    /// Spelled "ReadOnly" with a capital O, while ReadonlyList and ReadonlyListRow use a lower-case
    /// o. The GlobalId and UiKey strings keep each spelling exactly.
    /// </summary>
    public static class ReadOnlyString
    {
        public const string GlobalId = "ReadOnlyString";
        public const string UiKey = "PropertyControls@ReadOnlyString";

        public const string txt_Title = "txt_Title";
    }

    public static class ReadonlyList
    {
        public const string GlobalId = "ReadonlyList";
        public const string UiKey = "PropertyControls@ReadonlyList";

        public const string pnl_Content = "pnl_Content";
    }

    /// <summary>
    /// img_Divider replaces the img_Background found in the other row classes of this namespace.
    /// </summary>
    public static class ReadonlyListRow
    {
        public const string GlobalId = "ReadonlyListRow";
        public const string UiKey = "PropertyControls@ReadonlyListRow";

        public const string img_Divider = "img_Divider";
        public const string pnl_Content = "pnl_Content";
    }

    /// <summary>
    /// Four components X, Y, W, H, each with Panel, Label and Input names, for twelve names plus
    /// Background. Vector2 omits the Label names, and Vector3 omits the Panel names as well.
    /// </summary>
    public static class Rect
    {
        public const string GlobalId = "Rect";
        public const string UiKey = "PropertyControls@Rect";

        public const string PanelX = "PanelX";
        public const string LabelX = "LabelX";
        public const string InputX = "InputX";
        public const string PanelY = "PanelY";
        public const string LabelY = "LabelY";
        public const string InputY = "InputY";
        public const string PanelW = "PanelW";
        public const string LabelW = "LabelW";
        public const string InputW = "InputW";
        public const string PanelH = "PanelH";
        public const string LabelH = "LabelH";
        public const string InputH = "InputH";
        public const string Background = "Background";
    }

    public static class Slider
    {
        public const string GlobalId = "Slider";
        public const string UiKey = "PropertyControls@Slider";

        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// This class is why the declarations use the keyword string. Inside this namespace the simple
    /// name String resolves to this class, not System.String.
    /// </summary>
    public static class String
    {
        public const string GlobalId = "String";
        public const string UiKey = "PropertyControls@String";

        public const string Content = "Content";
        public const string Background = "Background";
    }

    /// <summary>
    /// Has Panel and Input names for X and Y only, with no Label entries, unlike Rect.
    /// </summary>
    public static class Vector2
    {
        public const string GlobalId = "Vector2";
        public const string UiKey = "PropertyControls@Vector2";

        public const string PanelX = "PanelX";
        public const string InputX = "InputX";
        public const string PanelY = "PanelY";
        public const string InputY = "InputY";
        public const string Background = "Background";
    }

    /// <summary>
    /// Has InputX, InputY and InputZ with no Panel entries, so its children are three inputs and
    /// Background.
    /// </summary>
    public static class Vector3
    {
        public const string GlobalId = "Vector3";
        public const string UiKey = "PropertyControls@Vector3";

        public const string InputX = "InputX";
        public const string InputY = "InputY";
        public const string InputZ = "InputZ";
        public const string Background = "Background";
    }
}

namespace ModestTree.UiSchema.PropertyControlsButtons
{
    /// <summary>
    /// Child "GoToView" equals the GlobalId of the GoToView class below. Child "SetCameraView" does
    /// not equal that class's GlobalId, "SetCameraViewButton".
    /// </summary>
    public static class CameraViewButtons
    {
        public const string GlobalId = "CameraViewButtons";
        public const string UiKey = "PropertyControlsButtons@CameraViewButtons";

        public const string GoToView = "GoToView";
        public const string SetCameraView = "SetCameraView";
    }

    /// <summary>
    /// Shares GlobalId "DefaultButton" with ProjectDownloadProgress.DefaultButton. The UiKey prefix
    /// "PropertyControlsButtons@" separates them.
    /// </summary>
    public static class DefaultButton
    {
        public const string GlobalId = "DefaultButton";
        public const string UiKey = "PropertyControlsButtons@DefaultButton";
    }

    public static class GoToView
    {
        public const string GlobalId = "GoToView";
        public const string UiKey = "PropertyControlsButtons@GoToView";
    }

    /// <summary>
    /// Two color names, ActiveColor and DisabledColor, sit next to the Button and ButtonText
    /// element names.
    /// </summary>
    public static class MediaSettingsButton
    {
        public const string GlobalId = "MediaSettingsButton";
        public const string UiKey = "PropertyControlsButtons@MediaSettingsButton";

        public const string Button = "Button";
        public const string ActiveColor = "ActiveColor";
        public const string DisabledColor = "DisabledColor";
        public const string ButtonText = "ButtonText";
    }

    public static class SetCameraViewButton
    {
        public const string GlobalId = "SetCameraViewButton";
        public const string UiKey = "PropertyControlsButtons@SetCameraViewButton";
    }

    /// <summary>
    /// Same Button and ButtonText values as MediaSettingsButton, but without the color names.
    /// </summary>
    public static class SingleButton
    {
        public const string GlobalId = "SingleButton";
        public const string UiKey = "PropertyControlsButtons@SingleButton";

        public const string Button = "Button";
        public const string ButtonText = "ButtonText";
    }

    /// <summary>
    /// First and second buttons each pair with a Text name, giving four child names.
    /// </summary>
    public static class TwoButtons
    {
        public const string GlobalId = "TwoButtons";
        public const string UiKey = "PropertyControlsButtons@TwoButtons";

        public const string FirstButton = "FirstButton";
        public const string FirstButtonText = "FirstButtonText";
        public const string SecondButton = "SecondButton";
        public const string SecondButtonText = "SecondButtonText";
    }
}

namespace ModestTree.UiSchema.ProxySettingsScreen
{
    /// <summary>
    /// Mixes six color names, the status and logo names, and per-field names for Domain, Port,
    /// Username and Password. Domain, Port and Username each have a Border and a Bg companion.
    /// </summary>
    public static class ProxySettingsScreen
    {
        public const string GlobalId = "ProxySettingsScreen";
        public const string UiKey = "ProxySettingsScreen@ProxySettingsScreen";

        /// <summary>
        /// The four Default/Focused color names pair border and background colors.
        /// StatusDefaultColor and StatusErrorColor are a second pair.
        /// </summary>
        public const string DefaultBorderColor = "DefaultBorderColor";
        public const string FocusedBorderColor = "FocusedBorderColor";
        public const string DefaultBgColor = "DefaultBgColor";
        public const string FocusedBgColor = "FocusedBgColor";
        public const string StatusDefaultColor = "StatusDefaultColor";
        public const string StatusErrorColor = "StatusErrorColor";
        public const string Status = "Status";
        public const string TechCompanionLogo = "TechCompanionLogo";
        public const string XplorerLogo = "XplorerLogo";
        public const string BarcLogo = "BarcLogo";
        public const string EditorLogo = "EditorLogo";
        public const string Logo = "Logo";
        public const string Domain = "Domain";
        public const string DomainBorder = "DomainBorder";
        public const string DomainBg = "DomainBg";
        public const string Port = "Port";
        public const string PortBorder = "PortBorder";
        public const string PortBg = "PortBg";
        public const string Username = "Username";
        public const string UsernameBorder = "UsernameBorder";
        public const string UsernameBg = "UsernameBg";
        /// <summary>
        /// Password has Border and Bg companions like the other fields, plus a ShowPasswordButton
        /// and two icon names.
        /// </summary>
        public const string Password = "Password";
        public const string ShowPasswordButton = "ShowPasswordButton";
        public const string PasswordHideIcon = "PasswordHideIcon";
        public const string PasswordShowIcon = "PasswordShowIcon";
        public const string PasswordBorder = "PasswordBorder";
        public const string PasswordBg = "PasswordBg";
        public const string ContinueButton = "ContinueButton";
        public const string ResetServerButton = "ResetServerButton";
    }
}

namespace ModestTree.UiSchema.PublishSettingsPopup
{
    /// <summary>
    /// The four tab names equal the GlobalIds of ModelSettingsTab, CameraSettingsTab, UiSettingsTab
    /// and LoadingScreenSettingsTab in the PublishSettingsPopup_* namespaces. Each such GlobalId
    /// can therefore stand in for the matching string here.
    /// </summary>
    public static class PublishSettingsPopup
    {
        public const string GlobalId = "PublishSettingsPopup";
        public const string UiKey = "PublishSettingsPopup@PublishSettingsPopup";

        /// <summary>
        /// Two color names lead the class. The btn_ and txt_ names after them come in pairs, except
        /// btn_Add, which has no txt_ partner.
        /// </summary>
        public const string clr_textHighlightColor = "clr_textHighlightColor";
        public const string clr_textNormalColor = "clr_textNormalColor";
        public const string btn_Add = "btn_Add";
        public const string btn_Save = "btn_Save";
        public const string txt_Save = "txt_Save";
        public const string btn_PreviewScreen = "btn_PreviewScreen";
        public const string txt_PreviewScreen = "txt_PreviewScreen";
        public const string btn_Done = "btn_Done";
        public const string txt_Done = "txt_Done";
        public const string btn_Cancel = "btn_Cancel";
        public const string txt_Cancel = "txt_Cancel";
        public const string tab_selection = "tab_selection";
        public const string ModelSettingsTab = "ModelSettingsTab";
        public const string CameraSettingsTab = "CameraSettingsTab";
        public const string UiSettingsTab = "UiSettingsTab";
        public const string LoadingScreenSettingsTab = "LoadingScreenSettingsTab";
    }

    /// <summary>
    /// Holds SelectedText, UnselectedText and Title. The identifier and value both keep the
    /// underscores.
    /// </summary>
    public static class PublishSettings_Toggle_Tab
    {
        public const string GlobalId = "PublishSettings_Toggle_Tab";
        public const string UiKey = "PublishSettingsPopup@PublishSettings_Toggle_Tab";

        public const string SelectedText = "SelectedText";
        public const string UnselectedText = "UnselectedText";
        public const string Title = "Title";
    }
}

namespace ModestTree.UiSchema.PublishSettingsPopup_CameraSettingsTab
{
    /// <summary>
    /// Mostly _sldr and _inpt pairs per setting. The listing order within a pair varies: near and
    /// far clip list _sldr first, the rest list _inpt first. Order has no effect, since each is an
    /// independent constant.
    /// </summary>
    public static class CameraSettingsTab
    {
        public const string GlobalId = "CameraSettingsTab";
        public const string UiKey = "PublishSettingsPopup_CameraSettingsTab@CameraSettingsTab";

        /// <summary>
        /// DefaultInputType, StandardCameraType, TouchCameraType and LockCameraTypeToggle are the
        /// only names in this class without a _sldr or _inpt suffix.
        /// </summary>
        public const string DefaultInputType = "DefaultInputType";
        public const string StandardCameraType = "StandardCameraType";
        public const string TouchCameraType = "TouchCameraType";
        public const string LockCameraTypeToggle = "LockCameraTypeToggle";
        public const string CameraNearClip_sldr = "CameraNearClip_sldr";
        public const string CameraNearClip_inpt = "CameraNearClip_inpt";
        public const string CameraFarClip_sldr = "CameraFarClip_sldr";
        public const string CameraFarClip_inpt = "CameraFarClip_inpt";
        public const string CameraPanSpeed_inpt = "CameraPanSpeed_inpt";
        public const string CameraPanSpeed_sldr = "CameraPanSpeed_sldr";
        public const string CameraRotateSpeed_inpt = "CameraRotateSpeed_inpt";
        public const string CameraRotateSpeed_sldr = "CameraRotateSpeed_sldr";
        public const string CameraZoomSpeed_inpt = "CameraZoomSpeed_inpt";
        public const string CameraZoomSpeed_sldr = "CameraZoomSpeed_sldr";
        public const string MoveSpeed_inpt = "MoveSpeed_inpt";
        public const string MoveSpeed_sldr = "MoveSpeed_sldr";
        public const string Sensitivity_inpt = "Sensitivity_inpt";
        public const string Sensitivity_sldr = "Sensitivity_sldr";
        public const string MobileMoveSpeed_inpt = "MobileMoveSpeed_inpt";
        public const string MobileMoveSpeed_sldr = "MobileMoveSpeed_sldr";
        public const string MobileSensitivity_inpt = "MobileSensitivity_inpt";
        public const string MobileSensitivity_sldr = "MobileSensitivity_sldr";
        public const string Height_inpt = "Height_inpt";
        public const string Height_sldr = "Height_sldr";
        public const string Width_inpt = "Width_inpt";
        public const string Width_sldr = "Width_sldr";
        /// <summary>
        /// The only _drpTarget-suffixed name in the file.
        /// </summary>
        public const string NavArea_drpTarget = "NavArea_drpTarget";
    }

    /// <summary>
    /// Same GlobalId and child names as PublishSettingsPopup_ModelSettingsTab.DropTarget. The two
    /// differ only in the UiKey prefix.
    /// </summary>
    public static class DropTarget
    {
        public const string GlobalId = "DropTarget";
        public const string UiKey = "PublishSettingsPopup_CameraSettingsTab@DropTarget";

        public const string Dot = "Dot";
        public const string Content = "Content";
        public const string RemoveButton = "RemoveButton";
    }
}

namespace ModestTree.UiSchema.PublishSettingsPopup_LoadingScreenSettingsTab
{
    /// <summary>
    /// Covers the background and logo panels, an accent-color button and four numbered hint
    /// toggles, HintToggle1 to HintToggle4.
    /// </summary>
    public static class LoadingScreenSettingsTab
    {
        public const string GlobalId = "LoadingScreenSettingsTab";
        public const string UiKey = "PublishSettingsPopup_LoadingScreenSettingsTab@LoadingScreenSettingsTab";

        public const string BackgroundPanel = "BackgroundPanel";
        public const string ClearBgButton = "ClearBgButton";
        public const string SelectBackgroundPanel = "SelectBackgroundPanel";
        public const string LoadingBgImage = "LoadingBgImage";
        public const string Background2Image = "Background2Image";
        public const string LogoPanel = "LogoPanel";
        public const string ClearLogoButton = "ClearLogoButton";
        public const string SelectLogoPanel = "SelectLogoPanel";
        public const string LoadingLogoImage = "LoadingLogoImage";
        public const string BackgroundLogoImage = "BackgroundLogoImage";
        public const string AccentColorButton = "AccentColorButton";
        public const string ColorIcon = "ColorIcon";
        /// <summary>
        /// The hint toggles are numbered 1 to 4. HintTitlePanel and HintContentPanel have no
        /// number.
        /// </summary>
        public const string HintToggle1 = "HintToggle1";
        public const string HintToggle2 = "HintToggle2";
        public const string HintToggle3 = "HintToggle3";
        public const string HintToggle4 = "HintToggle4";
        public const string HintTitlePanel = "HintTitlePanel";
        public const string HintContentPanel = "HintContentPanel";
    }

    /// <summary>
    /// Holds only GlobalId and UiKey. Its UiKey is
    /// "PublishSettingsPopup_LoadingScreenSettingsTab@LoadingSettings_Toggle_Tab".
    /// </summary>
    public static class LoadingSettings_Toggle_Tab
    {
        public const string GlobalId = "LoadingSettings_Toggle_Tab";
        public const string UiKey = "PublishSettingsPopup_LoadingScreenSettingsTab@LoadingSettings_Toggle_Tab";
    }
}

namespace ModestTree.UiSchema.PublishSettingsPopup_ModelSettingsTab
{
    public static class DropTarget
    {
        public const string GlobalId = "DropTarget";
        public const string UiKey = "PublishSettingsPopup_ModelSettingsTab@DropTarget";

        public const string Dot = "Dot";
        public const string Content = "Content";
        public const string RemoveButton = "RemoveButton";
    }

    /// <summary>
    /// The only child, InputField_Input, has the same value as the ProjectDownloadProgress child of
    /// that name.
    /// </summary>
    public static class InputField
    {
        public const string GlobalId = "InputField";
        public const string UiKey = "PublishSettingsPopup_ModelSettingsTab@InputField";

        public const string InputField_Input = "InputField_Input";
    }

    /// <summary>
    /// Holds one label, five names ending in DropTarget, a load-index input field and a delete
    /// button.
    /// </summary>
    public static class ModelSettingsRow
    {
        public const string GlobalId = "ModelSettingsRow";
        public const string UiKey = "PublishSettingsPopup_ModelSettingsTab@ModelSettingsRow";

        public const string txt_label = "txt_label";
        public const string PcDropTarget = "PcDropTarget";
        public const string AndroidDropTarget = "AndroidDropTarget";
        public const string IosDropTarget = "IosDropTarget";
        public const string WebGlDropTarget = "WebGlDropTarget";
        public const string StandaloneQuestDropTarget = "StandaloneQuestDropTarget";
        public const string LoadIndexInputField = "LoadIndexInputField";
        public const string DeleteButton = "DeleteButton";
    }

    /// <summary>
    /// Holds RenderSettings, RenderAssetDropdown and ModelsList.
    /// </summary>
    public static class ModelSettingsTab
    {
        public const string GlobalId = "ModelSettingsTab";
        public const string UiKey = "PublishSettingsPopup_ModelSettingsTab@ModelSettingsTab";

        public const string RenderSettings = "RenderSettings";
        public const string RenderAssetDropdown = "RenderAssetDropdown";
        public const string ModelsList = "ModelsList";
    }
}

namespace ModestTree.UiSchema.PublishSettingsPopup_UiSettingsTab
{
    /// <summary>
    /// ObserverCategoryOptions is this tab's only child, while PresenterUiTab and SinglePlayerUiTab
    /// also have StateListToggle names.
    /// </summary>
    public static class ObserverUiTab
    {
        public const string GlobalId = "ObserverUiTab";
        public const string UiKey = "PublishSettingsPopup_UiSettingsTab@ObserverUiTab";

        public const string ObserverCategoryOptions = "ObserverCategoryOptions";
    }

    public static class OptionRowItem
    {
        public const string GlobalId = "OptionRowItem";
        public const string UiKey = "PublishSettingsPopup_UiSettingsTab@OptionRowItem";

        public const string Label = "Label";
        public const string OptionToggle = "OptionToggle";
    }

    public static class PresenterUiTab
    {
        public const string GlobalId = "PresenterUiTab";
        public const string UiKey = "PublishSettingsPopup_UiSettingsTab@PresenterUiTab";

        public const string PresenterStateListToggle = "PresenterStateListToggle";
        public const string PresenterCategoryOptions = "PresenterCategoryOptions";
    }

    public static class SinglePlayerUiTab
    {
        public const string GlobalId = "SinglePlayerUiTab";
        public const string UiKey = "PublishSettingsPopup_UiSettingsTab@SinglePlayerUiTab";

        /// <summary>
        /// SameAsPresenterToggle appears only in this tab.
        /// </summary>
        public const string SameAsPresenterToggle = "SameAsPresenterToggle";
        public const string SinglePlayerStateListToggle = "SinglePlayerStateListToggle";
        public const string SinglePlayerCategoryOptions = "SinglePlayerCategoryOptions";
    }

    /// <summary>
    /// Holds a title, a select-all toggle and an options list.
    /// </summary>
    public static class UiCategoryRow
    {
        public const string GlobalId = "UiCategoryRow";
        public const string UiKey = "PublishSettingsPopup_UiSettingsTab@UiCategoryRow";

        public const string Title = "Title";
        public const string SelectAllToggle = "SelectAllToggle";
        public const string OptionsList = "OptionsList";
    }

    /// <summary>
    /// The tab names "PresenterTab", "ObserverTab" and "SinglePlayerTab" are not the GlobalIds of
    /// the PresenterUiTab, ObserverUiTab and SinglePlayerUiTab classes, which include "Ui".
    /// </summary>
    public static class UiSettingsTab
    {
        public const string GlobalId = "UiSettingsTab";
        public const string UiKey = "PublishSettingsPopup_UiSettingsTab@UiSettingsTab";

        public const string ModeTabs = "ModeTabs";
        public const string PresenterTab = "PresenterTab";
        public const string ObserverTab = "ObserverTab";
        public const string SinglePlayerTab = "SinglePlayerTab";
    }
}

namespace ModestTree.UiSchema.QrScannerPopup
{
    /// <summary>
    /// Shares GlobalId "ColoredButton" with ProjectDownloadProgress.ColoredButton. The UiKey
    /// "QrScannerPopup@ColoredButton" is what differs.
    /// </summary>
    public static class ColoredButton
    {
        public const string GlobalId = "ColoredButton";
        public const string UiKey = "QrScannerPopup@ColoredButton";
    }

    /// <summary>
    /// The child "Image" here is just a string. It is unrelated to the PropertyControls.Image type,
    /// apart from sharing the same text as that type's GlobalId.
    /// </summary>
    public static class QrScannerPopup
    {
        public const string GlobalId = "QrScannerPopup";
        public const string UiKey = "QrScannerPopup@QrScannerPopup";

        public const string CancelScanButton = "CancelScanButton";
        public const string StartingText = "StartingText";
        public const string Target = "Target";
        public const string Image = "Image";
        /// <summary>
        /// "Background" is the same text as the Background children of several PropertyControls
        /// classes.
        /// </summary>
        public const string Background = "Background";
    }
}
