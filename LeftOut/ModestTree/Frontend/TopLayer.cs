/*
 * Builds and drives the frontend's persistent frame: a header with logo, username and user sub
 * menu, a four-button or two-button sidebar, an exit button and a fading status bar. Construct
 * runs after the constructor and creates the View from the factory's registry, so every member
 * that touches _view needs Construct to have run first. Left clicks on the sidebar and header
 * buttons become Choices values pushed through SelectedChoiceStream, and the exit button feeds
 * ExitButtonPressedSubject. Status text arrives as FrontendStatusMessageSignal over the SignalBus.
 * SetStatusText, FadeTo and FadeToInternal share the timing fields that animate the status bar's
 * alpha.
 */
#pragma warning disable 4014 // Disable "call is not awaited" warnings since we use fire-and-forget a lot here
#pragma warning disable 649
#pragma warning disable 169

using System;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Dalrelor;
using Zenject;
using ModestTree.Util;
using ModestTree.Mellevo;
using UnityEngine;
using Object = UnityEngine.Object;
using System.IO;
using Galmelia.Build;
using ModestTree.Util.Asyncs;
using ModestTree.Util.Debugging;
using ModestTree.Util.Upm;
using UniRx;
using UnityEngine.UI;

namespace ModestTree.Frontend
{
    /// <summary>
    /// Click subscriptions are attached to this object with AddTo(this), and Dispose below chains
    /// to base.Dispose after its own cleanup.
    /// </summary>
    public class TopLayer : DisposableCollectorBase
    {
        /// <summary>
        /// Each value names the control that raised it. The four-button and two-button projects
        /// buttons both produce ProjectsSidebar, and both settings buttons produce SettingsSidebar,
        /// so listeners cannot tell which sidebar was clicked.
        /// </summary>
        public enum Choices
        {
            ProjectsSidebar,
            InvitesSidebar,
            SettingsSidebar,
            AvatarSettingsSidebar,
            UsernameHeader,
            Logout,
        }

        /// <summary>
        /// Selects the highlight and icon group that SetSelectedSidebarButton changes. Projects and
        /// Settings cover both sidebars; Invites and AvatarSettings exist only on the four-button
        /// one.
        /// </summary>
        public enum SidebarButton
        {
            Projects,
            Invites,
            Settings,
            AvatarSettings,
        }

        /// <summary>
        /// Emits only for left clicks made while BlockInput is false; see SelectedChoice.
        /// </summary>
        public readonly Subject<Choices> SelectedChoiceStream = new Subject<Choices>();
        /// <summary>
        /// Emits once per left click on the exit button, whatever BlockInput holds.
        /// </summary>
        public readonly Subject ExitButtonPressedSubject = new Subject();

        readonly IUiFactory _topLayerFactory;
        readonly AsyncProcessor _asyncProcessor;
        readonly CursorManager _cursorManager;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Stays null until Construct runs, which is why Dispose checks it before destroying the
        /// root.
        /// </summary>
        View _view;
        /// <summary>
        /// Non-null while a fade loop is running. FadeTo uses it to avoid starting a second loop,
        /// and FadeToInternal clears it when it finishes.
        /// </summary>
        Task _fadeTask;

        /// <summary>
        /// FadeTo writes these three fields and FadeToInternal reads them every frame, so a new
        /// FadeTo call during a fade retimes the loop already running instead of starting another.
        /// </summary>
        DateTime _startTime;
        DateTime _endTime;
        float _targetAlpha;

        public string Header
        {
            get { return _view.ScreenHeaderText.text; }
            set { _view.ScreenHeaderText.text = value; }
        }

        public string Username
        {
            get { return _view.CurrentUsername.text; }
            set { _view.CurrentUsername.text = value; }
        }

        public bool IsHeaderSubMenuVisible
        {
            // isActiveAndEnabled is false whenever a parent is inactive, even if the sub menu
            // itself is active.
            get { return _view.UserSubMenu.isActiveAndEnabled; }
            set
            {
                _view.UserSubMenu.gameObject.SetActive(value);
                // This runs after SetActive so the blocker follows the new state. While the top
                // layer root is hidden the getter reports false, so the blocker stays hidden too.
                UpdateClickBlockerVisibility();
            }
        }

        /// <summary>
        /// Only SelectedChoice checks this. It suppresses Choices events but not the exit button,
        /// the status close or the click blocker.
        /// </summary>
        public bool BlockInput
        {
            get;
            set;
        }

