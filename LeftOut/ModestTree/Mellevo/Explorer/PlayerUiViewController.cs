/*
 * Builds and owns the explorer player's main screen UI. PopulateView spawns a PlayerUiView prefab
 * under a given parent, creates the menu bar, settings and comment controllers inside the view's
 * slots, and builds a viewport plus the main menu descriptors. Those descriptors pair each
 * option's text with its right-panel and collapsed content and with a click action that pushes
 * onto a public Subject, so other code can react to mode choices. PopulateView must run first,
 * because nearly every property and method reads through the view it creates. Dispose disposes the
 * child controllers and then destroys the spawned view.
 */
using System;
using System.Collections.Generic;
using ModestTree.Mellevo.Explorer;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;


namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Created through its nested Factory, so Zenject supplies the constructor arguments. It
    /// implements IDisposable so that the owner or container can tear down the spawned UI.
    /// </summary>
    public class PlayerUiViewController : IDisposable
    {
        /// <summary>
        /// Injected dependencies, stored once by the constructor and only used from PopulateView
        /// and UpdateUiVisibility.
        /// </summary>
        readonly PlayerUiCommentController.Factory _commentControllerFactory;
        readonly PlayerUiVisibilityController _playerUiVisibilityController;
        readonly PlayerUiSettings.Factory _playerUiSettingsFactory;
        readonly MenuBar.Factory _menuBarFactory;
        readonly IUiPrefabFactory _uiFactory;

        /// <summary>
        /// Option labels used as OptionText by the menu descriptors built in PopulateView. They are
        /// public constants so other classes can compare against or reuse the same strings.
        /// </summary>
        public const string PartsList_RowText = "Part Actions";
        public const string Questions_RowText = "Info";
        public const string Images_RowText = "Images";
        public const string Videos_RowText = "Videos";
        public const string FreePlay_RowText = "Custom Mode";
        public const string FreePlayExpand_RowText = "Expand Mode";
        public const string FreePlayAnimation_RowText = "Animation Mode";
        public const string FreePlayAutoPlay_RowText = "Autoplay Mode";

        /// <summary>
        /// Zenject placeholder factory; calling Create resolves the constructor's dependencies from
        /// the container.
        /// </summary>
        public class Factory : PlaceholderFactory<PlayerUiViewController>
        {
        }

        /// <summary>
        /// Nearest MgCanvas found by searching from the parent passed to PopulateView upward; it
        /// stays null until PopulateView has run.
        /// </summary>
        public MgCanvas RootCanvas { get; private set; }
        /// <summary>
        /// Each subject emits one Unit when the matching menu option's Action runs, through the
        /// On...Clicked handlers near the end of the class.
        /// </summary>
        public readonly Subject<Unit> FreeModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> ExpandModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> AnimationModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> AutoPlayModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> SurfaceTrackingModeClicked = new Subject<Unit>();
        public readonly Subject<Unit> ImageTrackingModeClicked = new Subject<Unit>();
        public readonly Subject<Unit> ObjectTrackingModeClicked = new Subject<Unit>();
        /// <summary>
        /// The three child controllers are created by PopulateView inside the view's parent slots,
        /// and Dispose calls Dispose on each of them, so Dispose expects PopulateView to have run.
        /// </summary>
        public MenuBar MenuBar { get; private set; }
        public PlayerUiSettings SettingsPanel { get; private set; }
        public PlayerUiCommentController CommentPanel { get; private set; }

        /// <summary>
        /// Spawned view instance, set by PopulateView and reset to null by Dispose. The
        /// pass-through properties below dereference it directly, so reading them outside that
        /// window throws a NullReferenceException.
        /// </summary>
        PlayerUiView _view = null;

        #region Window Components

        /// <summary>
        /// Pass-through accessors. Nothing is cached here, so each read returns whatever the
        /// current view holds.
        /// </summary>
        public IMgControl Root { get { return _view.Root; } }
        public IMgControl MenuBarRect { get { return _view.MenuBarParent; } }
        public IMgControl SettingsPanelRect { get { return _view.SettingsPanelParent; } }
        public IMgControl CommentPanelRect { get { return _view.CommentPanelParent; } }
        public IMgButton PushToTalkButton { get { return _view.PushToTalkButton; } }
        public IMgControl StateListParent { get { return _view.StateListParent; } }
        public IMgButton ScreenshotButton { get { return _view.ScreenshotButton; } }
        public IMgImage PushToTalkIconOn { get { return _view.PushToTalkIconOn; } }
        public IMgImage PushToTalkIconOff { get { return _view.PushToTalkIconOff; } }
        public IMgButton OpenSettingsButton { get { return _view.OpenSettingsButton; } }
        public IMgButton CloseSettingsButton { get { return _view.CloseSettingsButton; } }
        public IMgControl BottomPanel { get { return _view.BottomPanel; } }

        public IMgControl LeftContentPanel { get { return _view.LeftContentPanel; } }
        public IMgText LeftContentTitleText { get { return _view.LeftContentTitleText; } }
        public IMgList LeftContentList { get { return _view.LeftContentList; } }
        public IMgTreeList LeftContentTreeView { get { return _view.LeftContentTreeView; } }
        public IMgInputField LeftContentTreeFilter { get { return _view.LeftContentTreeFilter; } }
        public IMgControl LeftContentTreeFilterPanel { get { return _view.LeftContentTreeFilterPanel; } }
        public IMgText NoLeftContentMessage { get { return _view.NoLeftContentMessage; } }

        public IMgControl ToolListPanel { get { return _view.ToolListPanel; } }

        public IMgControl ContentPanel { get { return _view.ContentPanel; } }
        public IMgControl MainPanel { get { return _view.MainPanel; } }

        public IMgControl RightContentPanel { get { return _view.RightContentPanel; } }
        public IMgText RightContentTitleText { get { return _view.RightContentTitleText; } }
        public IMgList RightContentList { get { return _view.RightContentList; } }
        public IMgControl RightContentTextPanel { get { return _view.RightContentTextPanel; } }
        public IMgInputField RightContentText { get { return _view.RightContentText; } }
        public IMgText NoRightContentMessage { get { return _view.NoRightContentMessage; } }

        public IMgControl FullContentPanel { get { return _view.FullContentPanel; } }

        public IMgControl FreeModePanel { get { return _view.FreeModePanel; } }

        public IMgControl FreeModeExpandPanel { get { return _view.FreeModeExpandPanel; } }
        public IMgDropdown ExpandMethodDropdown { get { return _view.ExpandMethodDropdown; } }
        public IMgSlider ExpandPercentSlider { get { return _view.ExpandPercentSlider; } }
        public IMgControl ExpandPointPanel { get { return _view.ExpandPointPanel; } }
        public IMgInputField ExpandPointX { get { return _view.ExpandPointX; } }
        public IMgInputField ExpandPointY { get { return _view.ExpandPointY; } }
        public IMgInputField ExpandPointZ { get { return _view.ExpandPointZ; } }
        public IMgToggle ExpandAxisX { get { return _view.ExpandAxisX; } }
        public IMgToggle ExpandAxisY { get { return _view.ExpandAxisY; } }
        public IMgToggle ExpandAxisZ { get { return _view.ExpandAxisZ; } }

        public IMgControl FreeModeAnimationPanel { get { return _view.FreeModeAnimationPanel; } }
        public IMgDropdown AnimationRootDropdown { get { return _view.AnimationRootDropdown; } }
        public IMgDropdown AnimationDropdown { get { return _view.AnimationDropdown; } }
        public IMgDropdown AnimationPlaySpeedDropdown { get { return _view.AnimationPlaySpeedDropdown; } }
        public IMgDropdown AnimationPlayModeDropdown { get { return _view.AnimationPlayModeDropdown; } }
        public IMgSlider AnimationTimeSlider { get { return _view.AnimationTimeSlider; } }
        public IMgToggle AnimationPlayStateToggle { get { return _view.AnimationPlayStateToggle; } }
        public IMgImage AnimationPlayStatePlayIcon { get { return _view.AnimationPlayStatePlayIcon; } }
        public IMgImage AnimationPlayStatePauseIcon { get { return _view.AnimationPlayStatePauseIcon; } }

        public IMgControl PartsListOptionsPanel { get { return _view.PartsListOptionsPanel; } }
        public IMgControl NonPresenterPartsListOptions { get { return _view.NonPresenterPartsListOptions; } }
        public IMgControl PresenterPartsListOptions { get { return _view.PresenterPartsListOptions; } }
        public IMgToggle VisibilityToggle { get { return _view.VisibilityToggle; } }
        public IMgImage VisibilityIcon { get { return _view.VisibilityIcon; } }
        public IMgText VisibilityLabel { get { return _view.VisibilityLabel; } }
        public IMgToggle HighlightToggle { get { return _view.HighlightToggle; } }
        public IMgImage HighlightIcon { get { return _view.HighlightIcon; } }
        public IMgText HighlightLabel { get { return _view.HighlightLabel; } }
        public IMgButton FocusButton { get { return _view.FocusButton; } }
        public IMgButton NonPresenterFocusButton { get { return _view.NonPresenterFocusButton; } }
        public IMgImage FocusIcon { get { return _view.FocusIcon; } }
        public IMgText FocusLabel { get { return _view.FocusLabel; } }

        public IMgControl CollapsedContentPanel { get { return _view.CollapsedContentPanel; } }
        public IMgButton CollapsedContentPreviousButton { get { return _view.CollapsedContentPreviousButton; } }
        public IMgButton CollapsedContentNextButton { get { return _view.CollapsedContentNextButton; } }

        public IMgControl CollapsedFreePlayMode { get { return _view.CollapsedFreePlayMode; } }
        public IMgControl CollapsedExpandMode { get { return _view.CollapsedExpandMode; } }
        public IMgSlider CollapsedExpandSlider { get { return _view.CollapsedExpandSlider; } }
        public IMgControl CollapsedAnimationMode { get { return _view.CollapsedAnimationMode; } }
        public IMgDropdown CollapsedAnimationDropdown { get { return _view.CollapsedAnimationDropdown; } }
        public IMgToggle CollapsedAnimationPlayStateToggle { get { return _view.CollapsedAnimationPlayStateToggle; } }
        public IMgImage CollapsedAnimationPlayStatePlayIcon { get { return _view.CollapsedAnimationPlayStatePlayIcon; } }
        public IMgImage CollapsedAnimationPlayStatePauseIcon { get { return _view.CollapsedAnimationPlayStatePauseIcon; } }
        public IMgText CollapsedAnimationPlayStateLabel { get { return _view.CollapsedAnimationPlayStateLabel; } }

        public IMgControl ArSurfaceTrackingOptions { get { return _view.ArSurfaceTrackingOptions; } }
        public IMgDropdown ArSurfaceTrackingModeDropdown { get { return _view.ArSurfaceTrackingModeDropdown; } }
        public IMgToggle ArSurfaceTrackingEnableToggle { get { return _view.ArSurfaceTrackingEnableToggle; } }
        public IMgImage ArSurfaceTrackingEnableToggleIcon { get { return _view.ArSurfaceTrackingEnableToggleIcon; } }
        public IMgToggle ArSurfaceTrackingAnchorToggle { get { return _view.ArSurfaceTrackingAnchorToggle; } }
        public IMgText ArSurfaceTrackingAnchorToggleLabel { get { return _view.ArSurfaceTrackingAnchorToggleLabel; } }
        public IMgButton ArSurfaceTrackingRescanButton { get { return _view.ArSurfaceTrackingRescanButton; } }
        public IMgButton ArSurfaceTrackingResetScaleButton { get { return _view.ArSurfaceTrackingResetScaleButton; } }
        public IMgControl CollapsedArSurfaceMode { get { return _view.CollapsedArSurfaceMode; } }
        public IMgDropdown CollapsedArSurfaceDropdown { get { return _view.CollapsedArSurfaceDropdown; } }
        public IMgToggle CollapsedArSurfaceEnableToggle { get { return _view.CollapsedArSurfaceEnableToggle; } }
        public IMgImage CollapsedArSurfaceEnableToggleIcon { get { return _view.CollapsedArSurfaceEnableToggleIcon; } }
        public IMgText CollapsedArSurfaceEnableToggleLabel { get { return _view.CollapsedArSurfaceEnableToggleLabel; } }
        public IMgToggle CollapsedArSurfaceAnchorToggle { get { return _view.CollapsedArSurfaceAnchorToggle; } }
        public IMgText CollapsedArSurfaceAnchorToggleLabel { get { return _view.CollapsedArSurfaceAnchorToggleLabel; } }
        public IMgButton CollapsedArSurfaceRescanButton { get { return _view.CollapsedArSurfaceRescanButton; } }
        public IMgButton CollapsedArSurfaceResetScaleButton { get { return _view.CollapsedArSurfaceResetScaleButton; } }

        public IMgControl ArImageTrackingOptions { get { return _view.ArImageTrackingOptions; } }
        public IMgDropdown ArImageTrackingModeDropdown { get { return _view.ArImageTrackingModeDropdown; } }
        public IMgToggle ArImageTrackingEnableToggle { get { return _view.ArImageTrackingEnableToggle; } }
        public IMgImage ArImageTrackingEnableToggleIcon { get { return _view.ArImageTrackingEnableToggleIcon; } }
        public IMgButton ArImageTrackingRescanButton { get { return _view.ArImageTrackingRescanButton; } }
        public IMgButton ArImageTrackingResetScaleButton { get { return _view.ArImageTrackingResetScaleButton; } }
        public IMgControl CollapsedArImageMode { get { return _view.CollapsedArImageMode; } }
        public IMgDropdown CollapsedArImageDropdown { get { return _view.CollapsedArImageDropdown; } }
        public IMgToggle CollapsedArImageEnableToggle { get { return _view.CollapsedArImageEnableToggle; } }
        public IMgImage CollapsedArImageEnableToggleIcon { get { return _view.CollapsedArImageEnableToggleIcon; } }
        public IMgText CollapsedArImageEnableToggleLabel { get { return _view.CollapsedArImageEnableToggleLabel; } }
        public IMgButton CollapsedArImageRescanButton { get { return _view.CollapsedArImageRescanButton; } }
        public IMgButton CollapsedArImageResetScaleButton { get { return _view.CollapsedArImageResetScaleButton; } }

        public IMgControl ArObjectTrackingOptions { get { return _view.ArObjectTrackingOptions; } }
        public IMgDropdown ArObjectTrackingModeDropdown { get { return _view.ArObjectTrackingModeDropdown; } }
        public IMgToggle ArObjectTrackingEnableToggle { get { return _view.ArObjectTrackingEnableToggle; } }
        public IMgImage ArObjectTrackingEnableToggleIcon { get { return _view.ArObjectTrackingEnableToggleIcon; } }
        public IMgButton ArObjectTrackingRescanButton { get { return _view.ArObjectTrackingRescanButton; } }
        public IMgButton ArObjectTrackingResetScaleButton { get { return _view.ArObjectTrackingResetScaleButton; } }
        public IMgControl CollapsedArObjectMode { get { return _view.CollapsedArObjectMode; } }
        public IMgDropdown CollapsedArObjectDropdown { get { return _view.CollapsedArObjectDropdown; } }
        public IMgToggle CollapsedArObjectEnableToggle { get { return _view.CollapsedArObjectEnableToggle; } }
        public IMgImage CollapsedArObjectEnableToggleIcon { get { return _view.CollapsedArObjectEnableToggleIcon; } }
        public IMgText CollapsedArObjectEnableToggleLabel { get { return _view.CollapsedArObjectEnableToggleLabel; } }
        public IMgButton CollapsedArObjectRescanButton { get { return _view.CollapsedArObjectRescanButton; } }
        public IMgButton CollapsedArObjectResetScaleButton { get { return _view.CollapsedArObjectResetScaleButton; } }

        public IMgControl AutoplayModePanel { get { return _view.AutoplayModePanel; } }
        public IMgDropdown AutoplayTimeDropdown { get { return _view.AutoplayTimeDropdown; } }
        public IMgToggle AutoplayStateToggle { get { return _view.AutoplayStateToggle; } }
        public IMgImage AutoplayStateTogglePlayIcon { get { return _view.AutoplayStateTogglePlayIcon; } }
        public IMgImage AutoplayStateTogglePauseIcon { get { return _view.AutoplayStateTogglePauseIcon; } }
        public IMgToggle AutoplayLoopToggle { get { return _view.AutoplayLoopToggle; } }
        public IMgControl CollapsedAutoplayMode { get { return _view.CollapsedAutoplayMode; } }
        public IMgDropdown CollapsedAutoplayTimeDropdown { get { return _view.CollapsedAutoplayTimeDropdown; } }
        public IMgToggle CollapsedAutoplayStateToggle { get { return _view.CollapsedAutoplayStateToggle; } }
        public IMgText CollapsedAutoplayStateLabel { get { return _view.CollapsedAutoplayStateLabel; } }
        public IMgImage CollapsedAutoplayStateTogglePlayIcon { get { return _view.CollapsedAutoplayStateTogglePlayIcon; } }
        public IMgImage CollapsedAutoplayStateTogglePauseIcon { get { return _view.CollapsedAutoplayStateTogglePauseIcon; } }

        public IMgControl StateDetailsPanel { get { return _view.StateDetailsPanel; } }
        public IMgText StateDetailsTitleText { get { return _view.StateDetailsTitleText; } }
        public IMgText StateDetailsIsEmptyLabel { get { return _view.StateDetailsIsEmptyLabel; } }
        public IMgInputField StateDetailsDescriptionText { get { return _view.StateDetailsDescriptionText; } }
        public IMgScrollPanel StateDetailsDescriptionScrollPanel { get { return _view.StateDetailsDescriptionScrollPanel; } }
        public IMgControl CollapsedStateDetails { get { return _view.CollapsedStateDetails; } }
        public IMgText CollapsedStateDetailsDescriptionText { get { return _view.CollapsedStateDetailsDescriptionText; } }

        /// <summary>
        /// Unity's ColorBlock is a struct, so these return copies, and changing a returned block
        /// does not alter the view's colours.
        /// </summary>
        public ColorBlock TextColors { get { return _view.TextColors; } }
        public ColorBlock IconColors { get { return _view.IconColors; } }
        public ColorBlock ToggleDefaultColors { get { return _view.ToggleDefaultColors; } }
        public ColorBlock ToggleCheckedColors { get { return _view.ToggleCheckedColors; } }
        public ColorBlock ToggleMenuItemDefaultColors { get { return _view.ToggleMenuItemDefaultColors; } }
        public ColorBlock YellowBackgroundToggleDefaultColors { get { return _view.YellowBackgroundToggleDefaultColors; } }
        public ColorBlock YellowBackgroundToggleCheckedColors { get { return _view.YellowBackgroundToggleCheckedColors; } }

        public IMgControl MenuWindowParent { get { return _view.MenuWindowParent; } }
        public IMgControl DrawControlsParent { get { return _view.DrawControlsParent; } }
        public IMgControl NotificationWindowPanel { get { return _view.NotificationWindowPanel; } }

        #endregion

        #region Menu Items

        /// <summary>
        /// Viewport created at runtime by PopulateView and parented under the view's viewport slot.
        /// </summary>
        public IMgViewport Viewport { get; private set; }

        /// <summary>
        /// Holds the four main menu descriptors in a fixed order: Modes, PartsList, AR,
        /// StateDetails.
        /// </summary>
        public List<MainMenuItem> MainMenuItems { get; private set; }
        public MainMenuItem FreePlayModeMenuItem { get; private set; }
        public MainMenuItem PartsListMenuItem { get; private set; }
        public MainMenuItem ArModeMenuItem { get; private set; }
        public MainMenuItem StateDetailsMenuItem { get; private set; }

        /// <summary>
        /// Option descriptors built in PopulateView. Apart from the parts and description options,
        /// each carries an Action that raises one of the public subjects.
        /// </summary>
        public MainMenuItemOption FreePlayModeCustomOption { get; private set; }
        public MainMenuItemOption FreePlayModeExpandOption { get; private set; }
        public MainMenuItemOption FreePlayModeAnimationOption { get; private set; }
        public MainMenuItemOption FreePlayModeAutoPlayOption { get; private set; }
        public MainMenuItemOption PartsMenuItemOption { get; private set; }
        public MainMenuItemOption ArSurfaceModeMenuItemOption { get; private set; }
        public MainMenuItemOption ArImageModeMenuItemOption { get; private set; }
        public MainMenuItemOption ArObjectModeMenuItemOption { get; private set; }
        public MainMenuItemOption StateDetailsMenuItemOption { get; private set; }

        /// <summary>
        /// Describes one menu bar entry: which MenuBar option it belongs to, the title shown for
        /// its content, whether it uses the full-width content panel instead of the left and right
        /// pair, and its sub-options.
        /// </summary>
        public class MainMenuItem
        {
            public MenuBar.MenuOption MenuOption;
            public string ContentTitle;
            public List<MainMenuItemOption> MenuItemOptions;
            public bool UseFullContentPanel;

            /// <summary>
            /// The params array is copied into a new list, so later changes to MenuItemOptions do
            /// not touch the caller's array. Passing no options, as the AR item does, gives an
            /// empty list rather than null.
            /// </summary>
            public MainMenuItem(MenuBar.MenuOption menuOption, string contentTitle, bool useFullContentPanel, params MainMenuItemOption[] menuItemOptions)
            {
                MenuOption = menuOption;
                ContentTitle = contentTitle;
                UseFullContentPanel = useFullContentPanel;
                MenuItemOptions = new List<MainMenuItemOption>(menuItemOptions);
            }
        }

        /// <summary>
        /// One selectable row under a menu item. RightPanelContent, CollapsedContent and Action can
        /// each be left null: the parts option has no collapsed content or action, and the
        /// description option has only collapsed content.
        /// </summary>
        public class MainMenuItemOption
        {
            public string OptionText;
            public IMgControl RightPanelContent;
            public IMgControl CollapsedContent;
            public Action Action;
            /// <summary>
            /// Defaults to true, and none of the options built in this class change it.
            /// </summary>
            public bool IsInteractable = true;
        }

        #endregion

        #region Window Variables

        /// <summary>
        /// Starts as true. It is exposed through the interface so other code can both set the value
        /// and subscribe to its changes.
        /// </summary>
        readonly ReactiveProperty<bool> _screenshotIncludeUi = new ReactiveProperty<bool>(true);
        public IReactiveProperty<bool> ScreenshotIncludeUi { get { return _screenshotIncludeUi; } }

        /// <summary>
        /// Only stores the dependencies. No UI exists until PopulateView is called with a parent.
        /// </summary>
        [Inject]
        public PlayerUiViewController(
            PlayerUiCommentController.Factory commentControllerFactory,
            PlayerUiVisibilityController playerUiVisibilityController,
            PlayerUiSettings.Factory playerUiSettingsFactory,
            MenuBar.Factory menuBarFactory,
            IUiPrefabFactory newUIWindowViewFactory)
        {
            _commentControllerFactory = commentControllerFactory;
            _playerUiVisibilityController = playerUiVisibilityController;
            _playerUiSettingsFactory = playerUiSettingsFactory;
            _menuBarFactory = menuBarFactory;
            _uiFactory = newUIWindowViewFactory;
        }

        /// <summary>
        /// Mirror the active state of the content panels. Only SetContentPanelOpen writes them, so
        /// they drift out of step if those panels are toggled through the public properties
        /// directly.
        /// </summary>
        bool _rightContentPanelOpen = false;
        bool _leftContentPanelOpen = false;
        bool _fullContentPanelOpen = false;

        /// <summary>
        /// True when any of the three panels is open.
        /// </summary>
        public bool ContentListIsOpen { get { return _leftContentPanelOpen || _rightContentPanelOpen || _fullContentPanelOpen; } }

        /// <summary>
        /// Uses the button's own activeSelf flag, so the getter can report true even while an
        /// ancestor is hidden and the button cannot be seen.
        /// </summary>
        public bool IsPushtoTalkButtonVisible
        {
            get { return PushToTalkButton.gameObject.activeSelf; }
            set { PushToTalkButton.gameObject.SetActive(value); }
        }

        /// <summary>
        /// Builds the whole UI in a set order. The view is spawned first because every later step
        /// reads controls from it, and the menu descriptors come last because they reference
        /// MenuBar and the view's panels.
        /// </summary>
        public void PopulateView(RectTransform parent)
        {
            _view = _uiFactory.Spawn<PlayerUiView>(parent);
            // Stretches the spawned root to fill the parent rect.
            Root.RectTransform.FillToParent();
            // GetComponentInParent checks the parent itself before walking up its ancestors.
            RootCanvas = parent.GetComponentInParent<MgCanvas>();

            // Each child controller is spawned inside its dedicated slot in the view, which is why
            // this step has to follow the view spawn.
            MenuBar = _menuBarFactory.Create(_view.MenuBarParent.transform);
            SettingsPanel = _playerUiSettingsFactory.Create(_view.SettingsPanelParent.transform);
            CommentPanel = _commentControllerFactory.Create(_view.CommentPanelParent.transform);

            // The right-hand text field, the animation controls, the collapsed animation dropdown
            // and the state description field all start non-interactable, and nothing in this
            // class turns them back on.
            RightContentText.interactable = false;

            AnimationDropdown.interactable = false;
            AnimationPlayModeDropdown.interactable = false;
            AnimationPlaySpeedDropdown.interactable = false;
            AnimationTimeSlider.interactable = false;
            AnimationPlayStateToggle.interactable = false;

            CollapsedAnimationDropdown.interactable = false;

            // Both the expanded and the collapsed autoplay state toggles get the same setting, so
            // the two stay consistent.
            AutoplayStateToggle.ToggleOnClick = false;
            CollapsedAutoplayStateToggle.ToggleOnClick = false;

            StateDetailsDescriptionText.interactable = false;

            // The image component is optional here; raycastTarget is only changed when
            // MenuWindowParent actually has one.
            var bgImage = MenuWindowParent.GetComponent<IMgImage>();
            if (bgImage != null)
                bgImage.raycastTarget = false; // Prevent from blocking drawing input on surfaces

            var viewportRect = _view.ViewportParent;

            // The new GameObject starts at the scene root. RectTransform.SetParent keeps world
            // values by default, so the local scale is reset to one after reparenting under the
            // canvas, and then the rect is stretched to fill its slot.
            Viewport = new GameObject("ExplorerPlayerMainViewport").AddComponent<MgViewport>();
            Viewport.RectTransform.SetParent(viewportRect);
            Viewport.RectTransform.localScale = Vector3.one;
            Viewport.RectTransform.FillToParent();

            // Wires each option's label, expanded panel and collapsed panel to its click handler.
            // Through those handlers, a click on an option becomes an emission on the matching
            // public subject.
            FreePlayModeCustomOption = new MainMenuItemOption { OptionText = FreePlay_RowText, RightPanelContent = FreeModePanel, CollapsedContent = CollapsedFreePlayMode, Action = OnFreeModeClicked };
            FreePlayModeExpandOption = new MainMenuItemOption { OptionText = FreePlayExpand_RowText, RightPanelContent = FreeModeExpandPanel, CollapsedContent = CollapsedExpandMode, Action = OnExpandModeClicked };
            FreePlayModeAnimationOption = new MainMenuItemOption { OptionText = FreePlayAnimation_RowText, RightPanelContent = FreeModeAnimationPanel, CollapsedContent = CollapsedAnimationMode, Action = OnAnimationModeClicked };
            FreePlayModeAutoPlayOption = new MainMenuItemOption { OptionText = FreePlayAutoPlay_RowText, RightPanelContent = AutoplayModePanel, CollapsedContent = CollapsedAutoplayMode, Action = OnAutoPlayModeClicked };
            PartsMenuItemOption = new MainMenuItemOption { OptionText = PartsList_RowText, RightPanelContent = PartsListOptionsPanel };
            ArSurfaceModeMenuItemOption = new MainMenuItemOption { OptionText = "Surface tracking", RightPanelContent = ArSurfaceTrackingOptions, CollapsedContent = CollapsedArSurfaceMode, Action = OnSurfaceTrackingModeClicked };
            ArImageModeMenuItemOption = new MainMenuItemOption { OptionText = "Image tracking", RightPanelContent = ArImageTrackingOptions, CollapsedContent = CollapsedArImageMode, Action = OnImageTrackingModeClicked };
            // Reads the object tracking panels straight from the view, which returns the same
            // objects as the ArObjectTrackingOptions and CollapsedArObjectMode properties.
            ArObjectModeMenuItemOption = new MainMenuItemOption { OptionText = "Object tracking", RightPanelContent = _view.ArObjectTrackingOptions, CollapsedContent = _view.CollapsedArObjectMode, Action = OnObjectTrackingModeClicked };
            StateDetailsMenuItemOption = new MainMenuItemOption { OptionText = "Description", CollapsedContent = _view.CollapsedStateDetails };

            // Content titles come from MenuBar.MenuOptionName, so the title matches the name the
            // menu bar uses for that entry.
            FreePlayModeMenuItem = new MainMenuItem(MenuBar.MenuOption.Modes, MenuBar.MenuOptionName(MenuBar.MenuOption.Modes), false,
                FreePlayModeCustomOption, FreePlayModeExpandOption, FreePlayModeAnimationOption, FreePlayModeAutoPlayOption);

            // Builds a new option object here rather than reusing PartsMenuItemOption, so the two
            // are distinct instances with the same text and panel.
            PartsListMenuItem = new MainMenuItem(MenuBar.MenuOption.PartsList, MenuBar.MenuOptionName(MenuBar.MenuOption.PartsList), false,
                new MainMenuItemOption { OptionText = PartsList_RowText, RightPanelContent = PartsListOptionsPanel });

            // The AR item gets no options here; the three tracking options above are not attached
            // to it in this method.
            ArModeMenuItem = new MainMenuItem(MenuBar.MenuOption.AR, MenuBar.MenuOptionName(MenuBar.MenuOption.AR), false);

            // StateDetails is the only item flagged to use the full content panel.
            StateDetailsMenuItem = new MainMenuItem(MenuBar.MenuOption.StateDetails, MenuBar.MenuOptionName(MenuBar.MenuOption.StateDetails), true,
                StateDetailsMenuItemOption);

            // This order differs from the menu bar order chosen by UpdateUiVisibility; it only
            // fixes how MainMenuItems is enumerated.
            MainMenuItems = new List<MainMenuItem> { FreePlayModeMenuItem, PartsListMenuItem, ArModeMenuItem, StateDetailsMenuItem };
        }

        /// <summary>
        /// Child controllers are disposed first, then the view's GameObject is destroyed. Unity
        /// defers the actual destruction until after the current frame's update. The null check
        /// keeps a second call from destroying the view again.
        /// </summary>
        public void Dispose()
        {
            SettingsPanel.Dispose();
            CommentPanel.Dispose();

            MenuBar.Dispose();

            if (_view != null)
            {
                UnityEngine.Object.Destroy(_view.gameObject);
                _view = null;
            }
        }

        /// <summary>
        /// Chooses which menu bar entries appear and passes them to MenuBar.PopulateMenuBar. For
        /// example, a non-presenter with AR support and all keys visible gives StateDetails, AR,
        /// Separator, PartsList. If the PartsList key is hidden, the trailing separator is removed,
        /// leaving StateDetails, AR.
        /// </summary>
        public void UpdateUiVisibility(bool isPresenter, bool arSupported)
        {
            // The presenter and non-presenter parts options are mutually exclusive, so exactly one
            // of the two is active after this call.
            _view.PresenterPartsListOptions.gameObject.SetActive(isPresenter);
            _view.NonPresenterPartsListOptions.gameObject.SetActive(!isPresenter);

            var options = new List<MenuBar.MenuOption>();
            if (_playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.StateDetails"))
                options.Add(MenuBar.MenuOption.StateDetails);

            // Modes needs both presenter status and a visible key; StateDetails and PartsList
            // depend only on their visibility keys.
            if (isPresenter && _playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.Modes"))
                options.Add(MenuBar.MenuOption.Modes);

            if (arSupported && _playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.AR"))
                options.Add(MenuBar.MenuOption.AR);

            // A separator is added only when at least one entry precedes it, so it can never lead
            // the list.
            if (options.Count != 0)
                options.Add(MenuBar.MenuOption.Separator);

            if (_playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.PartsList"))
                options.Add(MenuBar.MenuOption.PartsList);

            // Removes a separator left at the end when PartsList was not added, so a separator
            // only ever sits between two groups of entries.
            if (options.Count != 0 && options[options.Count - 1] == MenuBar.MenuOption.Separator)
                options.RemoveAt(options.Count - 1);

            MenuBar.PopulateMenuBar(options);
        }

        /// <summary>
        /// value false hides all three panels. value true with fullContentPanel false shows the
        /// left and right panels and hides the full one. value true with fullContentPanel true
        /// shows only the full panel. The left and right panels always share one state.
        /// </summary>
        public void SetContentPanelOpen(bool value, bool fullContentPanel = false)
        {
            _view.LeftContentPanel.gameObject.SetActive(value && !fullContentPanel);
            _view.RightContentPanel.gameObject.SetActive(value && !fullContentPanel);

            _view.FullContentPanel.gameObject.SetActive(value && fullContentPanel);

            // The flags are written with the same expressions as the SetActive calls so that
            // ContentListIsOpen matches what is shown.
            _leftContentPanelOpen = value && !fullContentPanel;
            _rightContentPanelOpen = value && !fullContentPanel;
            _fullContentPanelOpen = value && fullContentPanel;
        }

        /// <summary>
        /// Hides all eight collapsed mode panels but leaves the CollapsedContentPanel container and
        /// its previous and next buttons as they are.
        /// </summary>
        public void ClearCollapsedContent()
        {
            _view.CollapsedFreePlayMode.gameObject.SetActive(false);
            _view.CollapsedAnimationMode.gameObject.SetActive(false);
            _view.CollapsedExpandMode.gameObject.SetActive(false);
            _view.CollapsedArSurfaceMode.gameObject.SetActive(false);
            _view.CollapsedArImageMode.gameObject.SetActive(false);
            _view.CollapsedArObjectMode.gameObject.SetActive(false);
            _view.CollapsedAutoplayMode.gameObject.SetActive(false);
            _view.CollapsedStateDetails.gameObject.SetActive(false);
        }

        /// <summary>
        /// The title and the collapsed description are ellipsized to fit, while the expanded
        /// description field gets the full text. The text is assigned even when defaultDescription
        /// is true; in that case both description texts are hidden and only the empty label shows.
        /// </summary>
        public void SetStatePanelDetails(string title, string description, bool defaultDescription)
        {
            _view.StateDetailsTitleText.SetTextWithEllipsis(title);

            _view.StateDetailsDescriptionText.Text = description;
            _view.CollapsedStateDetailsDescriptionText.SetTextWithEllipsis(description);
            // A vertical normalized position of 1 is the top of a Unity scroll view, so each new
            // description starts scrolled to its beginning.
            _view.StateDetailsDescriptionScrollPanel.VerticalNormalizedPosition = 1f;
            _view.StateDetailsDescriptionText.gameObject.SetActive(!defaultDescription);
            _view.CollapsedStateDetailsDescriptionText.gameObject.SetActive(!defaultDescription);
            _view.StateDetailsIsEmptyLabel.gameObject.SetActive(defaultDescription);
        }

        /// <summary>
        /// The click handlers below each push Unit.Default to one subject. UniRx subjects call
        /// their observers synchronously, so subscriber code runs inside the menu click.
        /// </summary>
        void OnFreeModeClicked()
        {
            FreeModeSelect.OnNext(Unit.Default);
        }

        void OnExpandModeClicked()
        {
            ExpandModeSelect.OnNext(Unit.Default);
        }

        void OnAnimationModeClicked()
        {
            AnimationModeSelect.OnNext(Unit.Default);
        }

        void OnAutoPlayModeClicked()
        {
            AutoPlayModeSelect.OnNext(Unit.Default);
        }

        void OnSurfaceTrackingModeClicked()
        {
            SurfaceTrackingModeClicked.OnNext(Unit.Default);
        }

        void OnImageTrackingModeClicked()
        {
            ImageTrackingModeClicked.OnNext(Unit.Default);
        }

        void OnObjectTrackingModeClicked()
        {
            ObjectTrackingModeClicked.OnNext(Unit.Default);
        }

        /// <summary>
        /// The "as" cast yields null for rows whose main tag is missing or is not a
        /// SceneObjectView, and those rows are shown unhighlighted. Rows backed by a
        /// SceneObjectView follow its IsSelected flag.
        /// </summary>
        public void RefreshPartListHighlights()
        {
            foreach (var row in _view.LeftContentTreeView.Rows)
            {
                var sceneObjectView = row.Tags.MainTag as SceneObjectView;
                if (sceneObjectView != null)
                    SetHighlightForTreeRow(row, sceneObjectView.IsSelected);
                else
                    SetHighlightForTreeRow(row, false);
            }
        }

        /// <summary>
        /// Rows without a view are skipped. Otherwise the label colour and the selection visual are
        /// set together so the two never disagree.
        /// </summary>
        public void SetHighlightForRow(IMgListRowModel row, bool visible)
        {
            if (row.View != null)
            {
                row.View.Label.Color = GetTextColor(visible);
                row.View.ShowRowSelected(visible);
            }
        }

        /// <summary>
        /// Same logic as SetHighlightForRow, applied to a tree list row model.
        /// </summary>
        public void SetHighlightForTreeRow(IMgTreeListRowModel row, bool highlighted)
        {
            if (row.View != null)
            {
                row.View.Label.Color = GetTextColor(highlighted);
                row.View.ShowRowSelected(highlighted);
            }
        }

        /// <summary>
        /// Picks highlightedColor when highlighted is true and normalColor otherwise, both from the
        /// view's TextColors block.
        /// </summary>
        public Color GetTextColor(bool highlighted)
        {
            return highlighted ? _view.TextColors.highlightedColor : _view.TextColors.normalColor;
        }

        #endregion
    }
}
