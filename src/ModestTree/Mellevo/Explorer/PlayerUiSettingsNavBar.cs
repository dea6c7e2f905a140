/*
 * Builds a horizontal bar of settings navigation buttons. It decides which buttons appear, and
 * whether each can be pressed, from connection state, presenter role, AR state, VR selection,
 * camera lock and UI visibility keys. Construct creates the view, fills the list once and rebuilds
 * it whenever any of those sources changes. Selection lives in one reactive property: a clicked
 * row model sets its IsSelected, which writes that property, which then re-highlights every
 * button. Row views are wired only when the list attaches them, and the bar's width follows the
 * list's horizontal layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiSettingsNavBar : DisposableCollectorBase
    {
        /// <summary>
        /// None means nothing is selected; it never gets a row, and GetIcon throws for it.
        /// </summary>
        public enum NavButton
        {
            None,
            Lessons,
            Multiplayer,
            Invites,
            Camera,
            Voice,
            Quit
        }

        /// <summary>
        /// This is exposed as a writable property, so outside writes also trigger
        /// UpdateHighlightedButtons through the subscription made in Construct.
        /// </summary>
        public IReactiveProperty<NavButton> CurrentSelectedNavType => _currentNavOption;
        private readonly ReactiveProperty<NavButton> _currentNavOption = new ReactiveProperty<NavButton>();
        /// <summary>
        /// Holds only the buttons currently in the list, rebuilt on every repopulation; it is used
        /// for interactability checks and highlighting.
        /// </summary>
        private readonly Dictionary<NavButton, NavBarButtonModel> _navButtons = new Dictionary<NavButton, NavBarButtonModel>();

        private readonly PlayerUiVisibilityController _playerUiVisibilityController;
        private readonly ExplorerSceneController _sceneController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly ExplorerClient _explorerClient;
        private readonly PlayerCamera _playerCamera;
        private readonly IUiFactory _uiFactory;
        private readonly Transform _parent;

        private IUiRegistry _registry;
        private View _view;

        public bool Show
        {
            get => _show.Value;
            set => _show.Value = value;
        }
        /// <summary>
        /// Starts true, so the bar is shown, and the subscription in Construct applies that value
        /// at once.
        /// </summary>
        private readonly ReactiveProperty<bool> _show = new ReactiveProperty<bool>(true);

        /// <summary>
        /// playerCamera is optional and may be null; each use of it is guarded.
        /// </summary>
        public PlayerUiSettingsNavBar(PlayerUiVisibilityController playerUiVisibilityController, ExplorerSceneController sceneController,
            ProductSceneSettings sceneSettings, ExplorerClient explorerClient, [InjectOptional]PlayerCamera playerCamera, IUiFactory uiFactory,
            Transform parent)
        {
            _playerUiVisibilityController = playerUiVisibilityController;
            _sceneController = sceneController;
            _sceneSettings = sceneSettings;
            _explorerClient = explorerClient;
            _playerCamera = playerCamera;
            _uiFactory = uiFactory;
            _parent = parent;
        }

        [Inject]
        public void Construct()
        {
            _registry = _uiFactory.Create(_parent);
            _view = _registry.CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            // A fixed horizontal list lets LayoutTotalWidth drive the bar's size in
            // UpdateNavBarSize.
            _view.ButtonList.Scrollable = false;
            _view.ButtonList.ListLayout = MgListLayout.Horizontal;

            // Populates once before any subscriptions, so the bar has buttons even if none of the
            // sources below emit.
            RepopulateNavBar();

            ObservableEx.ParameterlessMerge(_sceneController.IsArEnabled, _explorerClient.IsConnected, _explorerClient.Presenter)
                .Subscribe(_ => RepopulateNavBar())
                .AddTo(this);

            // Camera lock only affects the bar when a camera was injected.
            if (_playerCamera != null)
            {
                _playerCamera.CameraTypeLocked.Subscribe(_ => RepopulateNavBar()).AddTo(this);
            }

            _currentNavOption.Subscribe(_ => UpdateHighlightedButtons()).AddTo(this);

            // Row views are hooked up when the list attaches them, not at AddRow time.
            _view.ButtonList.ViewAttachedStream.Subscribe(StateListPopulator).AddTo(this);
            _view.ButtonList.HorizontalLayoutUpdatedStream.Subscribe(_ => UpdateNavBarSize()).AddTo(this);
            _show.Subscribe(OnVisibilityChanged).AddTo(this);
        }

        public override void Dispose()
        {
            _uiFactory.DespawnView(_view);
            _view = null;
            base.Dispose();
        }

        /// <summary>
        /// The cast relies on each row having been added with a NavBarButtonModel as its main tag,
        /// which RepopulateNavBar does.
        /// </summary>
        private void StateListPopulator(IMgListRowModel model)
        {
            ((NavBarButtonModel)model.Tags.MainTag).HookupView(model);
        }

        /// <summary>
        /// Rebuilds the buttons in the fixed order Lessons, Invites, Multiplayer, Camera, Voice,
        /// Quit, then sets interactability and keeps or repairs the selection. For example, a
        /// connected non-presenter outside VR, with the camera unlocked and every key visible, gets
        /// Multiplayer, Camera, Voice and Quit: Lessons needs to be offline or the presenter, and
        /// Invites needs the presenter.
        /// </summary>
        private void RepopulateNavBar()
        {
            var newNavOptions = new List<NavButton>();

            // Lessons is offered when offline or to the presenter of a session.
            if (!_explorerClient.IsConnected.Value || _explorerClient.IsPresenter)
            {
                if (_playerUiVisibilityController.ResolveUiKeyVisibility("Settings.Lessons"))
                    newNavOptions.Add(NavButton.Lessons);
            }

            if(_explorerClient.IsConnected.Value && _explorerClient.IsPresenter &&
               _playerUiVisibilityController.ResolveUiKeyVisibility("Settings.InvitePlayer"))
                newNavOptions.Add(NavButton.Invites);

            if (_explorerClient.IsConnected.Value &&
               _playerUiVisibilityController.ResolveUiKeyVisibility("Settings.Multiplayer"))
                newNavOptions.Add(NavButton.Multiplayer);

            // A missing camera counts as unlocked.
            var lockCameraType = _playerCamera?.CameraTypeLocked.Value ?? false;
            var isVr = _sceneSettings.Project.IsVrSelected;
            //if [vr mode] button is shown, never show camera (the content gets in the way)
            if (!lockCameraType && !isVr && _playerUiVisibilityController.ResolveUiKeyVisibility("Settings.CameraSettings"))
                newNavOptions.Add(NavButton.Camera);

            if (_explorerClient.IsConnected.Value &&
                _playerUiVisibilityController.ResolveUiKeyVisibility("Settings.VoiceSettings"))
                newNavOptions.Add(NavButton.Voice);

            // Quit is added unconditionally, so the list is never empty.
            newNavOptions.Add(NavButton.Quit);

            // New models are created on every rebuild, so per-button state does not carry over;
            // the selection is restored from _currentNavOption at the end.
            _navButtons.Clear();
            _view.ButtonList.ClearRows();

            foreach (var buttonType in newNavOptions)
            {
                var model = new NavBarButtonModel(buttonType);
                
                model.Sprite.Value = GetIcon(buttonType);
                var rowModel = _view.ButtonList.AddRow(model);
                // Only true values pass the filter, so UpdateHighlightedButtons clearing other
                // buttons does not change the selection; the subscription is tied to the row
                // model.
                model.IsSelected.Where(isSelected => isSelected).Subscribe(_ => SetSelectedNav(buttonType)).AddTo(rowModel);

                _navButtons.Add(buttonType, model);
            }

            //build out interactable props
            if (_navButtons.TryGetValue(NavButton.Lessons, out var lessonModel))
                lessonModel.IsInteractable.Value = !_sceneSettings.IsEditor && (_explorerClient.IsConnected.Value ? _explorerClient.IsPresenter : true);

            // Lessons, set just above, is disabled in the editor and, when connected, for
            // non-presenters; the asserts below restate the connection rules used when the buttons
            // were added.
            if (_navButtons.TryGetValue(NavButton.Multiplayer, out var multiplayerModel))
            {
                Assert.That(_explorerClient.IsConnected.Value);
                multiplayerModel.IsInteractable.Value = true;
            }

            if (_navButtons.TryGetValue(NavButton.Invites, out var isPresenterModel))
            {
                Assert.That(_explorerClient.IsConnected.Value);
                // Invites is only added for the presenter, so this mirrors the condition that
                // added it.
                isPresenterModel.IsInteractable.Value = _explorerClient.IsPresenter;
            }

            if (_navButtons.TryGetValue(NavButton.Voice, out var voiceModel))
            {
                Assert.That(_explorerClient.IsConnected.Value);
                voiceModel.IsInteractable.Value = true;
            }
                
            if (_navButtons.TryGetValue(NavButton.Camera, out var cameraModel))
                cameraModel.IsInteractable.Value = !_sceneController.IsArEnabled.Value;

            if (_navButtons.TryGetValue(NavButton.Quit, out var quitModel))
                quitModel.IsInteractable.Value = !_sceneSettings.IsEditor;

            // Reselects when nothing is selected, or when the current option was dropped or
            // disabled. For example, if Invites is selected and the player stops being the
            // presenter, Invites is gone and the first interactable button is chosen instead.
            if (!_currentNavOption.HasValue || _currentNavOption.Value == NavButton.None ||
                (_currentNavOption.HasValue && _currentNavOption.Value != NavButton.None &&
                 (!newNavOptions.Contains(_currentNavOption.Value) || !_navButtons[_currentNavOption.Value].IsInteractable.Value)))
            {
                //set to the first valid nav option when nothing is selected
                var navButton = newNavOptions.FirstOrDefault(navOption => _navButtons[navOption].IsInteractable.Value);
                // If no button is interactable, FirstOrDefault gives None. For example, in the
                // editor, offline, with the camera locked, only Lessons and Quit exist and both
                // are disabled, so nothing is highlighted.
                SetSelectedNav(navButton);
            }

            // An explicit call is needed because rebuilt models start unselected, and writing an
            // unchanged value to the ReactiveProperty raises no notification.
            UpdateHighlightedButtons();
        }
        
        private void SetSelectedNav(NavButton buttonType)
        {
            _currentNavOption.Value = buttonType;
        }

        private void UpdateHighlightedButtons()
        {
            foreach (var button in _navButtons.Values)
            {
                // At most one button is marked selected, and none when the selection is None.
                button.IsSelected.Value = button.ButtonType == _currentNavOption.Value;
            }
        }

        private void OnVisibilityChanged(bool show)
        {
            // Hides or shows the whole bar, including the list and all its rows.
            _view.Root.gameObject.SetActive(show);
        }

        /// <summary>
        /// Sizes both the list and its content panel to the laid-out button width, with the list
        /// anchored to the left edge.
        /// </summary>
        private void UpdateNavBarSize()
        {
            //make panels the size of the content
            var width = _view.ButtonList.LayoutTotalWidth;
            _view.ButtonList.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, 0, width);
            _view.ButtonList.ContentPanel.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Left, 0, width);
        }

        /// <summary>
        /// Sprites come from the tagged View; None and any unlisted value throw.
        /// </summary>
        private Sprite GetIcon(NavButton buttonType)
        {
            switch (buttonType)
            {
                case NavButton.Lessons:
                    return _view.LessonsIcon;
                case NavButton.Multiplayer:
                    return _view.MultiplayerIcon;
                case NavButton.Invites:
                    return _view.InvitesIcon;
                case NavButton.Camera:
                    return _view.CameraIcon;
                case NavButton.Voice:
                    return _view.VoiceIcon;
                case NavButton.Quit:
                    return _view.QuitIcon;
                default:
                    throw new NotImplementedException("Unable to load sprite - Unhandled nav button type '{0}'".Fmt(buttonType.ToString()));
            }
        }

        /// <summary>
        /// Gives the title text for the current selection, which is empty for None.
        /// </summary>
        public string GetCurrentSettingDisplayName()
        {
            switch (_currentNavOption.Value)
            {
                case NavButton.None:
                    return string.Empty;
                case NavButton.Lessons:
                    return "Lessons";
                case NavButton.Multiplayer:
                    return "Multiplayer";
                case NavButton.Invites:
                    return "Invite Players";
                case NavButton.Camera:
                    return "Camera Settings";
                case NavButton.Voice:
                    return "Voice Settings";
                case NavButton.Quit:
                    return "Quit";
                default:
                    throw new NotImplementedException($"nav option {_currentNavOption.Value} doesn't have a display name set");
            }
        }

        public class Factory : PlaceholderFactory<Transform, PlayerUiSettingsNavBar>
        {
        }

        /// <summary>
        /// Holds each button's state reactively, separate from its row view. The sprite and
        /// interactability set before HookupView are applied once a view attaches, because
        /// subscribing emits the current value.
        /// </summary>
        public class NavBarButtonModel
        {
            public class View
            {
                [UiTagRegistry]
                public IUiRegistry Registry { get; private set; }

                [UiTagRoot]
                public IMgControl RootPanel { get; set; }

                [UiTag("NavButton")]
                public IMgButton Button { get; private set; }

                [UiTag("Icon")]
                public IMgImage Icon { get; private set; }

                [UiTag("SelectedIconColor")]
                public Color SelectedIconColor { get; private set; }

                [UiTag("DefaultIconColor")]
                public Color DefaultIconColor { get; private set; }
                
                [UiTag("DisabledIconColor")]
                public Color DisabledIconColor { get; private set; }

                [UiTag("DefaultColors")]
                public ColorBlock DefaultColorBlock { get; set; }

                [UiTag("SelectedColors")]
                public ColorBlock SelectedColorBlock { get; set; }
            }

            public DisposeGroup CurrentRowSubscriptions => _currentRowSubscriptions;
            public NavButton ButtonType => _navButton;
            public ReactiveProperty<bool> IsSelected => _isSelected;
            public ReactiveProperty<bool> IsInteractable => _isInteractable;
            public ReactiveProperty<Sprite> Sprite => _sprite;

            private readonly NavButton _navButton;
            private readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>(false);
            private readonly ReactiveProperty<bool> _isInteractable = new ReactiveProperty<bool>(true);
            private readonly ReactiveProperty<Sprite> _sprite = new ReactiveProperty<Sprite>();
            private readonly DisposeGroup _currentRowSubscriptions = new DisposeGroup();
            private View _view;

            public NavBarButtonModel(NavButton option)
            {
                _navButton = option;
            }

            /// <summary>
            /// Each attach creates the view from the row's registry. All subscriptions, including
            /// the detach handler itself, go into one group that is flushed on detach, so
            /// reattaching does not stack handlers.
            /// </summary>
            public void HookupView(IMgListRowModel rowModel)
            {
                _view = rowModel.View.Registry.CreateView<View>();
                
                rowModel.ViewDetachedStream.Subscribe(() => { CurrentRowSubscriptions.Flush(); }).AddTo(CurrentRowSubscriptions);
                
                _view.Button.Events.ControlPress.Subscribe(OnClick).AddTo(_currentRowSubscriptions);
                _isSelected.Subscribe(UpdateColors).AddTo(_currentRowSubscriptions);
                _isInteractable.Subscribe(UpdateInteractivity).AddTo(_currentRowSubscriptions);
                _sprite.Subscribe(UpdateIcon).AddTo(_currentRowSubscriptions);
            }

            private void OnClick()
            {
                // Clicks on a disabled button are ignored here, in addition to the button's own
                // interactable flag.
                if(!_isInteractable.Value)
                    return;
                
                _isSelected.Value = true;
            }
            
            /// <summary>
            /// Swaps the button color block by selection; the icon uses the disabled color whenever
            /// the button is not interactable, whatever the selection.
            /// </summary>
            private void UpdateColors()
            {
                _view.Button.colors = _isSelected.Value ? _view.SelectedColorBlock : _view.DefaultColorBlock;
                if (_isInteractable.Value)
                    _view.Icon.Color = _isSelected.Value ? _view.SelectedIconColor : _view.DefaultIconColor;
                else
                    _view.Icon.Color = _view.DisabledIconColor;
            }

            private void UpdateInteractivity()
            {
                _view.Button.interactable = _isInteractable.Value;
            }
            
            private void UpdateIcon(Sprite icon)
            {
                _view.Icon.Sprite = icon;
            }
        }

        /// <summary>
        /// Bound by tag from the prefab; GetIcon picks its sprite for each button type from here.
        /// </summary>
        public class View
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("ButtonList")]
            public IMgList ButtonList { get; private set; }

            [UiTag("ArModeIcon")]
            public Sprite ArModeIcon { get; private set; }

            [UiTag("FreePlayModesIcon")]
            public Sprite FreePlayModesIcon { get; private set; }

            [UiTag("StateDetailsIcon")]
            public Sprite StateDetailsIcon { get; private set; }

            [UiTag("LessonsIcon")]
            public Sprite LessonsIcon { get; private set; }

            [UiTag("MultiplayerIcon")]
            public Sprite MultiplayerIcon { get; private set; }
            
            [UiTag("InvitesIcon")]
            public Sprite InvitesIcon { get; private set; }

            [UiTag("CameraIcon")]
            public Sprite CameraIcon { get; private set; }

            [UiTag("VoiceIcon")]
            public Sprite VoiceIcon { get; private set; }

            [UiTag("QuitIcon")]
            public Sprite QuitIcon { get; private set; }
        }
    }
}