        bool _showTwoButtonSidebar;
        public bool ShowTwoButtonSidebar
        {
            get
            {
                return _showTwoButtonSidebar;
            }
            set
            {
                // Construct must have created the view before either sidebar can be toggled.
                Assert.That(_view != null);
                _showTwoButtonSidebar = value;
                // Nothing here hides the four-button sidebar, so callers decide whether one or
                // both sidebars are shown.
                _view.TwoButtonSidebarRoot.gameObject.SetActive(_showTwoButtonSidebar);
            }
        }

        bool _showFourButtonSidebar;
        public bool ShowFourButtonSidebar
        {
            get
            {
                return _showFourButtonSidebar;
            }
            set
            {
                Assert.That(_view != null);
                _showFourButtonSidebar = value;
                _view.FourButtonSidebarRoot.gameObject.SetActive(_showFourButtonSidebar);
            }
        }

        bool _isProjectDownloadEnabled;

        bool _isMultiplayerButtonsEnabled;
        public bool IsMultiplayerButtonsEnabled
        {
            get
            {
                return _isMultiplayerButtonsEnabled;
            }
            // Each assignment recolours and toggles the invites and avatar settings buttons, even
            // when the value does not change.
            set
            {
                _isMultiplayerButtonsEnabled = value;
                OnMultiplayerStateChanged(_isMultiplayerButtonsEnabled);
            }
        }

