/*
 * Binds a tagged UI hierarchy to typed properties, builds the child panels and the main-menu
 * model, and exposes click events as reactive streams. A Zenject factory creates the view, and the
 * constructor only stores dependencies. PopulateView must run next: it has the UI registry fill
 * the tagged properties and the colors, derives the toggle color blocks, creates the menu bar,
 * settings and comment controllers, and wires each menu option's Action to a private handler that
 * pushes onto a public Subject. Later calls then show or hide panels, build the menu bar from
 * visibility keys, fill the state-details text and set row highlights. Dispose tears down the
 * three child controllers and destroys the root object.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor.Internal;
using UniRx;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Owns no scene objects until PopulateView runs, so every member that touches a UI property,
    /// including Dispose and IsPushtoTalkButtonVisible, needs PopulateView to have been called
    /// first.
    /// </summary>
    public class PlayerUiView : IDisposable
    {
        /// <summary>
        /// Zenject placeholder factory; Create() builds a PlayerUiView with the five constructor
        /// dependencies resolved from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<PlayerUiView>
        {
        }

        #region DEPENDENCIES

        /// <summary>
        /// Creates the comment controller under CommentPanelRect during PopulateView; the result is
        /// kept in CommentPanel and disposed in Dispose.
        /// </summary>
        readonly PlayerUiCommentController.Factory _commentControllerFactory;
        /// <summary>
        /// Answers the "MainMenu.*" key queries in UpdateUiVisibility that decide which menu-bar
        /// entries appear.
        /// </summary>
        readonly PlayerUiVisibilityController _playerUiVisibilityController;
        readonly PlayerUiSettings.Factory _playerUiSettingsFactory;
        readonly MenuBar.Factory _menuBarFactory;
        /// <summary>
        /// Creates the registry that PopulateView uses to fill the tagged properties and that later
        /// serves the "Viewport" lookup.
        /// </summary>
        readonly IUiFactory _uiFactory;

        #endregion

        #region OBJECT REFERENCES

        /// <summary>
        /// Marks the root control that the registry binds. Dispose destroys its GameObject and then
        /// clears it to null, after which any member that goes through Root will fail.
        /// </summary>
        [UiTagRoot]
        public IMgControl Root { get; private set; }

        /// <summary>
        /// Found with GetComponentInParent, which searches the parent object itself and then its
        /// ancestors, so it stays null if no MgCanvas sits at or above the parent.
        /// </summary>
        public MgCanvas RootCanvas { get; private set; }

        /// <summary>
        /// The seven Subjects below are raised only by the private On*Clicked handlers that
        /// PopulateView assigns as menu-option Actions. Subscribers get Unit.Default synchronously
        /// on the calling thread and carry no payload, so they must read any state they need
        /// elsewhere.
        /// </summary>
        public readonly Subject<Unit> FreeModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> ExpandModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> AnimationModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> AutoPlayModeSelect = new Subject<Unit>();
        public readonly Subject<Unit> SurfaceTrackingModeClicked = new Subject<Unit>();
        public readonly Subject<Unit> ImageTrackingModeClicked = new Subject<Unit>();
        public readonly Subject<Unit> ObjectTrackingModeClicked = new Subject<Unit>();

        [UiTag("MenuBar")]
        public IMgControl MenuBarRect { get; private set; }
        /// <summary>
        /// Built by the MenuBar factory under MenuBarRect's transform; UpdateUiVisibility fills its
        /// entries and Dispose disposes it.
        /// </summary>
        public MenuBar MenuBar { get; private set; }

        [UiTag("SettingsPanel")]
        public IMgControl SettingsPanelRect { get; private set; }

        public PlayerUiSettings SettingsPanel { get; private set; }

        [UiTag("CommentPanel")]
        public IMgControl CommentPanelRect { get; private set; }

        public PlayerUiCommentController CommentPanel { get; private set; }

        [UiTag("PushToTalkButton")]
        public IMgButton PushToTalkButton { get; private set; }

        [UiTag("LeftPanel")]
        public IMgControl StateListPanel { get; private set; }

        [UiTag("ScreenshotButton")]
        public IMgButton ScreenshotButton { get; private set; }

        /// <summary>
        /// Starts as true and is exposed through the IReactiveProperty interface, so outside code
        /// can both read and set it; this class never changes it itself.
        /// </summary>
        private readonly ReactiveProperty<bool> _screenshotIncludeUi = new ReactiveProperty<bool>(true);
        public IReactiveProperty<bool> ScreenshotIncludeUi => _screenshotIncludeUi;

        [UiTag("PushToTalkOnIcon")]
        public IMgImage PushToTalkIconOn { get; private set; }

        [UiTag("PushToTalkOffIcon")]
        public IMgImage PushToTalkIconOff { get; private set; }

        [UiTag("OpenSettingsButton")]
        public IMgButton OpenSettingsButton { get; private set; }

        [UiTag("CloseSettingsButton")]
        public IMgButton CloseSettingsButton { get; private set; }

        [UiTag("Bottom")]
        public IMgControl BottomPanel { get; private set; }

        [UiTag("LeftContentPanel")]
        public IMgControl LeftContentPanel { get; private set; }

        [UiTag("LeftContentPanelTitle")]
        public IMgText LeftContentTitleText { get; private set; }

        [UiTag("LeftContentList")]
        public IMgList LeftContentList { get; private set; }

        [UiTag("LeftContentTreeView")]
        public IMgTreeList LeftContentTreeView { get; private set; }

        /// <summary>
        /// Takes two tag strings, unlike most properties here; the registry decides how both are
        /// used for the lookup.
        /// </summary>
        [UiTag("InputField", "PartFilterPanel")]
        public IMgInputField LeftContentTreeFilter { get; private set; }

        [UiTag("PartFilterPanel")]
        public IMgControl LeftContentTreeFilterPanel { get; private set; }

        [UiTag("NoLeftContentMessage")]
        public IMgText NoLeftContentMessage { get; private set; }

        [UiTag("RightPanel")]
        public IMgControl ToolListPanel { get; private set; }

        /// <summary>
        /// The "Content" panel holds the left, right and full content panels that
        /// SetContentPanelOpen switches.
        /// </summary>
        [UiTag("Content")]
        public IMgControl ContentPanel { get; private set; }

        [UiTag("Main")]
        public IMgControl MainPanel { get; private set; }

        [UiTag("RightContentPanel")]
        public IMgControl RightContentPanel { get; private set; }

        [UiTag("RightContentPanelTitle")]
        public IMgText RightContentTitleText { get; private set; }

        [UiTag("FullPanelList")]
        public IMgList RightContentList { get; private set; }


        [UiTag("FullPanelTextScrollablePanel")]
        public IMgControl RightContentTextPanel { get; private set; }

        [UiTag("FullPanelTextField")]
        public IMgInputField RightContentText { get; private set; }

        [UiTag("NoRightContentMessage")]
        public IMgText NoRightContentMessage { get; private set; }

        [UiTag("FullContentPanel")]
        public IMgControl FullContentPanel { get; private set; }

        #region MODES

        [UiTag("FreePlayModeOptions")]
        public IMgControl FreeModePanel { get; private set; }

        [UiTag("FreeExpandModeOptions")]
        public IMgControl FreeModeExpandPanel { get; private set; }

        /// <summary>
        /// The free-mode expand controls below are only bound here; this class attaches no handlers
        /// to them.
        /// </summary>
        [UiTag("ExpandMethodDropdown")]
        public IMgDropdown ExpansionMethodDropdown { get; private set; }

        [UiTag("ExpandPercentSlider")]
        public IMgSlider ExpansionPercentSlider { get; private set; }

        [UiTag("ExpandPointPanel")]
        public IMgControl ExpandPointPanel { get; private set; }

        [UiTag("InputField", "ExpandPointX")]
        public IMgInputField ExpandPointX { get; private set; }

        [UiTag("InputField", "ExpandPointY")]
        public IMgInputField ExpandPointY { get; private set; }

        [UiTag("InputField", "ExpandPointZ")]
        public IMgInputField ExpandPointZ { get; private set; }

        [UiTag("ExpandAxisX")]
        public IMgToggle ExpandAxisX { get; private set; }

        [UiTag("ExpandAxisY")]
        public IMgToggle ExpandAxisY { get; private set; }

        [UiTag("ExpandAxisZ")]
        public IMgToggle ExpandAxisZ { get; private set; }

        [UiTag("FreeAnimationModeOptions")]
        public IMgControl FreeModeAnimationPanel { get; private set; }

        /// <summary>
        /// Bound here, and PopulateView makes the animation dropdowns, the time slider and the
        /// play-state toggle non-interactable. This class never turns them back on.
        /// </summary>
        [UiTag("AnimationRootDropdown")]
        public IMgDropdown AnimationRootDropdown { get; private set; }

        [UiTag("AnimationDropdown")]
        public IMgDropdown AnimationDropdown { get; private set; }

        [UiTag("AnimationPlaySpeedDropdown")]
        public IMgDropdown AnimationPlaySpeedDropdown { get; private set; }

        [UiTag("AnimationPlayModeDropdown")]
        public IMgDropdown AnimationPlayModeDropdown { get; private set; }

        [UiTag("AnimationTimeSlider")]
        public IMgSlider AnimationTimeSlider { get; private set; }

        [UiTag("AnimationStateToggle")]
        public IMgToggle AnimationPlayStateToggle { get; private set; }

        [UiTag("AnimationStateTogglePlayIcon")]
        public IMgImage AnimationPlayStatePlayIcon { get; private set; }

        [UiTag("AnimationStateTogglePauseIcon")]
        public IMgImage AnimationPlayStatePauseIcon { get; private set; }
        #endregion

        #region PARTS LIST OPTIONS

        [UiTag("PartsListOptions")]
        public IMgControl PartsListOptionsPanel { get; private set; }

        [UiTag("NonPresenterPartsListOptions")]
        public IMgControl NonPresenterPartsListOptions { get; private set; } // Disabled in Presenter mode

        [UiTag("PresenterPartsListOptions")]
        public IMgControl PresenterPartsListOptions { get; private set; } // Disabled in Attendee mode

        [UiTag("VisibilityToggle")]
        public IMgToggle VisibilityToggle { get; private set; }

        [UiTag("visibilityIcon")]
        public IMgImage VisibilityIcon { get; private set; }

        [UiTag("visibilityLabel")]
        public IMgText VisibilityLabel { get; private set; }

        [UiTag("HighlightToggle")]
        public IMgToggle HighlightToggle { get; private set; }

        [UiTag("highlightIcon")]
        public IMgImage HighlightIcon { get; private set; }

        [UiTag("highlightLabel")]
        public IMgText HighlightLabel { get; private set; }

        [UiTag("FocusButton")]
        public IMgButton FocusButton { get; private set; }

        [UiTag("NonPresenterFocusButton")]
        public IMgButton NonPresenterFocusButton { get; private set; }

        [UiTag("focusIcon")]
        public IMgImage FocusIcon { get; private set; }

        [UiTag("focusLlabel")]
        public IMgText FocusLabel { get; private set; }
        #endregion

        #region COLLAPSED CONTENT

        /// <summary>
        /// Collapsed-content panels are compact versions of the right-panel options. Each menu
        /// option links one through CollapsedContent, and ClearCollapsedContent hides every one
        /// that PopulateView links.
        /// </summary>
        [UiTag("ContentCollapsed")]
        public IMgControl CollapsedContentPanel { get; private set; }

        [UiTag("CollapsedContentPreviousButton")]
        public IMgButton CollapsedContentPreviousButton { get; private set; }

        [UiTag("CollapsedContentNextButton")]
        public IMgButton CollapsedContentNextButton { get; private set; }

        [UiTag("CollapsedFreePlayMode")]
        public IMgControl CollapsedFreePlayMode { get; private set; }

        [UiTag("CollapsedExpandMode")]
        public IMgControl CollapsedExpandMode { get; private set; }

        [UiTag("CollapsedExpandSlider")]
        public IMgSlider CollapsedExpandSlider { get; private set; }

        [UiTag("CollapsedAnimationMode")]
        public IMgControl CollapsedAnimationMode { get; private set; }

        [UiTag("CollapsedAnimationDropdown")]
        public IMgDropdown CollapsedAnimationDropdown { get; private set; }

        /// <summary>
        /// The collapsed animation play-state controls use tag names built on
        /// "AnimationPlayState…", distinct from the "AnimationState…" tags of the expanded controls
        /// above, so the two sets bind to different objects.
        /// </summary>
        [UiTag("AnimationPlayStateToggle")]
        public IMgToggle CollapsedAnimationPlayStateToggle { get; private set; }

        [UiTag("AnimationPlayStateTogglePlayIcon")]
        public IMgImage CollapsedAnimationPlayStatePlayIcon { get; private set; }

        [UiTag("AnimationPlayStateTogglePauseIcon")]
        public IMgImage CollapsedAnimationPlayStatePauseIcon { get; private set; }

        [UiTag("AnimationPlayStateLabel")]
        public IMgText CollapsedAnimationPlayStateLabel { get; private set; }

        /// <summary>
        /// The surface, image and object tracking groups each pair an expanded options panel with a
        /// collapsed panel. Their mode clicks surface through SurfaceTrackingModeClicked,
        /// ImageTrackingModeClicked and ObjectTrackingModeClicked.
        /// </summary>
        [UiTag("ArSurfaceTrackingOptions")]
        public IMgControl ArSurfaceTrackingOptions { get; private set; }

        [UiTag("ArSurfaceTrackingModeDropdown")]
        public IMgDropdown ArSurfaceTrackingModeDropdown { get; private set; }

        [UiTag("ArSurfaceTrackingEnableToggle")]
        public IMgToggle ArSurfaceTrackingEnableToggle { get; private set; }

        [UiTag("ArSurfaceTrackingEnableToggleIcon")]
        public IMgImage ArSurfaceTrackingEnableToggleIcon { get; private set; }

        [UiTag("ArSurfaceTrackingAnchorToggle")]
        public IMgToggle ArSurfaceTrackingAnchorToggle { get; private set; }

        [UiTag("ArSurfaceTrackingAnchorToggleLabel")]
        public IMgText ArSurfaceTrackingAnchorToggleLabel { get; private set; }

        [UiTag("ArSurfaceTrackingRescanButton")]
        public IMgButton ArSurfaceTrackingRescanButton { get; private set; }

        [UiTag("ArSurfaceTrackingResetScaleButton")]
        public IMgButton ArSurfaceTrackingResetScaleButton { get; private set; }

        [UiTag("CollapsedArSurfaceMode")]
        public IMgControl CollapsedArSurfaceContentPanel { get; private set; }

        [UiTag("CollapsedArSurfaceDropdown")]
        public IMgDropdown CollapsedArSurfaceDropdown { get; private set; }

        [UiTag("CollapsedArSurfaceEnableToggle")]
        public IMgToggle CollapsedArSurfaceEnableToggle { get; private set; }

        [UiTag("CollapsedArSurfaceEnableToggleIcon")]
        public IMgImage CollapsedArSurfaceEnableToggleIcon { get; private set; }

        [UiTag("CollapsedArSurfaceEnableToggleLabel")]
        public IMgText CollapsedArSurfaceEnableToggleLabel { get; private set; }

        [UiTag("CollapsedArSurfaceAnchorToggle")]
        public IMgToggle CollapsedArSurfaceAnchorToggle { get; private set; }

        [UiTag("CollapsedArSurfaceAnchorToggleLabel")]
        public IMgText CollapsedArSurfaceAnchorToggleLabel { get; private set; }

        [UiTag("CollapsedArSurfaceRescanButton")]
        public IMgButton CollapsedArSurfaceRescanButton { get; private set; }

        [UiTag("CollapsedArSurfaceResetScaleButton")]
        public IMgButton CollapsedArSurfaceResetScaleButton { get; private set; }

        [UiTag("ArImageTrackingOptions")]
        public IMgControl ArImageTrackingOptions { get; private set; }

        [UiTag("ArImageTrackingModeDropdown")]
        public IMgDropdown ArImageTrackingModeDropdown { get; private set; }

        [UiTag("ArImageTrackingEnableToggle")]
        public IMgToggle ArImageTrackingEnableToggle { get; private set; }

        [UiTag("ArImageTrackingEnableToggleIcon")]
        public IMgImage ArImageTrackingEnableToggleIcon { get; private set; }

        [UiTag("ArImageTrackingRescanButton")]
        public IMgButton ArImageTrackingRescanButton { get; private set; }

        [UiTag("ArImageTrackingResetScaleButton")]
        public IMgButton ArImageTrackingResetScaleButton { get; private set; }

        [UiTag("CollapsedArImageMode")]
        public IMgControl CollapsedArImageContentPanel { get; private set; }

        [UiTag("CollapsedArImageDropdown")]
        public IMgDropdown CollapsedArImageDropdown { get; private set; }

        [UiTag("CollapsedArImageEnableToggle")]
        public IMgToggle CollapsedArImageEnableToggle { get; private set; }

        [UiTag("CollapsedArImageEnableToggleIcon")]
        public IMgImage CollapsedArImageEnableToggleIcon { get; private set; }

        [UiTag("CollapsedArImageEnableToggleLabel")]
        public IMgText CollapsedArImageEnableToggleLabel { get; private set; }

        [UiTag("CollapsedArImageRescanButton")]
        public IMgButton CollapsedArImageRescanButton { get; private set; }

        [UiTag("CollapsedArImageResetScaleButton")]
        public IMgButton CollapsedArImageResetScaleButton { get; private set; }

        [UiTag("ArObjectTrackingOptions")]
        public IMgControl ArObjectTrackingOptions { get; private set; }

        [UiTag("ArObjectTrackingModeDropdown")]
        public IMgDropdown ArObjectTrackingModeDropdown { get; private set; }

        [UiTag("ArObjectTrackingEnableToggle")]
        public IMgToggle ArObjectTrackingEnableToggle { get; private set; }

        [UiTag("ArObjectTrackingEnableToggleIcon")]
        public IMgImage ArObjectTrackingEnableToggleIcon { get; private set; }

        [UiTag("ArObjectTrackingRescanButton")]
        public IMgButton ArObjectTrackingRescanButton { get; private set; }

        [UiTag("ArObjectTrackingResetScaleButton")]
        public IMgButton ArObjectTrackingResetScaleButton { get; private set; }

        [UiTag("CollapsedArObjectMode")]
        public IMgControl CollapsedArObjectContentPanel { get; private set; }

        [UiTag("CollapsedArObjectDropdown")]
        public IMgDropdown CollapsedArObjectDropdown { get; private set; }

        [UiTag("CollapsedArObjectEnableToggle")]
        public IMgToggle CollapsedArObjectEnableToggle { get; private set; }

        [UiTag("CollapsedArObjectEnableToggleIcon")]
        public IMgImage CollapsedArObjectEnableToggleIcon { get; private set; }

        [UiTag("CollapsedArObjectEnableToggleLabel")]
        public IMgText CollapsedArObjectEnableToggleLabel { get; private set; }

        [UiTag("CollapsedArObjectRescanButton")]
        public IMgButton CollapsedArObjectRescanButton { get; private set; }

        [UiTag("CollapsedArObjectResetScaleButton")]
        public IMgButton CollapsedArObjectResetScaleButton { get; private set; }

        [UiTag("AutoplayModeOptions")]
        public IMgControl AutoplayModePanel { get; private set; }

        [UiTag("AutoplayTimeDropdown")]
        public IMgDropdown AutoplayTimeDropdown { get; private set; }

        /// <summary>
        /// Its ToggleOnClick is set to false in PopulateView, as is the collapsed autoplay
        /// toggle's.
        /// </summary>
        [UiTag("AutoplayStateToggle")]
        public IMgToggle AutoplayStateToggle { get; private set; }

        [UiTag("AutoplayStateTogglePlayIcon")]
        public IMgImage AutoplayStateTogglePlayIcon { get; private set; }

        [UiTag("AutoplayStateTogglePauseIcon")]
        public IMgImage AutoplayStateTogglePauseIcon { get; private set; }

        [UiTag("AutoplayLoopToggle")]
        public IMgToggle AutoplayLoopToggle { get; private set; }

        [UiTag("CollapsedAutoplay")]
        public IMgControl CollapsedAutoplayContentPanel { get; private set; }

        [UiTag("CollapsedAutoplayTimingDropdown")]
        public IMgDropdown CollapsedAutoplayTimeDropdown { get; private set; }

        [UiTag("CollapsedAutoplayStateToggle")]
        public IMgToggle CollapsedAutoplayStateToggle { get; private set; }

        [UiTag("CollapsedAutoplayStateLabel")]
        public IMgText CollpasedAutoplayStateLabel { get; private set; }

        [UiTag("CollapsedAutoplayStateTogglePlayIcon")]
        public IMgImage CollapsedAutoplayStateTogglePlayIcon { get; private set; }

        [UiTag("CollapsedAutoplayStateTogglePauseIcon")]
        public IMgImage CollapsedAutoplayStateTogglePauseIcon { get; private set; }
        #endregion

        #region STATE DETAILS OPTIONS

        /// <summary>
        /// Filled by SetStatePanelDetails. Either the description field or the empty label is
        /// shown, depending on its defaultDescription flag.
        /// </summary>
        [UiTag("SlideDetailsOptions")]
        public IMgControl StateDetailsPanel { get; private set; }

        [UiTag("SlideDescriptionTitle")]
        public IMgText StateDetailsTitleText { get; private set; }

        [UiTag("SlideNoDescription")]
        public IMgText StateDetailsIsEmptyLabel { get; private set; }

        [UiTag("SlideDescriptionField")]
        public IMgInputField StateDetailsDescriptionText { get; private set; }

        [UiTag("SlideDescriptionScrollView")]
        public IMgScrollPanel StateDetailsDescriptionScrollPanel { get; private set; }

        #endregion

        #region STATE DETAILS COLLAPSED CONTENT

        [UiTag("CollapsedSlideDetails")]
        public IMgControl CollapsedStateDetails { get; private set; }

        [UiTag("CollapsedSlideDetailsDescriptionText")]
        public IMgText CollapsedStateDetailsDescriptionText { get; private set; }

        [UiTag("CollapsedSlideDetailsIsEmptyLabel")]
        public IMgText CollapsedStateDetailsIsEmptyLabel { get; private set; }
        #endregion

        #region COLORS

        /// <summary>
        /// These Color properties are bound through UiTag like the controls. PopulateView reads
        /// them right after the registry call to build the ColorBlocks below, so the registry has
        /// to set them before that point.
        /// </summary>
        [UiTag("HighlightedText")]
        public Color HighlightedTextColor { get; private set; }

        [UiTag("DefaultText")]
        public Color DefaultTextColor { get; private set; }

        [UiTag("DisabledText")]
        public Color DisabledTextColor { get; private set; }

        [UiTag("HighlightedIcon")]
        public Color HighlightedIconColor { get; private set; }

        [UiTag("DefaultIcon")]
        public Color DefaultIconColor { get; private set; }

        [UiTag("DisabledIcon")]
        public Color DisabledIconColor { get; private set; }

        [UiTag("defaultbackground")]
        public Color DefaultWindowBackgroundColor { get; private set; }

        [UiTag("defaultnormal")]
        public Color ToggleDefaultNormalColor { get; private set; }

        [UiTag("defaulthighlighted")]
        public Color ToggleDefaultHighlightedColor { get; private set; }

        [UiTag("defaultpressed")]
        public Color ToggleDefaultPressedColor { get; private set; }

        [UiTag("defaultdisabled")]
        public Color ToggleDefaultDisabledColor { get; private set; }

        [UiTag("checkednormal")]
        public Color ToggleCheckedNormalColor { get; private set; }

        [UiTag("checkedhighlighted")]
        public Color ToggleCheckedHighlightedColor { get; private set; }

        [UiTag("checkedpressed")]
        public Color ToggleCheckedPressedColor { get; private set; }

        [UiTag("checkeddisabled")]
        public Color ToggleCheckedDisabledColor { get; private set; }

        [UiTag("AlternativeCheckedNormal")]
        public Color AltCheckedNormalColor { get; private set; }

        [UiTag("AlternativeCheckedHighlighted")]
        public Color AltCheckedHighlightedColor { get; private set; }



        /// <summary>
        /// ColorBlock is a struct and these properties hold values. PopulateView builds them from
        /// the tagged colors, and callers get copies, so changing a returned block does not change
        /// the stored one.
        /// </summary>
        public ColorBlock ToggleDefaultColors { get; private set; }
        public ColorBlock ToggleCheckedColors { get; private set; }
        /// <summary>
        /// Menu-item blocks use the window background for the normal and disabled states, so an
        /// idle menu item blends with the window until it is highlighted or pressed.
        /// </summary>
        public ColorBlock ToggleMenuItemDefaultColors { get; private set; }
        public ColorBlock YellowBackgroundToggleDefaultColors { get; private set; }
        public ColorBlock YellowBackgroundToggleCheckedColors { get; private set; }
        #endregion

        #region DIALOG POPUP UI

        [UiTag("MenuWindowParent")]
        public IMgControl MenuWindowParentPanel { get; private set; }

        /// <summary>
        /// Not tagged. PopulateView creates it as a new MgViewport GameObject placed under the
        /// control that the registry returns for "Viewport".
        /// </summary>
        public IMgViewport Viewport { get; private set; }

        [UiTag("NotificationWindowContent")]
        public IMgControl NotificationWindowPanel { get; private set; }
        #endregion

        #endregion

        /// <summary>
        /// These three flags mirror the active state that SetContentPanelOpen last set on the
        /// content panels and feed ContentListIsOpen. Showing a panel directly through its
        /// GameObject leaves them stale.
        /// </summary>
        bool _rightContentPanelOpen = false;
        bool _leftContentPanelOpen = false;
        bool _fullContentPanelOpen = false;

        #region MAIN MENU

        /// <summary>
        /// Holds the four top-level entries in the order Modes, PartsList, AR, StateDetails. That
        /// order differs from the menu-bar order that UpdateUiVisibility builds.
        /// </summary>
        public List<MainMenuItem> MainMenuItems { get; private set; }

        public MainMenuItem FreePlayModeMenuItem { get; private set; }
        public MainMenuItem PartsListMenuItem { get; private set; }
        public MainMenuItem ArModeMenuItem { get; private set; }
        public MainMenuItem StateDetailsMenuItem { get; private set; }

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
        /// Pairs a menu-bar option with the content title and the options to list.
        /// UseFullContentPanel is true only for the state-details entry built in PopulateView.
        /// </summary>
        public class MainMenuItem
        {
            public MenuBar.MenuOption MenuOption;
            public string ContentTitle;
            public List<MainMenuItemOption> MenuItemOptions;
            public bool UseFullContentPanel;

            /// <summary>
            /// Copies the params array into a new List, so later changes to MenuItemOptions do not
            /// touch the caller's array. Passing no options gives an empty list, as ArModeMenuItem
            /// does.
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
        /// Describes one selectable row: its text, the panel shown on the right side, the compact
        /// panel shown when collapsed, and the Action run on click. Content fields and Action may
        /// be null; the parts-list options, for example, have no CollapsedContent or Action.
        /// </summary>
        public class MainMenuItemOption
        {
            public string OptionText;
            /// <summary>
            /// Defaults to true; nothing in this class sets it to false.
            /// </summary>
            public bool IsInteractable = true;
            public IMgControl RightPanelContent;
            public IMgControl CollapsedContent;
            public Action Action;
        }
        #endregion

        /// <summary>
        /// Row texts used as OptionText for the free-play and parts-list options. The AR options
        /// and the state-details option use inline literals instead.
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
        /// Set in PopulateView and kept afterwards for the "Viewport" lookup.
        /// </summary>
        IUiRegistry _uiRegistry;

        /// <summary>
        /// True when any content panel is shown according to the flags. SetContentPanelOpen always
        /// sets the left and right flags to the same value, so in practice this means the split
        /// pair or the full panel is open.
        /// </summary>
        public bool ContentListIsOpen => _leftContentPanelOpen || _rightContentPanelOpen || _fullContentPanelOpen;

        /// <summary>
        /// Reads activeSelf, the button's own active flag. A button under an inactive parent still
        /// reports true even though it is not shown.
        /// </summary>
        public bool IsPushtoTalkButtonVisible
        {
            get { return PushToTalkButton.gameObject.activeSelf; }
            set { PushToTalkButton.gameObject.SetActive(value); }
        }

        /// <summary>
        /// Only stores the injected dependencies. No UI exists yet, so every UI property is null
        /// until PopulateView runs.
        /// </summary>
        [Inject]
        public PlayerUiView(
            PlayerUiCommentController.Factory commentControllerFactory,
            PlayerUiVisibilityController playerUiVisibilityController,
            PlayerUiSettings.Factory playerUiSettingsFactory,
            MenuBar.Factory menuBarFactory,
            IUiFactory newUIWindowViewFactory)
        {
            _commentControllerFactory = commentControllerFactory;
            _playerUiVisibilityController = playerUiVisibilityController;
            _playerUiSettingsFactory = playerUiSettingsFactory;
            _menuBarFactory = menuBarFactory;
            _uiFactory = newUIWindowViewFactory;
        }

        /// <summary>
        /// Must run exactly once before the view is used. It fills the tagged properties through
        /// the registry, creates the child controllers, sets initial interactability, builds the
        /// color blocks, creates the viewport and builds the main-menu model. The order matters
        /// because each later step reads properties that the registry call fills in.
        /// </summary>
        public void PopulateView(GameObject parent)
        {
            _uiRegistry = _uiFactory.Create(parent.transform);
            // Everything below dereferences tagged properties such as Root, MenuBarRect and the
            // Color values, so it relies on this call having set them.
            _uiRegistry.PopulateView(this);

            RootCanvas = parent.transform.GetComponentInParent<MgCanvas>();

            Root.RectTransform.FillToParent();

            // The three child controllers are created under their tagged placeholder transforms.
            // Dispose disposes the same three.
            MenuBar = _menuBarFactory.Create(MenuBarRect.transform);
            SettingsPanel = _playerUiSettingsFactory.Create(SettingsPanelRect.transform);
            CommentPanel = _commentControllerFactory.Create(CommentPanelRect.transform);

            // Initial interactability: the right-panel text and the state description are shown
            // read-only, and the animation controls start disabled until something outside this
            // class enables them.
            RightContentText.interactable = false;
            AnimationDropdown.interactable = false;
            AnimationPlayModeDropdown.interactable = false;
            AnimationPlaySpeedDropdown.interactable = false;
            AnimationTimeSlider.interactable = false;
            AnimationPlayStateToggle.interactable = false;
            CollapsedAnimationDropdown.interactable = false;

            AutoplayStateToggle.ToggleOnClick = false;
            CollapsedAutoplayStateToggle.ToggleOnClick = false;
            StateDetailsDescriptionText.interactable = false;


            #region COLOR BLOCKS

            // Copy, modify, assign back. C# will not compile a field assignment on a struct
            // returned by a property, so each block is changed on a local copy and then stored.
            // Fields left unassigned keep the value the property held before.
            var tempToggleDefaultColors = ToggleDefaultColors;
            tempToggleDefaultColors.normalColor = ToggleDefaultNormalColor;
            tempToggleDefaultColors.highlightedColor = ToggleDefaultHighlightedColor;
            tempToggleDefaultColors.pressedColor = ToggleDefaultPressedColor;
            tempToggleDefaultColors.disabledColor = ToggleDefaultDisabledColor;
            tempToggleDefaultColors.fadeDuration = 0.1f;
            tempToggleDefaultColors.colorMultiplier = 1f;

            ToggleDefaultColors = tempToggleDefaultColors;

            var tempToggleCheckedColors = ToggleCheckedColors;
            tempToggleCheckedColors.normalColor = ToggleCheckedNormalColor;
            tempToggleCheckedColors.highlightedColor = ToggleCheckedHighlightedColor;
            tempToggleCheckedColors.pressedColor = ToggleCheckedPressedColor;
            tempToggleCheckedColors.disabledColor = ToggleCheckedDisabledColor;
            tempToggleCheckedColors.fadeDuration = 0.1f;
            tempToggleCheckedColors.colorMultiplier = 1f;

            ToggleCheckedColors = tempToggleCheckedColors;

            // Menu-item colors: normal and disabled use the window background, highlight uses the
            // toggle's normal color, and pressed uses the toggle's pressed color.
            var tempToggleMenuItemDefaultColors = ToggleMenuItemDefaultColors;
            tempToggleMenuItemDefaultColors.normalColor = DefaultWindowBackgroundColor;
            tempToggleMenuItemDefaultColors.highlightedColor = ToggleDefaultNormalColor;
            tempToggleMenuItemDefaultColors.pressedColor = ToggleDefaultPressedColor;
            tempToggleMenuItemDefaultColors.disabledColor = DefaultWindowBackgroundColor;
            tempToggleMenuItemDefaultColors.fadeDuration = 0.1f;
            tempToggleMenuItemDefaultColors.colorMultiplier = 1f;

            ToggleMenuItemDefaultColors = tempToggleMenuItemDefaultColors;

            // Unchecked yellow-background toggles match the default toggle except when pressed,
            // where they use the checked highlighted color.
            var tempYellowBackgroundToggleDefaultColors = YellowBackgroundToggleDefaultColors;
            tempYellowBackgroundToggleDefaultColors.normalColor = ToggleDefaultNormalColor;
            tempYellowBackgroundToggleDefaultColors.highlightedColor = ToggleDefaultHighlightedColor;
            tempYellowBackgroundToggleDefaultColors.pressedColor = ToggleCheckedHighlightedColor;
            tempYellowBackgroundToggleDefaultColors.disabledColor = ToggleDefaultDisabledColor;
            tempYellowBackgroundToggleDefaultColors.fadeDuration = 0.1f;
            tempYellowBackgroundToggleDefaultColors.colorMultiplier = 1f;

            YellowBackgroundToggleDefaultColors = tempYellowBackgroundToggleDefaultColors;

            // Checked yellow-background toggles use the alternative checked colors for normal and
            // highlighted, the plain checked normal color when pressed, and the checked disabled
            // color.
            var tempYellowBackgroundToggleCheckedColors = YellowBackgroundToggleCheckedColors;
            tempYellowBackgroundToggleCheckedColors.normalColor = AltCheckedNormalColor;
            tempYellowBackgroundToggleCheckedColors.highlightedColor = AltCheckedHighlightedColor;
            tempYellowBackgroundToggleCheckedColors.pressedColor = ToggleCheckedNormalColor;
            tempYellowBackgroundToggleCheckedColors.disabledColor = ToggleCheckedDisabledColor;
            tempYellowBackgroundToggleCheckedColors.fadeDuration = 0.1f;
            tempYellowBackgroundToggleCheckedColors.colorMultiplier = 1f;

            YellowBackgroundToggleCheckedColors = tempYellowBackgroundToggleCheckedColors;
            #endregion

            // If the menu-window parent has an image, raycastTarget is turned off so that image
            // does not catch pointer events meant for the UI under it.
            var image = MenuWindowParentPanel.GetComponent<IMgImage>();
            if (image != null)
            {
                image.raycastTarget = false;
            }

            // The registry lookup by name "Viewport" is separate from the tagged properties, which
            // is why _uiRegistry is kept as a field.
            var viewportRect = _uiRegistry.Get<IMgControl>("Viewport");

            //set viewport panel position
            var viewportRoot = viewportRect.gameObject;
            Viewport = new GameObject("ExplorerPlayerMainViewport").AddComponent<MgViewport>();
            // SetParent with one argument keeps the world transform, which can leave a non-unit
            // local scale under a scaled canvas. Resetting localScale to one before filling the
            // parent avoids that.
            Viewport.RectTransform.SetParent(viewportRoot.transform);
            Viewport.RectTransform.localScale = Vector3.one;
            Viewport.RectTransform.FillToParent();


            #region MAIN MENU SETUP

            // Each free-play option links its expanded panel, its collapsed panel and a handler.
            // Choosing the option runs the handler, which raises the matching Subject, for example
            // OnExpandModeClicked raises ExpandModeSelect.
            FreePlayModeCustomOption = new MainMenuItemOption()
            {
                OptionText = FreePlay_RowText,
                RightPanelContent = FreeModePanel,
                CollapsedContent = CollapsedFreePlayMode,
                Action = OnFreeModeClicked
            };

            FreePlayModeExpandOption = new MainMenuItemOption()
            {
                OptionText = FreePlayExpand_RowText,
                RightPanelContent = FreeModeExpandPanel,
                CollapsedContent = CollapsedExpandMode,
                Action = OnExpandModeClicked
            };

            FreePlayModeAnimationOption = new MainMenuItemOption()
            {
                OptionText = FreePlayAnimation_RowText,
                RightPanelContent = FreeModeAnimationPanel,
                CollapsedContent = CollapsedAnimationMode,
                Action = OnAnimationModeClicked
            };

            FreePlayModeAutoPlayOption = new MainMenuItemOption()
            {
                OptionText = FreePlayAutoPlay_RowText,
                RightPanelContent = AutoplayModePanel,
                CollapsedContent = CollapsedAutoplayContentPanel,
                Action = OnAutoPlayModeClicked
            };

            // Parts options carry only the text and the right panel, with no collapsed content and
            // no Action, so selecting them raises no Subject.
            PartsMenuItemOption = new MainMenuItemOption()
            {
                OptionText = PartsList_RowText,
                RightPanelContent = PartsListOptionsPanel
            };

            // The AR options are built and exposed as properties but are not added to
            // ArModeMenuItem below, which is created with no options.
            ArSurfaceModeMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Surface tracking",
                RightPanelContent = ArSurfaceTrackingOptions,
                CollapsedContent = CollapsedArSurfaceContentPanel,
                Action = OnSurfaceTrackingModeClicked
            };

            ArImageModeMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Image tracking",
                RightPanelContent = ArImageTrackingOptions,
                CollapsedContent = CollapsedArImageContentPanel,
                Action = OnImageTrackingModeClicked
            };

            ArObjectModeMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Object tracking",
                RightPanelContent = ArObjectTrackingOptions,
                CollapsedContent = CollapsedArObjectContentPanel,
                Action = OnObjectTrackingModeClicked
            };

            // Has no RightPanelContent because its menu item uses the full content panel, and it
            // has no Action, so selecting it raises nothing.
            StateDetailsMenuItemOption = new MainMenuItemOption()
            {
                OptionText = "Description",
                CollapsedContent = CollapsedStateDetails
            };

            FreePlayModeMenuItem = new MainMenuItem(
                MenuBar.MenuOption.Modes,
                MenuBar.MenuOptionName(MenuBar.MenuOption.Modes),
                false,
                FreePlayModeCustomOption,
                FreePlayModeExpandOption,
                FreePlayModeAnimationOption,
                FreePlayModeAutoPlayOption);

            // Gets its own inline option instance rather than PartsMenuItemOption. Both point at
            // PartsListOptionsPanel with the same text, but they are different objects.
            PartsListMenuItem = new MainMenuItem(
                MenuBar.MenuOption.PartsList,
                MenuBar.MenuOptionName(MenuBar.MenuOption.PartsList),
                false,
                new MainMenuItemOption()
                {
                    OptionText = PartsList_RowText,
                    RightPanelContent = PartsListOptionsPanel
                });

            ArModeMenuItem = new MainMenuItem(
                MenuBar.MenuOption.AR,
                MenuBar.MenuOptionName(MenuBar.MenuOption.AR),
                false);

            StateDetailsMenuItem = new MainMenuItem(
                MenuBar.MenuOption.StateDetails,
                MenuBar.MenuOptionName(MenuBar.MenuOption.StateDetails),
                true, //using full content window,
                StateDetailsMenuItemOption);

            MainMenuItems = new List<MainMenuItem>()
            {
                FreePlayModeMenuItem,
                PartsListMenuItem,
                ArModeMenuItem,
                StateDetailsMenuItem
            };

            #endregion
        }

        /// <summary>
        /// Assumes PopulateView ran, since SettingsPanel, CommentPanel and MenuBar are dereferenced
        /// without null checks. After this call Root is null, so members that go through Root no
        /// longer work.
        /// </summary>
        public void Dispose()
        {
            SettingsPanel.Dispose();
            CommentPanel.Dispose();
            MenuBar.Dispose();

            // The cast to UnityEngine.Object uses Unity's overloaded equality, so a root that is
            // already destroyed compares equal to null and is skipped. A Root that is not a
            // UnityEngine.Object also casts to null and is skipped.
            if ((Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(Root.gameObject);
            }

            Root = null;
        }

        /// <summary>
        /// Shows presenter or attendee parts options, then builds the top-bar list in the order
        /// StateDetails, Modes, AR, Separator, PartsList and hands it to the menu bar. Modes needs
        /// isPresenter and AR needs arSupported, besides their visibility keys. Example: attendee,
        /// AR supported, all keys visible gives StateDetails, AR, Separator, PartsList.
        /// </summary>
        public void UpdateUiVisibility(bool isPresenter, bool arSupported)
        {
            PresenterPartsListOptions.gameObject.SetActive(isPresenter);
            NonPresenterPartsListOptions.gameObject.SetActive(!isPresenter);

            var topBarOptions = new List<MenuBar.MenuOption>();

            if (_playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.StateDetails"))
                topBarOptions.Add(MenuBar.MenuOption.StateDetails);

            if (isPresenter && _playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.Modes"))
                topBarOptions.Add(MenuBar.MenuOption.Modes);

            //AR menu option
            if (arSupported && _playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.AR"))
                topBarOptions.Add(MenuBar.MenuOption.AR);

            // A separator is added only when at least one entry comes before it, so the list never
            // starts with one. With no earlier entries, only PartsList can appear.
            if (topBarOptions.Count > 0)
                topBarOptions.Add(MenuBar.MenuOption.Separator);
            
            if (_playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.PartsList"))
                topBarOptions.Add(MenuBar.MenuOption.PartsList);

            // Drops a trailing separator. Example: presenter with PartsList hidden builds
            // StateDetails, Modes, Separator, and this leaves StateDetails, Modes.
            if (topBarOptions.Count > 0 && topBarOptions[topBarOptions.Count - 1] == MenuBar.MenuOption.Separator)
                topBarOptions.RemoveAt(topBarOptions.Count - 1);
            
            MenuBar.PopulateMenuBar(topBarOptions);
        }


        /// <summary>
        /// Shows either the split left/right pair or the full panel, never both. value false hides
        /// all three. Example: (true, true) hides left and right and shows full; (true, false)
        /// shows left and right and hides full. The flags are set to the same results so
        /// ContentListIsOpen matches.
        /// </summary>
        public void SetContentPanelOpen(bool value, bool fullContentPanel = false)
        {
            LeftContentPanel.gameObject.SetActive(value && !fullContentPanel);
            RightContentPanel.gameObject.SetActive(value && !fullContentPanel);
            FullContentPanel.gameObject.SetActive(value && fullContentPanel);

            _leftContentPanelOpen = value && !fullContentPanel;
            _rightContentPanelOpen = value && !fullContentPanel;
            _fullContentPanelOpen = value && fullContentPanel;
        }

        /// <summary>
        /// Hides every collapsed panel that PopulateView links as a menu option's CollapsedContent:
        /// the free-play, expand, animation, autoplay, the three AR tracking panels and state
        /// details. Callers can then show just the one they want.
        /// </summary>
        public void ClearCollapsedContent()
        {
            CollapsedFreePlayMode.gameObject.SetActive(false);
            CollapsedAnimationMode.gameObject.SetActive(false);
            CollapsedExpandMode.gameObject.SetActive(false);
            CollapsedArSurfaceContentPanel.gameObject.SetActive(false);
            CollapsedArImageContentPanel.gameObject.SetActive(false);
            CollapsedArObjectContentPanel.gameObject.SetActive(false);
            CollapsedAutoplayContentPanel.gameObject.SetActive(false);
            CollapsedStateDetails.gameObject.SetActive(false);
        }

        /// <summary>
        /// The description text is written to both the full and collapsed fields even when
        /// defaultDescription is true; that flag only controls which objects are visible. Example:
        /// defaultDescription true hides both description fields and shows the full-panel empty
        /// label, while the collapsed empty label stays hidden either way.
        /// </summary>
        public void SetStatePanelDetails(string title, string description, bool defaultDescription)
        {
            StateDetailsTitleText.SetTextWithEllipsis(title);

            StateDetailsDescriptionText.Text = description;
            CollapsedStateDetailsDescriptionText.SetTextWithEllipsis(description);

            // Resets the scroll position to 1 so a new description does not keep the previous
            // one's scroll offset.
            StateDetailsDescriptionScrollPanel.VerticalNormalizedPosition = 1;

            StateDetailsDescriptionText.gameObject.SetActive(!defaultDescription);
            CollapsedStateDetailsDescriptionText.gameObject.SetActive(!defaultDescription);
            CollapsedStateDetailsIsEmptyLabel.gameObject.SetActive(false);

            StateDetailsIsEmptyLabel.gameObject.SetActive(defaultDescription);
        }

        /// <summary>
        /// The seven handlers below are assigned as menu-option Actions in PopulateView. Each
        /// pushes Unit.Default to its Subject, whose subscribers run synchronously inside the
        /// click.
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
        /// Recomputes every tree row's highlight. Rows tagged with a SceneObjectView follow its
        /// IsSelected value, and any other row is cleared, so stale highlights on rows that are no
        /// longer scene objects are removed too.
        /// </summary>
        public void RefreshPartListHighlights()
        {
            foreach (var row in LeftContentTreeView.Rows)
            {
                var sceneGo = row.Tags.MainTag as SceneObjectView;
                if (sceneGo != null)
                {
                    SetHighlightForTreeRow(row, sceneGo.IsSelected);
                }
                else
                {
                    SetHighlightForTreeRow(row, false);
                }
            }
        }


        /// <summary>
        /// Highlights a flat-list row by recoloring its "txt_label" element and showing its
        /// "RowSelect" overlay. A row whose View is null is skipped and nothing is stored, so the
        /// highlight has to be applied again once the row has a view.
        /// </summary>
        public void SetHighlightForRow(IMgListRowModel row, bool visible)
        {
            if (row.View != null)
            {
                // List rows are looked up as IMgImage under "txt_label", while tree rows in
                // SetHighlightForTreeRow use IMgText under "txt_Label". The two row templates are
                // queried differently.
                var rowText = row.View.Registry.Get<IMgImage>("txt_label");
                var rowHighlight = row.View.Registry.Get<IMgImage>("RowSelect");

                rowText.Color = visible ? HighlightedTextColor : DefaultTextColor;
                rowHighlight.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Tree-row version: shows or hides the "ButtonHighlight" overlay and sets the "txt_Label"
        /// text color to the highlighted or default color. Rows without a View are skipped, so
        /// RefreshPartListHighlights is how highlights get reapplied later.
        /// </summary>
        public void SetHighlightForTreeRow(IMgTreeListRowModel row, bool highlighted)
        {
            if (row.View != null)
            {
                var color = highlighted ? HighlightedTextColor : DefaultTextColor;

                var rowHighlight = row.View.Registry.Get<IMgImage>("ButtonHighlight");
                rowHighlight.gameObject.SetActive(highlighted);

                var rowText = row.View.Registry.Get<IMgText>("txt_Label");
                rowText.Color = color;
            }
        }

    }
}
