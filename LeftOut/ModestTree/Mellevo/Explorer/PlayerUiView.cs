/*
 * Builds and runs the explorer player's on-screen interface from a UI template. PopulateView
 * creates the template under a parent object and looks up its controls, colours and nested
 * registries by string key. It also creates the menu bar and the image, video, question and
 * notification preview windows, and assembles the main menu model from MainMenuItem and
 * MainMenuItemOption objects. After that, the public methods switch panels on and off, restyle
 * list and tree rows, and feed text, images and video into the preview windows, while menu choices
 * reach other code as Subject events. Tool and ToolOption describe tool list entries and their
 * option choices. PopulateView must run before any member that touches a control, colour or the
 * registry, because they all stay unset until then.
 */
using System;
using System.Collections.Generic;
using Galmelia.ExplorerPlayer.Data.Lessons;
using Galmelia.ExplorerPlayer.Multiplayer;
using UniRx;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;
using ModestTree;
using ModestTree.UnityUtil;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.Util.Async;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A plain class with no Unity base type: it owns no GameObject itself and only holds
    /// references to objects inside the template that PopulateView instantiates, so each reference
    /// is valid only after that call.
    /// </summary>
    public class PlayerUiView
    {
        /// <summary>
        /// Zenject placeholder factory: calling Create() on it asks the container for a new
        /// PlayerUiView, which fills the [Inject] constructor's factory arguments from its
        /// bindings.
        /// </summary>
        public class Factory : PlaceholderFactory<PlayerUiView>
        {
        }

        /// <summary>
        /// Holds the IUiFactory passed to the constructor; PopulateView calls Create on it with the
        /// parent's transform to get the registry that every later lookup goes through.
        /// </summary>
        public IUiFactory _uiFactory;
        public IUiFactory _menuBarUiFactory;
        /// <summary>
        /// Each of these factories is called once per PopulateView call, after the registry exists,
        /// because their Create calls need a canvas and a panel taken from the template.
        /// </summary>
        private readonly NotificationWindowView.Factory _notificationWindowFactory;
        private readonly VideoUiView.Factory _videoWindowFactory;
        private readonly ImageUiView.Factory _imageWindowFactory;
        private readonly FactsUiView.Factory _questionWindowFactory;
        private readonly MenuBar.Factory _menuBarFactory;

        /// <summary>
        /// The Custom, Expand, Animation and Part Actions constants become the OptionText of menu
        /// options built in PopulateView, so editing one of them changes the label a user sees for
        /// that option.
        /// </summary>
        public const string SlideDescription_RowText = "Slide Description";
        public const string PartsList_RowText = "Part Actions";
        public const string Questions_RowText = "Questions";
        public const string Images_RowText = "Images";
        public const string Videos_RowText = "Videos";
        public const string FreePlay_RowText = "Custom Mode";
        public const string FreePlayExpand_RowText = "Expand Mode";
        public const string FreePlayAnimation_RowText = "Animation Mode";

        /// <summary>
        /// Set by PopulateView and read by GetToolIcon; until PopulateView has run it is null and
        /// any method that reads it cannot resolve anything.
        /// </summary>
        private UiObjectRegistry _uiRegistry;

        /// <summary>
        /// The template's root control, taken from the registry right after creation and then
        /// handed to UiTemplateUtil.FillInParent through its RectTransform.
        /// </summary>
        public MgMonoControl Root { get; private set; }
        public MenuBar MenuBar { get; private set; }
        public MgMonoControl MenuBarRect { get; private set; }
        public MgButton PushToTalkButton { get; private set; }
        public MgButton ScreenshotButton { get; private set; }
        public MgImage PushToTalkIconOn { get; private set; }
        public MgImage PushToTalkIconOff { get; private set; }
        public MgMonoControl CurrentSlidePanel { get; private set; }
        public MgButton CurrentSlideButton { get; private set; }
        public MgButton NextButton { get; private set; }
        public MgButton PrevButton { get; private set; }
        public MgText SlideTitle { get; private set; }
        public MgList SlideList { get; private set; }
        public MgButton ExpandSlideListButton { get; private set; }
        public MgButton CollapseSlideListButton { get; private set; }
        /// <summary>
        /// Captured from the button's local position right after the lookup in PopulateView, so it
        /// records the starting Y before any later code moves the button.
        /// </summary>
        public float CollapseSlideListButtonOriginalY { get; private set; }
        public MgButton CurrentToolButton { get; private set; }
        public MgImage CurrentToolButtonIcon { get; private set; }
        public MgButton NextToolButton { get; private set; }
        public MgButton PreviousToolButton { get; private set; }
        public MgList ToolList { get; private set; }
        public MgButton ExpandToolListButton { get; private set; }
        public MgButton CollapseToolListButton { get; private set; }
        /// <summary>
        /// Same capture as for the slide list collapse button: the tool list collapse button's
        /// starting local Y, read once in PopulateView.
        /// </summary>
        public float CollapseToolListButtonOriginalY { get; private set; }
        public MgMonoControl ToolDetailsPanel { get; private set; }
        public MgList ToolDetailsPanelOptions { get; private set; }

        /// <summary>
        /// LeftPanel, LeftContentPanel and RightContentPanel are the containers whose active flags
        /// ContentListIsOpen reads.
        /// </summary>
        public MgMonoControl LeftPanel { get; private set; }
        public MgMonoControl LeftContentPanel { get; private set; }

        public MgText LeftContentTitleText { get; private set; }

        public MgList LeftContentList { get; private set; }

        /// <summary>
        /// Tree view of scene parts; RefreshPartListHighlights walks its Rows and
        /// SetHighlightForTreeRow restyles each one.
        /// </summary>
        public MgTreeList LeftContentTreeView { get; private set; }

        /// <summary>
        /// Found under the top-level registry key "InputField"; the expand point fields use the
        /// same key name, but inside their own nested registries.
        /// </summary>
        public MgInputField LeftContentTreeFilter { get; private set; }

        public MgMonoControl LeftContentTreeFilterPanel { get; private set; }

        public MgText NoLeftContentMessage { get; private set; }

        public MgMonoControl RightContentPanel { get; private set; }
        public MgText RightContentTitleText { get; private set; }

        public MgText RightContentText { get; private set; }
        public MgList RightContentList { get; private set; }
        public MgList RightContentPlayerList { get; private set; }

        public MgText SlideDescriptionTitle { get; private set; }
        public MgText SlideDescriptionText { get; private set; }
        public MgText NoRightContentMessage { get; private set; }
        public MgText NoSlideDescriptionMessage { get; private set; }
        /// <summary>
        /// List shown as the right panel content of the Invite Players option.
        /// </summary>
        public MgList InviteList { get; private set; }

        public MgMonoControl FreeModePanel { get; private set; }
        public MgMonoControl FreeModeExpandPanel { get; private set; }
        public MgDropdown ExpansionMethodDropdown { get; private set; }
        public MgSlider ExpansionPercentSlider { get; private set; }
        /// <summary>
        /// Panel that holds the three ExpandPoint input fields and the three ExpandAxis toggles.
        /// </summary>
        public MgMonoControl ExpandPointPanel { get; private set; }

        public MgInputField ExpandPointX { get; private set; }
        public MgInputField ExpandPointY { get; private set; }
        public MgInputField ExpandPointZ { get; private set; }
        public MgToggle ExpandAxisX { get; private set; }
        public MgToggle ExpandAxisY { get; private set; }
        public MgToggle ExpandAxisZ { get; private set; }
        public MgMonoControl FreeModeAnimationPanel { get; private set; }
        public MgDropdown AnimationDropdown { get; private set; }
        public MgDropdown AnimationPlaySpeedDropdown { get; private set; }
        public MgDropdown AnimationPlayModeDropdown { get; private set; }
        public MgSlider AnimationTimeSlider { get; private set; }

        /// <summary>
        /// Parent of two alternative option groups; UpdateUiVisibility shows the presenter group or
        /// the non-presenter group, never both at the same time.
        /// </summary>
        public MgMonoControl PartsListOptionsPanel { get; private set; }
        public MgMonoControl NonPresenterPartsListOptions { get; private set; }
        public MgMonoControl PresenterPartsListOptions { get; private set; }
        
        public MgToggle VisibilityToggle { get; private set; }
        public MgImage VisibilityIcon { get; private set; }
        public MgText VisibilityLabel { get; private set; }

        public MgToggle HighlightToggle { get; private set; }
        public MgImage HighlightIcon { get; private set; }
        public MgText HighlightLabel { get; private set; }

        public MgButton FocusButton { get; private set; }
        public MgButton NonPresenterFocusButton { get; private set; }
        public MgImage FocusIcon { get; private set; }
        public MgText FocusLabel { get; private set; }

        /// <summary>
        /// Collapsed content panel with its own expand, collapse, previous and next buttons;
        /// ClearCollapsedContent switches off the mode panels inside it but leaves this panel's own
        /// active flag alone.
        /// </summary>
        public MgMonoControl CollapsedContentPanel { get; private set; }
        public MgButton ExpandContentPanelButton { get; private set; }
        public MgButton ExpandContentPanelButton2 { get; private set; }
        public MgButton CollapseContentPanelButton { get; private set; }
        public MgButton CollapsedContentPreviousButton { get; private set; }
        public MgButton CollapsedContentNextButton { get; private set; }

        public MgMonoControl CollapsedFreePlayMode { get; private set; }
        public MgToggle CollapsedHighlightToggle { get; private set; }

        public MgMonoControl CollapsedExpandMode  { get; private set; }
        public MgSlider CollapsedExpandSlider { get; private set; }

        public MgMonoControl CollapsedAnimationMode  { get; private set; }
        public MgDropdown CollapsedAnimationDropdown { get; private set; }
        public MgToggle CollapsedAnimationPlayStateToggle { get; private set; }
        public MgImage CollapsedAnimationPlayStatePlayIcon { get; private set; }
        public MgImage CollapsedAnimationPlayStatePauseIcon { get; private set; }
        public MgText CollapsedAnimationPlayStateLabel { get; private set; }

        /// <summary>
        /// Surface tracking controls come in two sets, one for the expanded right panel and one
        /// prefixed Collapsed for the collapsed view; the image tracking controls below follow the
        /// same split.
        /// </summary>
        public MgMonoControl ArSurfaceTrackingOptions { get; private set; }
        public MgDropdown ArSurfaceTrackingModeDropdown { get; private set; }
        public MgToggle ArSurfaceTrackingEnableToggle { get; private set; }
        public MgImage ArSurfaceTrackingEnableToggleIcon { get; private set; }
        public MgToggle ArSurfaceTrackingAnchorToggle { get; private set; }
        public MgText ArSurfaceTrackingAnchorToggleLabel { get; private set; }
        public MgImage ArSurfaceTrackingAnchorToggleSetIcon { get; private set; }
        public MgImage ArSurfaceTrackingAnchorToggleRemoveIcon { get; private set; }
        public MgMonoControl CollapsedArSurfaceContentPanel { get; private set; }
        public MgDropdown CollapsedArSurfaceDropdown { get; private set; }
        public MgToggle CollapsedArSurfaceEnableToggle { get; private set; }
        public MgImage CollapsedArSurfaceEnableToggleIcon { get; private set; }
        public MgText CollapsedArSurfaceEnableToggleLabel { get; private set; }
        public MgToggle CollapsedArSurfaceAnchorToggle { get; private set; }
        public MgImage CollapsedArSurfaceAnchorToggleRemoveIcon { get; private set; }
        public MgImage CollapsedArSurfaceAnchorToggleAddIcon { get; private set; }
        public MgText CollapsedArSurfaceAnchorToggleLabel { get; private set; }

        public MgMonoControl ArImageTrackingOptions { get; private set; }
        public MgDropdown ArImageTrackingModeDropdown { get; private set; }
        public MgToggle ArImageTrackingEnableToggle { get; private set; }
        public MgImage ArImageTrackingEnableToggleIcon { get; private set; }
        public MgToggle ArImageTrackingAnchorToggle { get; private set; }
        public MgText ArImageTrackingAnchorToggleLabel { get; private set; }
        public MgImage ArImageTrackingAnchorToggleSetIcon { get; private set; }
        public MgImage ArImageTrackingAnchorToggleRemoveIcon { get; private set; }
        public MgMonoControl CollapsedArImageContentPanel { get; private set; }
        public MgDropdown CollapsedArImageDropdown { get; private set; }
        public MgToggle CollapsedArImageEnableToggle { get; private set; }
        public MgImage CollapsedArImageEnableToggleIcon { get; private set; }
        public MgText CollapsedArImageEnableToggleLabel { get; private set; }
        public MgToggle CollapsedArImageAnchorToggle { get; private set; }
        public MgImage CollapsedArImageAnchorToggleRemoveIcon { get; private set; }
        public MgImage CollapsedArImageAnchorToggleAddIcon { get; private set; }
        public MgText CollapsedArImageAnchorToggleLabel { get; private set; }

        /// <summary>
        /// Screenshot option controls, again as an expanded set and a collapsed set, looked up by
        /// separate registry keys.
        /// </summary>
        public MgMonoControl ScreenshotImageOptions { get; private set; }
        public MgToggle ScreenshotImageEnabledButtonToggle { get; private set; }
        public MgImage ScreenshotImageEnabledButtonIcon { get; private set; }
        public MgToggle ScreenshotImageIncludeUiToggle { get; private set; }
        public MgImage ScreenshotImageIncludeUiIcon { get; private set; }
        public MgMonoControl CollapsedScreenshotPanel { get; private set; }
        public MgToggle CollapsedScreenshotEnableButtonToggle { get; private set; }
        public MgImage CollapsedScreenshotEnableButtonIcon { get; private set; }
        public MgText CollapsedScreenshotEnableButtonLabel { get; private set; }
        public MgToggle CollapsedScreenshotIncludeUiToggle { get; private set; }
        public MgImage CollapsedScreenshotIncludeUiIcon { get; private set; }
        public MgText CollapsedScreenshotIncludeUiLabel { get; private set; }

        public MgMonoControl CollapsedSlideContentPanel { get; private set; }
        public MgText CollapsedSlideContentLabel { get; private set; }
        public MgDropdown CollapsedSlideContentDropdown { get; private set; }
        public MgToggle CollapsedSlideContentVisibilityToggle { get; private set; }
        public MgImage CollapsedSlideContentVisibilityToggleShowIcon { get; private set; }
        public MgImage CollapsedSlideContentVisibilityToggleHideIcon { get; private set; }
        public MgMonoControl CollapsedSlideDescription { get; private set; }
        public MgText CollapsedSlideDescriptionText { get; private set; }

        /// <summary>
        /// Colours read from the registry by key in PopulateView; the row highlight methods choose
        /// between the highlighted, default and disabled pairs to colour text and icons.
        /// </summary>
        public Color HighlightedTextColor { get; private set; }
        public Color DefaultTextColor { get; private set; }
        public Color DisabledTextColor { get; private set; }
        public Color HighlightedIconColor { get; private set; }
        public Color DefaultIconColor { get; private set; }
        public Color DisabledIconColor { get; private set; }
        public Color DefaultWindowBackgroundColor { get; private set; }

        /// <summary>
        /// Per-state toggle colours that PopulateView combines into the MgColorBlock properties
        /// further down.
        /// </summary>
        public Color ToggleDefaultNormalColor { get; private set; }
        public Color ToggleDefaultHighlightedColor { get; private set; }
        public Color ToggleDefaultPressedColor { get; private set; }
        public Color ToggleDefaultDisabledColor { get; private set; }

        public Color ToggleCheckedNormalColor { get; private set; }
        public Color ToggleCheckedHighlightedColor { get; private set; }
        public Color ToggleCheckedPressedColor { get; private set; }
        public Color ToggleCheckedDisabledColor { get; private set; }

        public Color AltCheckedNormalColor { get; private set; }
        public Color AltCheckedHighlightedColor { get; private set; }

        /// <summary>
        /// Colour blocks built in PopulateView from the individual colours; each gets a 0.1 fade
        /// duration and a colour multiplier of 1.
        /// </summary>
        public MgColorBlock ToggleDefaultColors { get; private set; }
        public MgColorBlock ToggleCheckedColors { get; private set; }
        public MgColorBlock ToggleMenuItemDefaultColors { get; private set; }
        
        /// <summary>
        /// Variants for toggles on a yellow background: the checked variant takes its normal and
        /// highlighted colours from the alternative checked colours.
        /// </summary>
        public MgColorBlock YellowBackgroundToggleDefaultColors { get; private set; }
        public MgColorBlock YellowBackgroundToggleCheckedColors { get; private set; }

        /// <summary>
        /// Parent panel for the video, image and question previews; PopulateView turns off raycast
        /// events on it.
        /// </summary>
        public MgMonoControl MenuWindowParentPanel { get; private set; }
        public MgViewport Viewport { get; private set; }
        public MgMonoControl NotificationWindowPanel { get; private set; }
        public NotificationWindowView NotificationPreview { get; private set; }
        public VideoUiView VideoPreview { get; private set; }
        public ImageUiView ImagePreview { get; private set; }
        public FactsUiView QuestionPreview { get; private set; }

        /// <summary>
        /// All seven main menu items in a fixed order set at the end of PopulateView; this is
        /// separate from the option list UpdateUiVisibility hands to the menu bar.
        /// </summary>
        public List<MainMenuItem> MainMenuItems { get; private set; }
        public MainMenuItem SlideDetailsMenuItem { get; private set; }
        public MainMenuItem FreePlayModeMenuItem { get; private set; }
        public MainMenuItem PartsListMenuItem { get; private set; }

        public MainMenuItem SettingsMenuItem { get; private set; }
        public MainMenuItem MultiplayerSettingsMenuItem { get; private set; }
        public MainMenuItem ArModeMenuItem { get; private set; }
        public MainMenuItem ScreenshotMenuItem { get; private set; }


        /// <summary>
        /// Starts as an empty list when the object is constructed, not in PopulateView, so it
        /// already exists before the view is populated.
        /// </summary>
        public List<Tool> Tools { get; private set; } = new List<Tool>();

        public MainMenuItemOption FreePlayModeCustomOption { get; private set; }
        public MainMenuItemOption FreePlayModeExpandOption { get; private set; }
        public MainMenuItemOption FreePlayModeAnimationOption { get; private set; }
        
        public MainMenuItemOption LobbyMenuItemOption { get; private set; }
        public MainMenuItemOption InviteMenuItemOption { get; private set; }
        public MainMenuItemOption PartsMenuItemOption { get; private set; }
        public MainMenuItemOption ArSurfaceModeMenuItemOption { get; private set; }
        public MainMenuItemOption ArImageModeMenuItemOption { get; private set; }
        public MainMenuItemOption ScreenshotMenuItemOption { get; private set; }

        public MainMenuItemOption QuitMenuItemOption { get; private set; }
        public MainMenuItemOption LessonsMenuItemOption { get; private set; }
        public MainMenuItemOption CameraMenuItemOption { get; private set; }
        public MainMenuItemOption VoipMenuItemOption { get; private set; }

        /// <summary>
        /// The setter replaces the whole ReactiveProperty instance rather than its value, so
        /// subscriptions made on the earlier instance stay attached to that instance. The initial
        /// instance starts at false.
        /// </summary>
        public ReactiveProperty<bool> ScreenshotButtonEnabled
        {
            get { return _screenshotButtonEnabled; }
            set { _screenshotButtonEnabled = value; }
        }

        /// <summary>
        /// Same pattern as ScreenshotButtonEnabled, but the initial instance starts at true.
        /// </summary>
        public ReactiveProperty<bool> ScreenshotIncludeUi
        {
            get { return _screenshotIncludeUi; }
            set { _screenshotIncludeUi = value; }
        }
        
        /// <summary>
        /// Reads the list's own active flag (activeSelf), so it can report true while an inactive
        /// parent keeps the list hidden; ToggleSlidesList tests activeInHierarchy instead.
        /// </summary>
        public bool SlidesListIsOpen
        {
            get
            {
                return SlideList.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// True when either the left or the right content panel has its own active flag set.
        /// </summary>
        public bool ContentListIsOpen
        {
            get { return LeftContentPanel.gameObject.activeSelf || RightContentPanel.gameObject.activeSelf; }
        }

        public bool ToolListIsOpen
        {
            get { return ToolList.gameObject.activeSelf; }
        }

        /// <summary>
        /// Both accessors work directly on the push-to-talk button's own active flag, so setting
        /// false hides the button and reading it back returns false.
        /// </summary>
        public bool IsPushtoTalkButtonVisible
        {
            get => PushToTalkButton.gameObject.activeSelf;
            set => PushToTalkButton.gameObject.SetActive(value);
        }

        /// <summary>
        /// Each of these subjects except ToolListExpanded is raised with Unit.Default by one
        /// private handler at the bottom of the class, and PopulateView stores that handler as the
        /// Action of a menu option. ToolListExpanded is raised by ExpandToolsList.
        /// </summary>
        public Subject<Unit> FreeModeSelect = new Subject<Unit>();
        public Subject<Unit> ExpandModeSelect = new Subject<Unit>();
        public Subject<Unit> AnimationModeSelect = new Subject<Unit>();
        public Subject<Unit> InvitePlayersClicked = new Subject<Unit>();
        public Subject<Unit> LessonsClicked = new Subject<Unit>();
        public Subject<Unit> LobbyClicked = new Subject<Unit>();
        public Subject<Unit> QuitClicked = new Subject<Unit>();
        public Subject<Unit> CameraClicked = new Subject<Unit>();
        public Subject<Unit> VoipClicked = new Subject<Unit>();
        public Subject<Unit> ToolListExpanded = new Subject<Unit>();
        public Subject<Unit> SurfaceTrackingModeClicked = new Subject<Unit>();
        public Subject<Unit> ImageTrackingModeClicked = new Subject<Unit>();

        /// <summary>
        /// Backing instances for the two screenshot properties above.
        /// </summary>
        ReactiveProperty<bool> _screenshotButtonEnabled = new ReactiveProperty<bool>();
        ReactiveProperty<bool> _screenshotIncludeUi = new ReactiveProperty<bool>(true);

        /// <summary>
        /// Only stores the injected factories; no UI exists until PopulateView is called with a
        /// parent object.
        /// </summary>
        [Inject]
        public PlayerUiView(
            NotificationWindowView.Factory notificationWindowFactory,
            VideoUiView.Factory videoWindowFactory,
            ImageUiView.Factory imageWindowFactory,
            FactsUiView.Factory questionWindowFactory,
            MenuBar.Factory menuBarFactory,
            IUiFactory newUIWindowViewFactory)
        {
            _notificationWindowFactory = notificationWindowFactory;
            _videoWindowFactory = videoWindowFactory;
            _imageWindowFactory = imageWindowFactory;
            _questionWindowFactory = questionWindowFactory;
            _menuBarFactory = menuBarFactory;
            _uiFactory = newUIWindowViewFactory;
        }

        /// <summary>
        /// Must be called once with the object the UI should live under. Order inside matters: the
        /// registry is created first, controls and colours are read from it, the colour blocks are
        /// derived from those colours, the preview windows need the canvas and panels, and the menu
        /// options need the panels they show.
        /// </summary>
        public void PopulateView(GameObject parent)
        {
            // Instantiates the template under the parent and keeps the returned registry, which
            // maps string keys to controls, colours, sprites and nested registries.
            _uiRegistry = _uiFactory.Create(parent.transform);
            Root = _uiRegistry.GetRoot<MgMonoControl>();
            UiTemplateUtil.FillInParent(_uiRegistry.GetRoot<MgMonoControl>().RectTransform);

            

            // The menu bar is created by its own factory inside the "MenuBar" slot's transform, so
            // it becomes a child of that slot rather than part of the template.
            MenuBarRect = _uiRegistry.Get<MgMonoControl>("MenuBar");
            MenuBar = _menuBarFactory.Create(MenuBarRect.transform);
            PushToTalkButton = _uiRegistry.Get<MgButton>("PushToTalkButton");
            ScreenshotButton = _uiRegistry.Get<MgButton>("ScreenshotButton");
            PushToTalkIconOn = _uiRegistry.Get<MgImage>("PushToTalkOnIcon");
            PushToTalkIconOff = _uiRegistry.Get<MgImage>("PushToTalkOffIcon");

            CurrentSlidePanel = _uiRegistry.Get<MgMonoControl>("CurrentSlide");
            CurrentSlideButton = _uiRegistry.Get<MgButton>("CurrentSlideButton");
            SlideTitle = _uiRegistry.Get<MgText>("SlideTitle");
            NextButton = _uiRegistry.Get<MgButton>("NextSlide");
            PrevButton = _uiRegistry.Get<MgButton>("PreviousSlide");
            ExpandSlideListButton = _uiRegistry.Get<MgButton>("SlideListExpandButton");
            CollapseSlideListButton = _uiRegistry.Get<MgButton>("SlideListCollapseButton");
            // Read immediately after the lookup so the value is the template's own starting
            // position.
            CollapseSlideListButtonOriginalY = CollapseSlideListButton.RectTransform.localPosition.y;

            SlideList = _uiRegistry.Get<MgList>("SlideList");
            // Both the slide list and the tool list have their layout set in code here rather than
            // taken from the template.
            SlideList.ListLayout = MgList.Layout.UPPER_LEFT_TO_LOWER_RIGHT;

            CurrentToolButton = _uiRegistry.Get<MgButton>("CurrentToolButton");
            CurrentToolButtonIcon = _uiRegistry.Get<MgImage>("CurrentToolIcon");
            NextToolButton = _uiRegistry.Get<MgButton>("NextTool");
            PreviousToolButton = _uiRegistry.Get<MgButton>("PreviousTool");
            ExpandToolListButton = _uiRegistry.Get<MgButton>("ToolListExpandButton");
            CollapseToolListButton = _uiRegistry.Get<MgButton>("ToolListCollapseButton");
            CollapseToolListButtonOriginalY = CollapseToolListButton.RectTransform.localPosition.y;
            ToolList = _uiRegistry.Get<MgList>("ToolList");
            ToolList.ListLayout = MgList.Layout.UPPER_LEFT_TO_LOWER_RIGHT;
            ToolDetailsPanel = _uiRegistry.Get<MgMonoControl>("ToolDetailPanel");
            ToolDetailsPanelOptions = _uiRegistry.Get<MgList>("ToolDetailOptionList");

            LeftPanel = _uiRegistry.Get<MgMonoControl>("LeftPanel");
            LeftContentPanel = _uiRegistry.Get<MgMonoControl>("LeftContentPanel");
            LeftContentTitleText = _uiRegistry.Get<MgText>("LeftContentPanelTitle");
            LeftContentList = _uiRegistry.Get<MgList>("LeftContentList");
            LeftContentTreeView = _uiRegistry.Get<MgTreeList>("LeftContentTreeView");
            LeftContentTreeFilter = _uiRegistry.Get<MgInputField>("InputField");
            LeftContentTreeFilterPanel = _uiRegistry.Get<MgMonoControl>("PartFilterPanel");
            NoLeftContentMessage = _uiRegistry.Get<MgText>("NoLeftContentMessage");

            RightContentPanel = _uiRegistry.Get<MgMonoControl>("RightContentPanel");
            RightContentTitleText = _uiRegistry.Get<MgText>("RightContentPanelTitle");
            RightContentText = _uiRegistry.Get<MgText>("FullPanelText");
            RightContentList = _uiRegistry.Get<MgList>("FullPanelList");
            RightContentPlayerList = _uiRegistry.Get<MgList>("PlayerList");
            SlideDescriptionTitle = _uiRegistry.Get<MgText>("SlideDescriptionTitle");
            SlideDescriptionText = _uiRegistry.Get<MgText>("SlideDescription");
            NoRightContentMessage = _uiRegistry.Get<MgText>("NoRightContentMessage");
            NoSlideDescriptionMessage = _uiRegistry.Get<MgText>("NoSlideDescription");
            InviteList = _uiRegistry.Get<MgList>("InviteList");

            FreeModePanel = _uiRegistry.Get<MgMonoControl>("FreePlayModeOptions");
            CollapsedFreePlayMode = _uiRegistry.Get<MgMonoControl>("CollapsedFreePlayMode");

            FreeModeExpandPanel = _uiRegistry.Get<MgMonoControl>("FreeExpandModeOptions");
            CollapsedExpandMode = _uiRegistry.Get<MgMonoControl>("CollapsedExpandMode");

            FreeModeAnimationPanel = _uiRegistry.Get<MgMonoControl>("FreeAnimationModeOptions");
            CollapsedAnimationMode = _uiRegistry.Get<MgMonoControl>("CollapsedAnimationMode");

            AnimationDropdown = _uiRegistry.Get<MgDropdown>("AnimationDropdown");
            CollapsedAnimationDropdown = _uiRegistry.Get<MgDropdown>("CollapsedAnimationDropdown");

            AnimationPlayModeDropdown = _uiRegistry.Get<MgDropdown>("AnimationPlayModeDropdown");
            AnimationPlaySpeedDropdown = _uiRegistry.Get<MgDropdown>("AnimationPlaySpeedDropdown");
            AnimationTimeSlider = _uiRegistry.Get<MgSlider>("AnimationTimeSlider");
            CollapsedAnimationPlayStateToggle = _uiRegistry.Get<MgToggle>("AnimationPlayStateButton");
            CollapsedAnimationPlayStatePlayIcon = _uiRegistry.Get<MgImage>("AnimationPlayStateButtonPlayIcon");
            CollapsedAnimationPlayStatePauseIcon = _uiRegistry.Get<MgImage>("AnimationPlayStateButtonPauseIcon");
            CollapsedAnimationPlayStateLabel = _uiRegistry.Get<MgText>("AnimationPlayStateLabel");

            ExpansionPercentSlider = _uiRegistry.Get<MgSlider>("ExpandPercentSlider");
            CollapsedExpandSlider = _uiRegistry.Get<MgSlider>("CollapsedExpandSlider");
            ExpansionMethodDropdown = _uiRegistry.Get<MgDropdown>("ExpandMethodDropdown");

            ExpandPointPanel = _uiRegistry.Get<MgMonoControl>("ExpandPointPanel");
            // Two-level lookup: "ExpandPointX" resolves to a nested UiObjectRegistry, and
            // "InputField" is resolved inside that one, so each axis gets its own field even
            // though the key name repeats.
            ExpandPointX = _uiRegistry.Get<UiObjectRegistry>("ExpandPointX").Get<MgInputField>("InputField");
            ExpandPointY = _uiRegistry.Get<UiObjectRegistry>("ExpandPointY").Get<MgInputField>("InputField");
            ExpandPointZ = _uiRegistry.Get<UiObjectRegistry>("ExpandPointZ").Get<MgInputField>("InputField");
            ExpandAxisX = _uiRegistry.Get<MgToggle>("ExpandAxisX");
            ExpandAxisY = _uiRegistry.Get<MgToggle>("ExpandAxisY");
            ExpandAxisZ = _uiRegistry.Get<MgToggle>("ExpandAxisZ");

            PartsListOptionsPanel = _uiRegistry.Get<MgMonoControl>("PartsListOptions");
            NonPresenterPartsListOptions = _uiRegistry.Get<MgMonoControl>("NonPresenterPartsListOptions");
            PresenterPartsListOptions = _uiRegistry.Get<MgMonoControl>("PresenterPartsListOptions");

            VisibilityToggle = _uiRegistry.Get<MgToggle>("VisibilityToggle");
            VisibilityIcon = _uiRegistry.Get<MgImage>("visibilityIcon");
            VisibilityLabel = _uiRegistry.Get<MgText>("visibilityLabel");

            HighlightToggle = _uiRegistry.Get<MgToggle>("HighlightToggle");
            HighlightIcon = _uiRegistry.Get<MgImage>("highlightIcon");
            HighlightLabel = _uiRegistry.Get<MgText>("highlightLabel");

            FocusButton = _uiRegistry.Get<MgButton>("FocusButton");
            NonPresenterFocusButton = _uiRegistry.Get<MgButton>("NonPresenterFocusButton");
            FocusIcon = _uiRegistry.Get<MgImage>("focusIcon");
            FocusLabel = _uiRegistry.Get<MgText>("focusLlabel");

            CollapsedSlideContentPanel = _uiRegistry.Get<MgMonoControl>("CollapsedSlideContent");
            CollapsedSlideContentLabel = _uiRegistry.Get<MgText>("CollapsedSlideContentlText");
            CollapsedSlideContentDropdown = _uiRegistry.Get<MgDropdown>("CollapsedSlideContentDropdown");
            CollapsedSlideContentVisibilityToggle =
                _uiRegistry.Get<MgToggle>("CollapsedSlideContentVisibilityToggle");
            CollapsedSlideContentVisibilityToggleShowIcon =
                _uiRegistry.Get<MgImage>("CollapsedSlideContentVisibilityToggleShowIcon");
            CollapsedSlideContentVisibilityToggleHideIcon =
                _uiRegistry.Get<MgImage>("CollapsedSlideContentVisibilityToggleHideIcon");
            CollapsedSlideDescription = _uiRegistry.Get<MgMonoControl>("CollapsedSlideDescription");
            CollapsedSlideDescriptionText = _uiRegistry.Get<MgText>("CollapsedSlideDescriptionText");

            CollapsedContentPanel = _uiRegistry.Get<MgMonoControl>("ContentCollapsed");
            ExpandContentPanelButton = _uiRegistry.Get<MgButton>("ContentExpandButton");
            ExpandContentPanelButton2 = _uiRegistry.Get<MgButton>("ContentExpandButton2");
            CollapseContentPanelButton = _uiRegistry.Get<MgButton>("ContentCollapseButton");
            CollapsedContentPreviousButton = _uiRegistry.Get<MgButton>("CollapsedContentPreviousButton");
            CollapsedContentNextButton = _uiRegistry.Get<MgButton>("CollapsedContentNextButton");

            ArSurfaceTrackingOptions = _uiRegistry.Get<MgMonoControl>("ArSurfaceTrackingOptions");
            ArSurfaceTrackingModeDropdown = _uiRegistry.Get<MgDropdown>("ArSurfaceTrackingModeDropdown");
            ArSurfaceTrackingEnableToggle = _uiRegistry.Get<MgToggle>("ArSurfaceTrackingEnableToggle");
            ArSurfaceTrackingEnableToggleIcon = _uiRegistry.Get<MgImage>("ArSurfaceTrackingEnableToggleIcon");
            ArSurfaceTrackingAnchorToggle = _uiRegistry.Get<MgToggle>("ArSurfaceTrackingAnchorToggle");
            ArSurfaceTrackingAnchorToggleLabel = _uiRegistry.Get<MgText>("ArSurfaceTrackingAnchorToggleLabel");
            ArSurfaceTrackingAnchorToggleSetIcon = _uiRegistry.Get<MgImage>("ArSurfaceTrackingAnchorToggleSetIcon");
            ArSurfaceTrackingAnchorToggleRemoveIcon =
                _uiRegistry.Get<MgImage>("ArSurfaceTrackingAnchorToggleRemoveIcon");

            CollapsedArSurfaceContentPanel = _uiRegistry.Get<MgMonoControl>("CollapsedArSurfaceMode");
            CollapsedArSurfaceEnableToggle = _uiRegistry.Get<MgToggle>("CollapsedArSurfaceEnableToggle");
            CollapsedArSurfaceEnableToggleIcon = _uiRegistry.Get<MgImage>("CollapsedArSurfaceEnableToggleIcon");
            CollapsedArSurfaceEnableToggleLabel = _uiRegistry.Get<MgText>("CollapsedArSurfaceEnableToggleLabel");
            CollapsedArSurfaceAnchorToggle = _uiRegistry.Get<MgToggle>("CollapsedArSurfaceAnchorToggle");
            CollapsedArSurfaceAnchorToggleRemoveIcon =
                _uiRegistry.Get<MgImage>("CollapsedArSurfaceAnchorToggleRemoveIcon");
            CollapsedArSurfaceAnchorToggleAddIcon = _uiRegistry.Get<MgImage>("CollapsedArSurfaceAnchorToggleAddIcon");
            CollapsedArSurfaceAnchorToggleLabel = _uiRegistry.Get<MgText>("CollapsedArSurfaceAnchorToggleLabel");
            CollapsedArSurfaceDropdown = _uiRegistry.Get<MgDropdown>("CollapsedArSurfaceDropdown");

            ArImageTrackingOptions = _uiRegistry.Get<MgMonoControl>("ArImageTrackingOptions");
            ArImageTrackingModeDropdown = _uiRegistry.Get<MgDropdown>("ArImageTrackingModeDropdown");
            ArImageTrackingEnableToggle = _uiRegistry.Get<MgToggle>("ArImageTrackingEnableToggle");
            ArImageTrackingEnableToggleIcon = _uiRegistry.Get<MgImage>("ArImageTrackingEnableToggleIcon");
            ArImageTrackingAnchorToggle = _uiRegistry.Get<MgToggle>("ArImageTrackingAnchorToggle");
            ArImageTrackingAnchorToggleLabel = _uiRegistry.Get<MgText>("ArImageTrackingAnchorToggleLabel");
            ArImageTrackingAnchorToggleSetIcon = _uiRegistry.Get<MgImage>("ArImageTrackingAnchorToggleSetIcon");
            ArImageTrackingAnchorToggleRemoveIcon =
                _uiRegistry.Get<MgImage>("ArImageTrackingAnchorToggleRemoveIcon");

            CollapsedArImageContentPanel = _uiRegistry.Get<MgMonoControl>("CollapsedArImageMode");
            CollapsedArImageEnableToggle = _uiRegistry.Get<MgToggle>("CollapsedArImageEnableToggle");
            CollapsedArImageEnableToggleIcon = _uiRegistry.Get<MgImage>("CollapsedArImageEnableToggleIcon");
            CollapsedArImageEnableToggleLabel = _uiRegistry.Get<MgText>("CollapsedArImageEnableToggleLabel");
            CollapsedArImageAnchorToggle = _uiRegistry.Get<MgToggle>("CollapsedArImageAnchorToggle");
            CollapsedArImageAnchorToggleRemoveIcon =
                _uiRegistry.Get<MgImage>("CollapsedArImageAnchorToggleRemoveIcon");
            CollapsedArImageAnchorToggleAddIcon = _uiRegistry.Get<MgImage>("CollapsedArImageAnchorToggleAddIcon");
            CollapsedArImageAnchorToggleLabel = _uiRegistry.Get<MgText>("CollapsedArImageAnchorToggleLabel");
            CollapsedArImageDropdown = _uiRegistry.Get<MgDropdown>("CollapsedArImageDropdown");

            ScreenshotImageOptions = _uiRegistry.Get<MgMonoControl>("ScreenshotImageOptions");
            ScreenshotImageEnabledButtonToggle = _uiRegistry.Get<MgToggle>("ScreenshotImageEnableButtonToggle");
            ScreenshotImageEnabledButtonIcon = _uiRegistry.Get<MgImage>("ScreenshotImageEnableButtonIcon");
            ScreenshotImageIncludeUiToggle = _uiRegistry.Get<MgToggle>("ScreenshotImageIncludeUiToggle");
            ScreenshotImageIncludeUiIcon = _uiRegistry.Get<MgImage>("ScreenshotImageIncludeUiIcon");
            CollapsedScreenshotPanel = _uiRegistry.Get<MgMonoControl>("CollapsedScreenshot");
            CollapsedScreenshotEnableButtonToggle = _uiRegistry.Get<MgToggle>("CollapsedScreenshotEnableButtonToggle");
            CollapsedScreenshotEnableButtonIcon = _uiRegistry.Get<MgImage>("CollapsedScreenshotEnableButtonIcon");
            CollapsedScreenshotEnableButtonLabel = _uiRegistry.Get<MgText>("CollapsedScreenshotEnableButtonLabel");
            CollapsedScreenshotIncludeUiToggle = _uiRegistry.Get<MgToggle>("CollapsedScreenshotIncludeUiToggle");
            CollapsedScreenshotIncludeUiIcon = _uiRegistry.Get<MgImage>("CollapsedScreenshotIncludeUiIcon");
            CollapsedScreenshotIncludeUiLabel = _uiRegistry.Get<MgText>("CollapsedScreenshotIncludeUiLabel");

            // Colours live in the template registry under string keys, so the palette comes from
            // the template and these lines only copy the values out.
            HighlightedTextColor = _uiRegistry.Get<Color>("HighlightedText");
            DefaultTextColor = _uiRegistry.Get<Color>("DefaultText");
            DisabledTextColor = _uiRegistry.Get<Color>("DisabledText");
            HighlightedIconColor = _uiRegistry.Get<Color>("HighlightedIcon");
            DefaultIconColor = _uiRegistry.Get<Color>("DefaultIcon");
            DisabledIconColor = _uiRegistry.Get<Color>("DisabledIcon");

            ToggleDefaultNormalColor = _uiRegistry.Get<Color>("defaultnormal");
            ToggleDefaultHighlightedColor = _uiRegistry.Get<Color>("defaulthighlighted");
            ToggleDefaultPressedColor = _uiRegistry.Get<Color>("defaultpressed");
            ToggleDefaultDisabledColor = _uiRegistry.Get<Color>("defaultdisabled");

            ToggleCheckedNormalColor = _uiRegistry.Get<Color>("checkednormal");
            ToggleCheckedHighlightedColor = _uiRegistry.Get<Color>("checkedhighlighted");
            ToggleCheckedPressedColor = _uiRegistry.Get<Color>("checkedpressed");
            ToggleCheckedDisabledColor = _uiRegistry.Get<Color>("checkeddisabled");

            AltCheckedNormalColor = _uiRegistry.Get<Color>("AlternativeCheckedNormal");
            AltCheckedHighlightedColor = _uiRegistry.Get<Color>("AlternativeCheckedHighlighted");

            // Each block is copied into a local, edited field by field and written back through
            // the private setter; the new values are stored only by that final assignment.
            var toggleDefaultColors = ToggleDefaultColors;
            toggleDefaultColors.normalColor = ToggleDefaultNormalColor;
            toggleDefaultColors.highlightedColor = ToggleDefaultHighlightedColor;
            toggleDefaultColors.pressedColor = ToggleDefaultPressedColor;
            toggleDefaultColors.disabledColor = ToggleDefaultDisabledColor;
            toggleDefaultColors.fadeDuration = 0.1f;
            toggleDefaultColors.colorMultiplier = 1.0f;
            ToggleDefaultColors = toggleDefaultColors;

            var toggleCheckedColors = ToggleCheckedColors;
            toggleCheckedColors.normalColor = ToggleCheckedNormalColor;
            toggleCheckedColors.highlightedColor = ToggleCheckedHighlightedColor;
            toggleCheckedColors.pressedColor = ToggleCheckedPressedColor;
            toggleCheckedColors.disabledColor = ToggleCheckedDisabledColor;
            toggleCheckedColors.fadeDuration = 0.1f;
            toggleCheckedColors.colorMultiplier = 1.0f;
            ToggleCheckedColors = toggleCheckedColors;

            // Menu item toggles use the window background colour for the normal and disabled
            // states and the default toggle normal colour for the highlighted state.
            var toggleMenuItemDefaultColors = ToggleMenuItemDefaultColors;
            toggleMenuItemDefaultColors.normalColor = DefaultWindowBackgroundColor;
            toggleMenuItemDefaultColors.highlightedColor = ToggleDefaultNormalColor;
            toggleMenuItemDefaultColors.pressedColor = ToggleDefaultPressedColor;
            toggleMenuItemDefaultColors.disabledColor = DefaultWindowBackgroundColor;
            toggleMenuItemDefaultColors.fadeDuration = 0.1f;
            toggleMenuItemDefaultColors.colorMultiplier = 1.0f;
            ToggleMenuItemDefaultColors = toggleMenuItemDefaultColors;

            // Same as the default toggle block except that pressing shows the checked highlighted
            // colour.
            var yellowBackgroundToggleDefaultColors = YellowBackgroundToggleDefaultColors;
            yellowBackgroundToggleDefaultColors.normalColor = ToggleDefaultNormalColor;
            yellowBackgroundToggleDefaultColors.highlightedColor = ToggleDefaultHighlightedColor;
            yellowBackgroundToggleDefaultColors.pressedColor = ToggleCheckedHighlightedColor;
            yellowBackgroundToggleDefaultColors.disabledColor = ToggleDefaultDisabledColor;
            yellowBackgroundToggleDefaultColors.fadeDuration = 0.1f;
            yellowBackgroundToggleDefaultColors.colorMultiplier = 1.0f;
            YellowBackgroundToggleDefaultColors = yellowBackgroundToggleDefaultColors;

            // Normal and highlighted states come from the alternative checked colours, while
            // pressing shows the standard checked normal colour.
            var yellowBackgroundToggleCheckedColors = YellowBackgroundToggleCheckedColors;
            yellowBackgroundToggleCheckedColors.normalColor = AltCheckedNormalColor;
            yellowBackgroundToggleCheckedColors.highlightedColor = AltCheckedHighlightedColor;
            yellowBackgroundToggleCheckedColors.pressedColor = ToggleCheckedNormalColor;
            yellowBackgroundToggleCheckedColors.disabledColor = ToggleCheckedDisabledColor;
            yellowBackgroundToggleCheckedColors.fadeDuration = 0.1f;
            yellowBackgroundToggleCheckedColors.colorMultiplier = 1.0f;
            YellowBackgroundToggleCheckedColors = yellowBackgroundToggleCheckedColors;

            // The canvas is found by searching upward from the parent; the same canvas is passed
            // to all four preview factories.
            var canvas = parent.transform.GetComponentInParent<MgCanvas>();
            MenuWindowParentPanel = _uiRegistry.Get<MgMonoControl>("MenuWindowParent");
            // The video, image and question previews share MenuWindowParent as their parent, and
            // each Show method hides all three before opening one.
            VideoPreview = _videoWindowFactory.Create(canvas, MenuWindowParentPanel.RectTransform);
            ImagePreview = _imageWindowFactory.Create(canvas, MenuWindowParentPanel.RectTransform);
            QuestionPreview = _questionWindowFactory.Create(canvas, MenuWindowParentPanel.RectTransform);

            // This UI is not interactable from MGUI so interactions need to be passed through to the underlying windows
            MenuWindowParentPanel.UseRaycastEvent = false;
            // GetComponent returns null when the panel carries no MgImage, hence the check; when
            // one is present its raycast flag is turned off as well.
            var menuWindowParentPanelGraphic = MenuWindowParentPanel.GetComponent<MgImage>();
            if (menuWindowParentPanelGraphic != null)
            {
                menuWindowParentPanelGraphic.UseRaycastEvent = false;
            }

            NotificationWindowPanel = _uiRegistry.Get<MgMonoControl>("NotificationWindowContent");
            // Unlike the other previews, the notification window goes under its own
            // "NotificationWindowContent" panel.
            NotificationPreview = _notificationWindowFactory.Create(canvas, NotificationWindowPanel.RectTransform);

            // The MgViewport is added at run time to the object found under "Viewport" rather than
            // looked up, and it is then given a white colour.
            Viewport = _uiRegistry.Get<MgMonoControl>("Viewport").gameObject.AddComponent<MgViewport>();

            Viewport.color = Color.white;

            // Each option pairs a label with the panel shown in the right content area, the panel
            // used in the collapsed view and the handler that raises its subject.
            FreePlayModeCustomOption = new MainMenuItemOption()
            {
                OptionText = FreePlay_RowText,
                RightPanelContent = FreeModePanel,
                CollapsedContent = CollapsedFreePlayMode,
                Action = OnFreeModeClicked,
            };

            FreePlayModeExpandOption = new MainMenuItemOption()
            {
                OptionText = FreePlayExpand_RowText,
                RightPanelContent = FreeModeExpandPanel,
                CollapsedContent = CollapsedExpandMode,
                Action = OnExpandModeClicked,
            };

            FreePlayModeAnimationOption = new MainMenuItemOption()
            {
                OptionText = FreePlayAnimation_RowText,
                RightPanelContent = FreeModeAnimationPanel,
                CollapsedContent = CollapsedAnimationMode,
                Action = OnAnimationModeClicked,
            };

            // Lobby sets PresenterOnly to false explicitly, while Invite Players and Lessons set
            // it to true; every option that leaves it out keeps the default false.
            LobbyMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Lobby",
                RightPanelContent = RightContentPlayerList,
                Action = OnLobbyClicked,
                PresenterOnly = false,
            };

            InviteMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Invite Players",
                RightPanelContent = InviteList,
                Action = OnInvitePlayersClicked,
                PresenterOnly = true,
            };
            
            // Quit, Lessons, Camera and Voice all use RightContentList as their right panel
            // content, so they share one list control.
            QuitMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Quit",
                RightPanelContent = RightContentList,
                Action = OnQuitClicked,
            };

            LessonsMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Lessons",
                RightPanelContent = RightContentList,
                Action = OnLessonsClicked,
                PresenterOnly = true,
            };

            CameraMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Camera",
                RightPanelContent = RightContentList,
                Action = OnCameraClicked,
            };

            VoipMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Voice",
                RightPanelContent = RightContentList,
                Action = OnVoipClicked,
            };

            // No Action and no CollapsedContent are set, so both fields stay null on this option.
            PartsMenuItemOption = new MainMenuItemOption()
            {
                OptionText = PartsList_RowText,
                RightPanelContent = PartsListOptionsPanel,
            };

            // The surface and image tracking options each raise their own subject when chosen.
            ArSurfaceModeMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Surface tracking",
                RightPanelContent = ArSurfaceTrackingOptions,
                CollapsedContent = CollapsedArSurfaceContentPanel,
                Action = OnSurfaceTrackingModeClicked,
            };
            
            ArImageModeMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Image tracking",
                RightPanelContent = ArImageTrackingOptions,
                CollapsedContent = CollapsedArImageContentPanel,
                Action = OnImageTrackingModeClicked,
            };

            // Screenshot option with a right panel and a collapsed panel but no Action.
            ScreenshotMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Image",
                RightPanelContent = ScreenshotImageOptions,
                CollapsedContent = CollapsedScreenshotPanel,
            };

            // No options are passed, so the params array is empty and this item's
            // LeftContentOptions is an empty list.
            SlideDetailsMenuItem = new MainMenuItem(
                MenuBar.MenuOption.StateDetails
                , MenuBar.MenuOptionName(MenuBar.MenuOption.StateDetails)
                );

            // The Modes item holds the three free play options in the order Custom, Expand,
            // Animation.
            FreePlayModeMenuItem = new MainMenuItem(
                MenuBar.MenuOption.Modes
                , MenuBar.MenuOptionName(MenuBar.MenuOption.Modes)
                , FreePlayModeCustomOption
                , FreePlayModeExpandOption
                , FreePlayModeAnimationOption);

            // This item builds a new option instance with the same text and panel as
            // PartsMenuItemOption rather than reusing that property.
            PartsListMenuItem = new MainMenuItem(
                MenuBar.MenuOption.PartsList
                , MenuBar.MenuOptionName(MenuBar.MenuOption.PartsList)
                , new MainMenuItemOption
                {
                    OptionText = PartsList_RowText,
                    RightPanelContent = PartsListOptionsPanel
                }
              );

            // The Settings options are listed in the order Quit, Lessons, Camera, Voice.
            SettingsMenuItem = new MainMenuItem
            (
                MenuBar.MenuOption.Settings
                , MenuBar.MenuOptionName(MenuBar.MenuOption.Settings)
                , QuitMenuItemOption
                , LessonsMenuItemOption
                , CameraMenuItemOption
                , VoipMenuItemOption
            );

            // Invite Players comes before Lobby.
            MultiplayerSettingsMenuItem = new MainMenuItem
            (
                MenuBar.MenuOption.Multiplayer
                , MenuBar.MenuOptionName(MenuBar.MenuOption.Multiplayer)
                , InviteMenuItemOption
                , LobbyMenuItemOption
            );

            // The AR item holds only the surface tracking option.
            ArModeMenuItem = new MainMenuItem
            (
                MenuBar.MenuOption.AR
                , MenuBar.MenuOptionName(MenuBar.MenuOption.AR)
                , ArSurfaceModeMenuItemOption
            );

            ScreenshotMenuItem = new MainMenuItem
            (
                MenuBar.MenuOption.Screenshot
                , MenuBar.MenuOptionName(MenuBar.MenuOption.Screenshot)
                , ScreenshotMenuItemOption
            );

            // The list follows the order the items were declared: slide details, modes, parts
            // list, settings, multiplayer, AR, screenshot.
            MainMenuItems = new List<MainMenuItem>
            {
                SlideDetailsMenuItem,
                FreePlayModeMenuItem,
                PartsListMenuItem,
                SettingsMenuItem,
                MultiplayerSettingsMenuItem,
                ArModeMenuItem,
                ScreenshotMenuItem,
            };
        }

        /// <summary>
        /// Resolves a sprite from the template registry using the tool id as the key, so it works
        /// only after PopulateView has set _uiRegistry.
        /// </summary>
        public Sprite GetToolIcon(string id)
        {
            return _uiRegistry.Get<Sprite>(id);
        }

        /// <summary>
        /// Applies role and capability flags. For example, a presenter without AR support in single
        /// player gets the current slide panel, the collapsed slide list, presenter part options,
        /// preview close buttons, and the menu option list StateDetails, Modes, Screenshot,
        /// Separator, PartsList, Settings. An observer with AR in multiplayer gets AR, Screenshot,
        /// Separator, PartsList, Settings, Multiplayer.
        /// </summary>
        public void UpdateUiVisibility(bool isPresenter, bool arSupported, bool isMultiplayer)
        {
            CurrentSlidePanel.gameObject.SetActive(isPresenter);
            // A presenter gets the slide list in its collapsed state with only the expand button
            // showing; an observer gets the list and both of its buttons hidden.
            UpdateSlidesList(isPresenter);
            PresenterPartsListOptions.gameObject.SetActive(isPresenter);
            NonPresenterPartsListOptions.gameObject.SetActive(!isPresenter);

            // Only a presenter gets close buttons on the three previews.
            VideoPreview.ShowCloseButton = isPresenter;
            ImagePreview.ShowCloseButton = isPresenter;
            QuestionPreview.ShowCloseButton = isPresenter;

            MenuBar.IsArEnabled = arSupported;

            // Options are appended in a fixed order and the finished list replaces the menu bar's
            // contents in one PopulateMenuBar call.
            List<MenuBar.MenuOption> menuOptions = new List<MenuBar.MenuOption>();

            if (isPresenter)
            {
                menuOptions.Add(MenuBar.MenuOption.StateDetails);
                menuOptions.Add(MenuBar.MenuOption.Modes);
            }

            if (arSupported)
            {
                menuOptions.Add(MenuBar.MenuOption.AR);
            }

            // Screenshot, the separator, PartsList and Settings are added in every case.
            menuOptions.Add(MenuBar.MenuOption.Screenshot);

            // separator
            menuOptions.Add(MenuBar.MenuOption.Separator);

            menuOptions.Add(MenuBar.MenuOption.PartsList);

            menuOptions.Add(MenuBar.MenuOption.Settings);

            // When present, Multiplayer is always the last option.
            if (isMultiplayer)
            {
                menuOptions.Add(MenuBar.MenuOption.Multiplayer);
            }

            MenuBar.PopulateMenuBar(menuOptions);
        }

        /// <summary>
        /// True does not open the list: it puts it into the collapsed state with the expand button
        /// showing, while false hides the list and both buttons.
        /// </summary>
        public void UpdateSlidesList(bool active)
        {
            if (active)
            {
                CollapseSlidesList();
            }
            else
            {
                HideSlidesList();
            }
        }

        /// <summary>
        /// Unlike CollapseSlidesList, this also hides the expand button.
        /// </summary>
        public void HideSlidesList()
        {
            SlideList.gameObject.SetActive(false);
            ExpandSlideListButton.gameObject.SetActive(false);
            CollapseSlideListButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Calls Hide on all three previews; ShowImage, ShowVideo and ShowQuestion each start with
        /// this so that only one preview ends up open.
        /// </summary>
        public void HidePreviewWindows()
        {
            VideoPreview.Hide();
            ImagePreview.Hide();
            QuestionPreview.Hide();
        }

        /// <summary>
        /// Switches off the eight collapsed mode panels: free play, animation, expand, slide
        /// content, slide description, AR surface, AR image and screenshot. The collapsed content
        /// container itself keeps its current state.
        /// </summary>
        public void ClearCollapsedContent()
        {
            CollapsedFreePlayMode.gameObject.SetActive(false);
            CollapsedAnimationMode.gameObject.SetActive(false);
            CollapsedExpandMode.gameObject.SetActive(false);
            CollapsedSlideContentPanel.gameObject.SetActive(false);
            CollapsedSlideDescription.gameObject.SetActive(false);
            CollapsedArSurfaceContentPanel.gameObject.SetActive(false);
            CollapsedArImageContentPanel.gameObject.SetActive(false);
            CollapsedScreenshotPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Tests activeInHierarchy, so a list that is set active but sits under an inactive parent
        /// counts as closed and gets expanded.
        /// </summary>
        public void ToggleSlidesList()
        {
            if (SlideList.gameObject.activeInHierarchy)
            {
                CollapseSlidesList();
            }
            else
            {
                ExpandSlidesList();
            }
        }

        public void CollapseSlidesList()
        {
            SlideList.gameObject.SetActive(false);
            ExpandSlideListButton.gameObject.SetActive(true);
            CollapseSlideListButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// The tool details panel is hidden first, so collapsing the tool list also closes any open
        /// option panel.
        /// </summary>
        public void CollapseToolsList()
        {
            HideToolDetailsPanel();
            ToolList.gameObject.SetActive(false);
            ExpandToolListButton.gameObject.SetActive(true);
            CollapseToolListButton.gameObject.SetActive(false);
        }

        public void ShowToolDetailsPanel()
        {
            ToolDetailsPanel.gameObject.SetActive(true);
        }

        public void HideToolDetailsPanel()
        {
            ToolDetailsPanel.gameObject.SetActive(false);
        }

        public void ExpandSlidesList()
        {
            SlideList.gameObject.SetActive(true);
            ExpandSlideListButton.gameObject.SetActive(false);
            CollapseSlideListButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// The event fires only after the list and buttons have switched, so subscribers see the
        /// expanded state.
        /// </summary>
        public void ExpandToolsList()
        {
            ToolList.gameObject.SetActive(true);
            ExpandToolListButton.gameObject.SetActive(false);
            CollapseToolListButton.gameObject.SetActive(true);
            this.ToolListExpanded.OnNext(Unit.Default);
        }

        /// <summary>
        /// Writes into the image preview's content text, not the question preview's. A null
        /// exception clears the text; otherwise the message is prefixed with three newlines.
        /// </summary>
        public void SetText(Exception loadException)
        {
            if (loadException != null)
            {
                ImagePreview.Content.text = "\n\n\n" + loadException.Message;
            }
            else
            {
                ImagePreview.Content.text = null;
            }
        }

        /// <summary>
        /// Only null clears the text. An empty string still gets the prefix, giving three newlines
        /// and nothing else, and "Not found" becomes "\n\n\nNot found".
        /// </summary>
        public void SetText(string text)
        {
            if (text != null)
            {
                ImagePreview.Content.text = "\n\n\n" + text;
            }
            else
            {
                ImagePreview.Content.text = null;
            }
        }

        /// <summary>
        /// Hides every preview, then activates the image preview's root panel; this also runs when
        /// the texture is null.
        /// </summary>
        public void ShowImage(Texture2D image)
        {
            HidePreviewWindows();
            ImagePreview.RootPanel.gameObject.SetActive(true);

            // Resize needs the texture's size, so it is skipped for a null image.
            if (image != null)
            {
                ImagePreview.Resize(image.width, image.height, true);
            }

            // Assigned even when null, so passing null clears any earlier texture.
            ImagePreview.ImagePreview.texture = image;
        }

        /// <summary>
        /// With a null result nothing is shown after the previews are hidden. With a URL the video
        /// root is activated and played using the media settings. With only an image the image path
        /// is used, and with neither set only the video root panel ends up active.
        /// </summary>
        public void ShowVideo(VideoLoadResult url, MediaSettings mediaSettings)
        {
            HidePreviewWindows();

            if (url != null)
            {
                VideoPreview.RootPanel.gameObject.SetActive(true);
                if (url.Url != null)
                {
                    VideoPreview.Show(url.Url, mediaSettings);
                }
                else if (url.Image != null)
                {
                    // ShowImage calls HidePreviewWindows again, which runs VideoPreview.Hide after
                    // the video root panel was activated above.
                    ShowImage(url.Image);
                }
            }
        }

        /// <summary>
        /// Hides the other previews, then fills the question preview's label and content with the
        /// strings as given.
        /// </summary>
        public void ShowQuestion(string label, string content)
        {
            HidePreviewWindows();
            QuestionPreview.RootPanel.gameObject.SetActive(true);
            QuestionPreview.Label.text = label;
            QuestionPreview.Content.text = content;
        }

        /// <summary>
        /// Sets the expanded title and description and the collapsed description; the "no
        /// description" message is shown when the description is null or empty.
        /// </summary>
        public void SetSlidePanelDetails(string title, string description)
        {
            SlideDescriptionTitle.text = title;
            SlideDescriptionText.text = description;
            NoSlideDescriptionMessage.gameObject.SetActive(string.IsNullOrEmpty(description));

            CollapsedSlideDescriptionText.text = description;
        }

        /// <summary>
        /// This and the handlers below are stored as menu option Actions in PopulateView, and each
        /// raises its matching subject with Unit.Default.
        /// </summary>
        private void OnFreeModeClicked()
        {
            FreeModeSelect.OnNext(Unit.Default);
        }

        private void OnExpandModeClicked()
        {
            ExpandModeSelect.OnNext(Unit.Default);
        }

        private void OnAnimationModeClicked()
        {
            AnimationModeSelect.OnNext(Unit.Default);
        }

        private void OnInvitePlayersClicked()
        {
            InvitePlayersClicked.OnNext(Unit.Default);
        }

        private void OnLessonsClicked()
        {
            LessonsClicked.OnNext(Unit.Default);
        }

        private void OnLobbyClicked()
        {
            LobbyClicked.OnNext(Unit.Default);
        }

        private void OnQuitClicked()
        {
            QuitClicked.OnNext(Unit.Default);
        }

        private void OnCameraClicked()
        {
            CameraClicked.OnNext(Unit.Default);
        }

        private void OnVoipClicked()
        {
            VoipClicked.OnNext(Unit.Default);
        }

        private void OnSurfaceTrackingModeClicked()
        {
            SurfaceTrackingModeClicked.OnNext(Unit.Default);
        }

        private void OnImageTrackingModeClicked()
        {
            ImageTrackingModeClicked.OnNext(Unit.Default);
        }

        /// <summary>
        /// Every row gets restyled: rows tagged with a SceneObjectView follow that object's
        /// IsSelected, and all other rows are set to unhighlighted.
        /// </summary>
        public void RefreshPartListHighlights()
        {
            foreach (var row in LeftContentTreeView.Rows)
            {
                // The as cast gives null both for tags of another type and for an empty tag, so
                // both cases fall into the unhighlighted branch.
                SceneObjectView sceneObject = row.MainTag as SceneObjectView;
                if (sceneObject != null)
                {
                    SetHighlightForTreeRow(row, sceneObject.IsSelected);
                }
                else
                {
                    SetHighlightForTreeRow(row, false);
                }
            }
        }

        /// <summary>
        /// Rows with no view are skipped. Otherwise the label takes the highlighted or default text
        /// colour, and the "RowSelect" image is shown only while visible is true.
        /// </summary>
        public void SetHighlightForRow(MgList.RowModel row, bool visible)
        {
            if (row.View != null)
            {
                var rowController = UiListStandardController.GetRow(row);
                rowController.View.Label.color = visible ? HighlightedTextColor : DefaultTextColor;
                rowController.View.Registry.Get<MgImage>("RowSelect").gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Sets the icon sprite and label, then applies the highlight state. Unlike the highlight
        /// methods, it reads the row controller without testing row.View first, so it expects a row
        /// that already has a view.
        /// </summary>
        public void SetUpToolRow(MgList.RowModel row, Sprite iconSprite, bool highlighted, string displayText)
        {
            var rowController = UiListStandardController.GetRow(row);
            rowController.View.Registry.Get<MgImage>("ToolIcon").sprite = iconSprite;
            rowController.View.Label.text = displayText;
            SetHighlightForToolRow(row, highlighted);
        }

        /// <summary>
        /// Highlight takes precedence over disabled. A highlighted but disabled row shows
        /// highlighted colours with its button not interactable, while a disabled row that is not
        /// highlighted gets the disabled text and icon colours.
        /// </summary>
        public void SetHighlightForToolRow(MgList.RowModel row, bool highlighted)
        {
            if (row.View != null)
            {
                var interactable = row.IsEnabled;
                var textColor = DefaultTextColor;
                var iconColor = DefaultIconColor;
                if (highlighted)
                {
                    textColor = HighlightedTextColor;
                    iconColor = HighlightedIconColor;
                }
                else if (!interactable)
                {
                    textColor = DisabledTextColor;
                    iconColor = DisabledIconColor;
                }

                var rowController = UiListStandardController.GetRow(row);
                var rowHighlightImage = rowController.View.Registry.Get<MgImage>("RowSelected");
                var iconImage = rowController.View.Registry.Get<MgImage>("ToolIcon");
                rowHighlightImage.gameObject.SetActive(highlighted);
                iconImage.color = iconColor;
                rowController.View.Label.color = textColor;
                // The button's interactable flag always follows row.IsEnabled, whatever the
                // highlight state.
                row.View.GetComponent<MgButton>().interactable = interactable;
            }
        }

        /// <summary>
        /// The icon is shown only when the option has a sprite and hidden otherwise, and the colour
        /// swatch is turned on in every case.
        /// </summary>
        public void SetUpToolDetailRow(MgList.RowModel row, ToolOption toolOption, bool highlighted, string displayText)
        {
            var rowController = UiListStandardController.GetRow(row);
            var iconImage = rowController.View.Registry.Get<MgImage>("ToolIcon");
            var colorImage = rowController.View.Registry.Get<MgImage>("Color");
            if (toolOption.Icon != null)
            {
                iconImage.sprite = toolOption.Icon;
                iconImage.gameObject.SetActive(true);
            }
            else
            {
                iconImage.gameObject.SetActive(false);
            }

            if (toolOption.Color != null)
            {
                colorImage.color = (Color) toolOption.Color;
            }
            
            colorImage.gameObject.SetActive(true);
            rowController.View.Label.text = displayText;
            SetHighlightForToolDetailRow(row, highlighted);
        }

        /// <summary>
        /// Applies the same colour precedence and interactable rule as SetHighlightForToolRow,
        /// using the same "RowSelected" and "ToolIcon" keys in the row's registry.
        /// </summary>
        public void SetHighlightForToolDetailRow(MgList.RowModel row, bool highlighted)
        {
            if (row.View != null)
            {
                var interactable = row.IsEnabled;
                var textColor = DefaultTextColor;
                var iconColor = DefaultIconColor;
                if (highlighted)
                {
                    textColor = HighlightedTextColor;
                    iconColor = HighlightedIconColor;
                }
                else if (!interactable)
                {
                    textColor = DisabledTextColor;
                    iconColor = DisabledIconColor;
                }

                var rowController = UiListStandardController.GetRow(row);
                var rowHighlightImage = rowController.View.Registry.Get<MgImage>("RowSelected");
                var iconImage = rowController.View.Registry.Get<MgImage>("ToolIcon");
                rowHighlightImage.gameObject.SetActive(highlighted);
                iconImage.color = iconColor;
                rowController.View.Label.color = textColor;
                row.View.GetComponent<MgButton>().interactable = interactable;
            }
        }

        /// <summary>
        /// Tree rows only switch their "ButtonHighlight" image and label colour; icons and
        /// interactable state are left unchanged, and rows with no view are skipped.
        /// </summary>
        public void SetHighlightForTreeRow(MgTreeList.RowModel row, bool highlighted)
        {
            if (row.View != null)
            {
                var textColor = highlighted ? HighlightedTextColor : DefaultTextColor;
                var rowController = UiTreeListStandardRowController.Get(row);
                rowController.View.Registry.Get<MgImage>("ButtonHighlight").gameObject.SetActive(highlighted);
                rowController.View.Registry.Get<MgText>("txt_Label").color = textColor;
            }
        }

        /// <summary>
        /// A top-level menu entry: the menu bar option it belongs to, the title for the left
        /// content area and the options listed there.
        /// </summary>
        public class MainMenuItem
        {
            public MenuBar.MenuOption MenuOption;
            public string LeftContentTitle;
            public List<MainMenuItemOption> LeftContentOptions;


            public MainMenuItem(MenuBar.MenuOption menuOption, 
                string leftContentTitle,
                params MainMenuItemOption[] menuOptions)
            {
                MenuOption = menuOption;
                LeftContentTitle = leftContentTitle;
                // The params array is copied into a new list, so calling with no options gives an
                // empty list, not null.
                LeftContentOptions = new List<MainMenuItemOption>(menuOptions);
            }
        }

        /// <summary>
        /// Fields left unset at construction keep their defaults: null text, panels and Action, and
        /// false PresenterOnly.
        /// </summary>
        public class MainMenuItemOption
        {
            public string OptionText;
            public MgMonoControl RightPanelContent;
            public MgMonoControl CollapsedContent;
            public Action Action;
            public bool PresenterOnly;
        }

        /// <summary>
        /// A tool entry with its icon, action, available options, current selections and the scene
        /// states in which it is visible or enabled.
        /// </summary>
        public class Tool
        {
            /// <summary>
            /// RequiresFreeplayMode is not set at construction, so it holds the first member, None.
            /// </summary>
            public enum RequiredFreeplayMode
            {
                None,
                Any,
                Custom
            }
            public string ToolName;
            public Sprite Icon;
            public Action Action;
            public List<ToolOption> ToolOptions;
            /// <summary>
            /// Indexed by selection group, one slot per group, and created lazily by SelectOption;
            /// slots for groups that have never been chosen hold null.
            /// </summary>
            public List<ToolOption> SelectedOptions;
            public RequiredFreeplayMode RequiresFreeplayMode;

            /// <summary>
            /// Records the option as the current choice for its selection group, replacing any
            /// earlier choice in the same group.
            /// </summary>
            public void SelectOption(ToolOption toolOption)
            {
                // The list is created before the assertion runs, so it exists afterwards even when
                // the check fails.
                if (SelectedOptions == null)
                {
                    SelectedOptions = new List<ToolOption>();
                }
                
                // Evaluating the condition calls ToolOptions.Contains, which throws a
                // NullReferenceException when ToolOptions is null.
                Assert.That(ToolOptions.Contains(toolOption), "tool option not valid for this tool");
                // A negative group stores nothing, so the option is checked against ToolOptions
                // but not recorded.
                if (toolOption.SelectionGroup >= 0)
                {
                    // Pads with null up to the group index. For example, group 2 on an empty list
                    // adds three nulls (count goes 0 to 3), and index 2 is then overwritten with
                    // the option.
                    while (SelectedOptions.Count <= toolOption.SelectionGroup)
                    {
                        SelectedOptions.Add(null);
                    }

                    SelectedOptions[toolOption.SelectionGroup] = toolOption;
                }
            }

            /// <summary>
            /// Bit flags that combine a role, a session type and an AR state; VisibleToolStates and
            /// EnabledToolStates hold such combinations.
            /// </summary>
            [Flags]
            public enum ToolSceneState
            {
                None = 0,
                Presenter = 1 << 0,
                Observer = 1 << 1,
                SinglePlayer = 1 << 2,
                Multiplayer = 1 << 3,
                ArTracking = 1 << 4,
                ArSearching = 1 << 5,
                /// <summary>
                /// ~0 has every bit set, shifting it left by 6 clears the low six bits, and
                /// inverting gives 0b111111, which is 63 and covers the six flags above.
                /// </summary>
                All = ~(~0 << 6),
                /// <summary>
                /// XOR removes Observer (2) and ArSearching (32) from 63, giving 29, which is
                /// Presenter, SinglePlayer, Multiplayer and ArTracking.
                /// </summary>
                Default = All
                          ^ Observer
                          ^ ArSearching
            }

            /// <summary>
            /// By default a tool is visible in the Default states and enabled in all six.
            /// </summary>
            public ToolSceneState VisibleToolStates = ToolSceneState.Default;
            public ToolSceneState EnabledToolStates = ToolSceneState.All;
            
        }

        /// <summary>
        /// One choice inside a tool, with its display data and the group that decides which choices
        /// replace each other.
        /// </summary>
        public class ToolOption
        {
            public string LabelText;
            public Sprite Icon;
            public Color Color;
            /// <summary>
            /// Defaults to 0, so an option that never sets this field shares group 0 with other
            /// such options and replaces them in SelectOption.
            /// </summary>
            public int SelectionGroup;
            public bool Hidden;
            public object Tag;

            /// <summary>
            /// Receives both the clicked list row and this option.
            /// </summary>
            public Action<MgList.RowModel, ToolOption> MouseClickAction;
        }
    }
}