        /// <summary>
        /// Only stores dependencies. The view is built later in Construct.
        /// </summary>
        public TopLayer(
            IUiFactory topLayerFactory,
            AsyncProcessor asyncProcessor,
            CursorManager cursorManager,
            SignalBus signalBus)
        {
            _topLayerFactory = topLayerFactory;
            _asyncProcessor = asyncProcessor;
            _cursorManager = cursorManager;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Zenject calls this after the constructor. root is the RectTransform the top layer view
        /// is created under.
        /// </summary>
        [Inject]
        public void Construct(
            RectTransform root)
        {
            var registry = _topLayerFactory.Create(root);
            _view = registry.CreateView<View>();
            // Stretches the view root to cover its parent.
            _view.Root.RectTransform.FillToParent();

            // This subscription is not collected with AddTo, so Dispose removes it explicitly.
            _signalBus.Subscribe<FrontendStatusMessageSignal>(SetStatusText);

            // Each click handler filters for the left button itself. The status panel and the
            // click blocker ignore BlockInput.
            _view.StatusButtonPanel.MouseClickStream.Use().Subscribe(CloseStatus).AddTo(this);
            _view.SubMenuClickBlocker.MouseClickStream.Use().Subscribe(SubMenuClickBlockerClicked).AddTo(this);
            _view.ProjectsButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.ProjectsSidebar)).AddTo(this);
            _view.InvitesButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.InvitesSidebar)).AddTo(this);
            _view.SettingsButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.SettingsSidebar)).AddTo(this);
            _view.AvatarSettingsButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.AvatarSettingsSidebar)).AddTo(this);
            _view.CurrentUserButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.UsernameHeader)).AddTo(this);
            _view.LogOutButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.Logout)).AddTo(this);
            _view.TwoButtonProjectsButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.ProjectsSidebar)).AddTo(this);
            _view.TwoButtonSettingsButton.MouseClickStream.Use().Subscribe(args =>
                SelectedChoice(args, Choices.SettingsSidebar)).AddTo(this);

            _view.ExitButton.MouseClickStream.Use().Subscribe(ExitButtonPressed).AddTo(this);

            _view.ProjectsButton.Tooltip = "Create Room";
            _view.InvitesButton.Tooltip = "Join Room";
            _view.SettingsButton.Tooltip = "Settings";
            _view.AvatarSettingsButton.Tooltip = "Avatar Settings";
            _view.TwoButtonProjectsButton.Tooltip = "Projects";
            _view.TwoButtonSettingsButton.Tooltip = "Settings";

            // Starts with every highlight hidden and every icon in the unselected colour, on both
            // sidebars.
            SetSelectedSidebarButton(SidebarButton.Projects, false);
            SetSelectedSidebarButton(SidebarButton.Invites, false);
            SetSelectedSidebarButton(SidebarButton.AvatarSettings, false);
            SetSelectedSidebarButton(SidebarButton.Settings, false);

            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            // When neither scene flag is set, the logo keeps the sprite from the layout.
            if (sceneSettings.IsXplorer)
            {
                _view.Logo.sprite = registry.Get<Sprite>("XplorerLogo");
            }
            else if (sceneSettings.IsTalsalio)
            {
                _view.Logo.sprite = registry.Get<Sprite>("EditorLogo");
            }

            // The status bar stays hidden until a non-empty message arrives.
            _view.StatusButtonPanel.gameObject.SetActive(false);

            // Hides the invite badge until a positive count is reported.
            UpdateInviteCount(0);
        }

        /// <summary>
        /// Sets both objects directly rather than going through IsHeaderSubMenuVisible.
        /// </summary>
        public void HideSubMenus()
        {
            _view.UserSubMenu.gameObject.SetActive(false);
            _view.SubMenuClickBlocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Public so that code which toggles the user sub menu another way can bring the blocker
        /// back in line.
        /// </summary>
        public void UpdateClickBlockerVisibility()
        {
            _view.SubMenuClickBlocker.gameObject.SetActive(IsHeaderSubMenuVisible);
        }

        public void Show()
        {
            // Show asserts the view exists; Hide does not.
            Assert.IsNotNull(_view);
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            // Unsubscribes first, so no status signal reaches a view that is being destroyed.
            _signalBus.Unsubscribe<FrontendStatusMessageSignal>(SetStatusText);

            // Both checks matter: _view is null if Construct never ran, and Root compares equal to
            // null once Unity has already destroyed its object.
            if (_view != null && _view.Root != null)
            {
                Object.Destroy(_view.Root.gameObject);
            }
            base.Dispose();
        }

        /// <summary>
        /// The badge shows for any count above zero and hides for zero or a negative count. The
        /// number itself is not written here.
        /// </summary>
        public void UpdateInviteCount(int inviteCount)
        {
            if (_view.InvitesNumberPanel == null)
            {
                // May happen after app start up, disconect etc. Then when the client reconnects, they try
                // to update the invite count
                return;
            }

            _view.InvitesNumberPanel.gameObject.SetActive(inviteCount > 0);
        }

        void SetStatusText(FrontendStatusMessageSignal message)
        {
            // An empty message clears the text, hides the panel and skips the fade, leaving the
            // previous alpha in place.
            _view.StatusText.text = message.Message;

            _view.StatusButtonPanel.gameObject.SetActive(!string.IsNullOrEmpty(message.Message));

            if (!string.IsNullOrEmpty(message.Message))
            {
                // Assigning the whole colour also resets alpha to the view colour's alpha, until
                // the fade overwrites it.
                _view.StatusText.color = message.IsError ? _view.ErrorTextColor : _view.DefaultTextColor;

                // With target 0 the fade runs alpha from 0 up to 1 over 0.2 seconds, so each new
                // message fades in.
                FadeTo(0);
            }
        }

        /// <summary>
        /// Runs one step per frame until _endTime has passed, rereading the shared timing fields on
        /// every pass.
        /// </summary>
        async Task FadeToInternal()
        {
            while (DateTime.Now < _endTime)
            {
                var diffTotal = (DateTime.Now - _startTime).TotalSeconds;
                // Fraction of the fade already elapsed, from 0 at _startTime to about 1 at
                // _endTime.
                var diffInterval = (float) (diffTotal / (_endTime - _startTime).TotalSeconds);

                // Alpha moves linearly from _targetAlpha to 1 - _targetAlpha. Example: 0.05 s into
                // a 0.2 s fade gives 0.25; with target 0 alpha is 0.25, with target 1 it is 0.75.
                var alpha = (1 - _targetAlpha) * diffInterval + _targetAlpha * (1 - diffInterval);

                SetStatusAlpha(alpha);

                // Yields until the next frame so the animation spreads over rendering frames.
                await Awaiters.NextFrame;
            }

            // The last loop pass may stop short of the end value, so the exact final alpha is set
            // here.
            SetStatusAlpha(1 - _targetAlpha);

            // Cleared so the next FadeTo starts a fresh loop.
            _fadeTask = null;
        }

        /// <summary>
        /// Changes only the alpha of the status text and the panel's target graphic, keeping their
        /// RGB.
        /// </summary>
        void SetStatusAlpha(float alpha)
        {
            var statusTextColor = _view.StatusText.color;
            statusTextColor.a = alpha;
            _view.StatusText.color = statusTextColor;

            var statusPanelColor = _view.StatusButtonPanel.targetGraphic.color;
            statusPanelColor.a = alpha;
            _view.StatusButtonPanel.targetGraphic.color = statusPanelColor;
        }

        void FadeTo(float targetAlpha)
        {
            _startTime = DateTime.Now;
            // Every fade lasts 0.2 seconds from the moment of this call.
            _endTime = _startTime.AddSeconds(.2f);
            _targetAlpha = targetAlpha;

            // A loop that is already running picks up the new times and target on its next frame.
            // Without this check, two loops would write alpha each frame.
            if (_fadeTask == null)
            {
                // An async method runs synchronously until its first await, so the first alpha
                // step is applied inside this call.
                _fadeTask = FadeToInternal();
                _asyncProcessor.Process(_fadeTask);
            }
        }

        /// <summary>
        /// Hides the panel but leaves any running fade to finish on the hidden panel. The next
        /// non-empty message shows it again.
        /// </summary>
        public void CloseStatus(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            _view.StatusButtonPanel.gameObject.SetActive(false);
        }

        public void SetSelectedSidebarButton(SidebarButton button, bool state)
        {
            // One colour is chosen for every icon this call touches.
            Color color = state ? _view.IconSelectedColor : _view.IconUnselectedColor;

            switch (button)
            {
                // Projects and Settings update both sidebars, so the selection stays right
                // whichever one is visible.
                case SidebarButton.Projects:
                    _view.ProjectsButtonHighlight.gameObject.SetActive(state);
                    _view.TwoButtonProjectsButtonHighlight.gameObject.SetActive(state);
                    _view.ProjectsIcon.color = color;
                    _view.TwoButtonProjectsIcon.color = color;
                    break;
                case SidebarButton.Invites:
                    _view.InvitesButtonHighlight.gameObject.SetActive(state);
                    _view.InvitesIcon.color = color;
                    break;
                case SidebarButton.Settings:
                    _view.SettingsButtonHighlight.gameObject.SetActive(state);
                    _view.TwoButtonSettingsButtonHighlight.gameObject.SetActive(state);
                    _view.SettingsIcon.color = color;
                    _view.TwoButtonSettingsIcon.color = color;
                    break;
                case SidebarButton.AvatarSettings:
                    _view.AvatarSettingsButtonHighlight.gameObject.SetActive(state);
                    _view.AvatarSettingsIcon.color = color;
                    break;
            }
        }

        /// <summary>
        /// A left click outside the open sub menu lands on the blocker and closes it.
        /// </summary>
        void SubMenuClickBlockerClicked(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            HideSubMenus();
        }

        void SelectedChoice(MgMouseClickArgs args, Choices choice)
        {
            // Right or middle clicks and blocked input are dropped silently.
            if (BlockInput || args.Button != MouseButtons.Left)
            {
                return;
            }
            SelectedChoiceStream.OnNext(choice);
        }

        void ExitButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            // Not gated by BlockInput, unlike the Choices buttons.
            ExitButtonPressedSubject.OnNext();
        }

        void OnMultiplayerStateChanged(bool isEnabled)
        {
            // This writes the same icon colours that SetSelectedSidebarButton writes for Invites
            // and AvatarSettings, so whichever runs last decides the colour.
            Color iconColor = isEnabled ? _view.IconColor : _view.DisabledIconColor;

            _view.InvitesIcon.color = iconColor;
            _view.AvatarSettingsIcon.color = iconColor;
            // Disabling interactable greys out the button as well as recolouring its icon.
            _view.InvitesButton.interactable = isEnabled;
            _view.AvatarSettingsButton.interactable = isEnabled;
        }

        /// <summary>
        /// Holds the layout elements and colours that CreateView fills in Construct. The setters
        /// are private, so the controller reads these but never reassigns them.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get;
                private set;
            }

            /// <summary>
            /// The two text colours are read from the layout, so SetStatusText switches between
            /// them for error and normal messages.
            /// </summary>
            [UiTag("ErrorTextColor")]
            public Color ErrorTextColor
            {
                get;
                private set;
            }

            [UiTag("DefaultTextColor")]
            public Color DefaultTextColor
            {
                get;
                private set;
            }

            // Top
            [UiTag("Dashboard")]
            public MgMonoControl DashboardRoot
            {
                get;
                private set;
            }

            [UiTag("Logo")]
            public MgImage Logo
            {
                get;
                private set;
            }

            [UiTag("CurrentUserButton")]
            public MgButton CurrentUserButton
            {
                get;
                private set;
            }

            [UiTag("CurrentUsername")]
            public MgText CurrentUsername
            {
                get;
                private set;
            }

            // Left
            [UiTag("Sidebar")]
            public MgMonoControl SidebarRoot
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSidebar")]
            public MgMonoControl TwoButtonSidebarRoot
            {
                get;
                private set;
            }

            [UiTag("FourButtonSidebar")]
            public MgMonoControl FourButtonSidebarRoot
            {
                get;
                private set;
            }

            /// <summary>
            /// Icon colours used by SetSelectedSidebarButton for the selected and unselected
            /// states.
            /// </summary>
            [UiTag("IconSelectedColor")]
            public Color IconSelectedColor
            {
                get;
                private set;
            }

            [UiTag("IconUnselectedColor")]
            public Color IconUnselectedColor
            {
                get;
                private set;
            }

            [UiTag("ProjectsButton")]
            public MgButton ProjectsButton
            {
                get;
                private set;
            }

            [UiTag("ProjectsButtonHighlight")]
            public MgImage ProjectsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("ProjectsIcon")]
            public MgImage ProjectsIcon
            {
                get;
                private set;
            }

            [UiTag("InvitesButton")]
            public MgButton InvitesButton
            {
                get;
                private set;
            }

            [UiTag("InvitesButtonHighlight")]
            public MgImage InvitesButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("InvitesIcon")]
            public MgImage InvitesIcon
            {
                get;
                private set;
            }

            /// <summary>
            /// May be null when UpdateInviteCount runs; that method returns early in that case.
            /// </summary>
            [UiTag("InvitesNumberPanel")]
            public MgMonoControl InvitesNumberPanel
            {
                get;
                private set;
            }

            [UiTag("SettingsButton")]
            public MgButton SettingsButton
            {
                get;
                private set;
            }

            [UiTag("SettingsButtonHighlight")]
            public MgImage SettingsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("SettingsIcon")]
            public MgImage SettingsIcon
            {
                get;
                private set;
            }

            [UiTag("StatusText")]
            public MgText StatusText
            {
                get;
                private set;
            }

            /// <summary>
            /// Its target graphic carries the panel colour that SetStatusAlpha fades together with
            /// the text.
            /// </summary>
            [UiTag("StatusButtonPanel")]
            public MgButton StatusButtonPanel
            {
                get;
                private set;
            }

            [UiTag("AvatarSettingsButton")]
            public MgButton AvatarSettingsButton
            {
                get;
                private set;
            }

            [UiTag("AvatarSettingsButtonHighlight")]
            public MgImage AvatarSettingsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("AvatarSettingsIcon")]
            public MgImage AvatarSettingsIcon
            {
                get;
                private set;
            }

            [UiTag("LogOutButton")]
            public MgButton LogOutButton
            {
                get;
                private set;
            }

            [UiTag("UserSubMenu")]
            public MgMonoControl UserSubMenu
            {
                get;
                private set;
            }

            [UiTag("ScreenHeaderText")]
            public MgText ScreenHeaderText
            {
                get;
                private set;
            }

            /// <summary>
            /// Shown only while the user sub menu is visible, so clicks outside the menu reach it.
            /// </summary>
            [UiTag("SubMenuClickBlocker")]
            public MgMonoControl SubMenuClickBlocker
            {
                get;
                private set;
            }

            [UiTag("ExitButton")]
            public MgMonoControl ExitButton
            {
                get;
                private set;
            }

            [UiTag("TwoButtonProjectsButton")]
            public MgButton TwoButtonProjectsButton
            {
                get;
                private set;
            }

            [UiTag("TwoButtonProjectsButtonHighlight")]
            public MgImage TwoButtonProjectsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("TwoButtonProjectsIcon")]
            public MgImage TwoButtonProjectsIcon
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSettingsButton")]
            public MgButton TwoButtonSettingsButton
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSettingsButtonHighlight")]
            public MgImage TwoButtonSettingsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSettingsIcon")]
            public MgImage TwoButtonSettingsIcon
            {
                get;
                private set;
            }

            /// <summary>
            /// Colours used by OnMultiplayerStateChanged for the invites and avatar settings icons.
            /// </summary>
            [UiTag("IconColor")]
            public Color IconColor
            {
                get;
                private set;
            }

            [UiTag("DisabledIconColor")]
            public Color DisabledIconColor
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Zenject placeholder factory that creates a TopLayer from the RectTransform argument.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, TopLayer>
        {
        }
    }

    /// <summary>
    /// Sent over the SignalBus to set or clear the status bar text.
    /// </summary>
    public class FrontendStatusMessageSignal
    {
        /// <summary>
        /// All parameters are optional. The default empty message hides the status panel when
        /// TopLayer receives it.
        /// </summary>
        public FrontendStatusMessageSignal(
            string message = "",
            bool isError = false,
            bool isLoading = false)
        {
            Message = message;
            IsError = isError;
            IsLoading = isLoading;
        }

        public string Message { get; private set; }
        public bool IsError { get; private set; }
        public bool IsLoading { get; private set; }
    }
}
