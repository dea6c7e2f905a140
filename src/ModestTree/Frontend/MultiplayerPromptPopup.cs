/*
 * Shows a launch prompt where the user picks single or multiplayer, a project language and whether
 * to use VR. It reports Join or Cancel through SelectedAction and SelectedActionChosenSubject.
 * Zenject calls the injected method, which stores the dependencies and then runs the virtual
 * setup. That setup builds the view, binds the language dropdown with the popup as owner, and
 * subscribes to button presses and VR detection states, each tied to the popup's lifetime with
 * AddTo(this). Choices go out through shared state: the chosen language is written into the scene
 * settings' project, the VR choice into the selection handler, and the player mode into
 * PlayerMode.
 */
using System;
using ModestTree.DorriZa;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using UniRx;
using Zenject;
using System.Collections.Generic;
using ModestTree.Common;

namespace ModestTree.Frontend
{
    public class MultiplayerPromptPopup : PopupWithKeyActions
    {
        private MultiplayerPromptView _view;
        private IUiRegistry _uiRegistry;
        private IUiRegistry _closeButtonUiRegistry;
        private VrSelectionHandler _vrSelectionHandler;
        private ProductSceneSettings _sceneSettings;
        private ILanguageDropdownBinder _languageDropdownBinder;

        /// <summary>
        /// Written by IsVrButtonShowing alongside the visibility of the VR toggle and the launch
        /// buttons.
        /// </summary>
        private bool _showingVrButton;

        /// <summary>
        /// Fired after SelectedAction is set, so a listener should read SelectedAction when
        /// notified.
        /// </summary>
        public readonly Subject SelectedActionChosenSubject = new Subject();

        /// <summary>
        /// Before any choice this reads Join, the enum's zero value.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }
        /// <summary>
        /// Before either mode button is pressed this reads SinglePlayer, the enum's zero value,
        /// which matches the single-player border that setup turns on.
        /// </summary>
        public PlayerModes PlayerMode { get; protected set; }

        public string HeaderText
        {
            set
            {
                // Both wrap modes are set to Overflow on every assignment, before the text is
                // handed to SetTextWithEllipsis.
                _view.HeaderText.HorizontalOverflow = HorizontalWrapMode.Overflow;
                _view.HeaderText.VerticalOverflow = VerticalWrapMode.Overflow;
                _view.HeaderText.SetTextWithEllipsis(value);
            }
        }

        public string VrButtonText
        {
            set
            {
                // Both label variants get the same text, so the label stays correct whichever one
                // IsVrButtonTextCentered has made visible.
                _view.VrButtonCenteredText.Text = value;
                _view.VrButtonText.Text = value;
            }
        }

        public bool IsVrButtonTextCentered
        {
            set
            { 
                _view.VrButtonCenteredText.gameObject.SetActive(value);
                _view.VrButtonText.gameObject.SetActive(!value);
            }
        }

        public bool IsVrButtonShowing
        {

            set
            {
                // With the VR toggle shown, the regular launch button sits beside it; without it,
                // only the full-size launch button is active. Both launch buttons submit.
                _showingVrButton = value;

                _view.VrToggleButton.gameObject.SetActive(_showingVrButton);
                _view.LaunchButton.gameObject.SetActive(_showingVrButton);
                _view.LaunchButtonFullSize.gameObject.SetActive(!_showingVrButton);
            }
        }

        [Inject]
        public void InitializeApearance(
            List<LanguageEntry> availableLanguages,
            ILanguageDropdownBinder languageDropdownBinder,
            VrSelectionHandler vrSelectionHandler,
            ProductSceneSettings sceneSettings,
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory
        )
        {
            // The fields must be assigned before the virtual setup below runs, because it and any
            // override read them.
            _languageDropdownBinder = languageDropdownBinder;
            _vrSelectionHandler = vrSelectionHandler;
            _sceneSettings = sceneSettings;
            _uiRegistry = uiFactory.Create(null);
            // The close button's registry is created under WindowTransform, while the main view's
            // registry gets a null parent.
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            InitializeApearance(availableLanguages);
        }

        protected virtual void InitializeApearance(List<LanguageEntry> availableLanguages)
        {
            _view = _uiRegistry.CreateView<MultiplayerPromptView>();

            // The popup itself is the owner, so the language property and its dropdown
            // subscription end with the popup's other subscriptions.
            var languageDropdownBinding = _languageDropdownBinder.Bind(
                _view.LanguageDropdown, availableLanguages, _sceneSettings.LanguageInfo.UserPreferredLanguage, this);

            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();

            // Positioned against the right edge using its own width plus WindowMargin, and flush
            // with the top.
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, 
                -closeButton.RectTransform.rect.width - WindowMargin);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

            _view.SinglePlayerButton.Events.ControlPress.Subscribe(
                _ => SinglePlayerButtonClicked()).AddTo(this);

            _view.MultiPlayerButton.Events.ControlPress.Subscribe(
                _ => MultiPlayerButtonClicked()).AddTo(this);

            _view.LaunchButton.Events.ControlPress.Subscribe(_ => OnSubmit()).AddTo(this);
            _view.LaunchButtonFullSize.Events.ControlPress.Subscribe(_ => OnSubmit()).AddTo(this);

            closeButton.Events.ControlPress.Subscribe(_ => OnCancel()).AddTo(this);

            _view.VrToggleButton.Events.ControlPress.Subscribe(_ => VrButtonMouseClick()).AddTo(this);
            _vrSelectionHandler.DetectionStateStream.Subscribe(VrDetectedDeviceChanged).AddTo(this);

            // Single player starts selected, matching PlayerMode's default value.
            _view.SelectedSinglePlayerBorder.gameObject.SetActive(true);
            _view.SelectedMultiPlayerBorder.gameObject.SetActive(false);

            _view.HeaderText.Alignment = TextAnchor.MiddleCenter;

            SetVrToggleRefreshIcon();

            // Collapse the language dropdown in the UI if there are no languages defined.
            _view.LanguageDropdownPanel.gameObject.SetActive(languageDropdownBinding.HasLanguages);

            // The 70-unit difference between the two heights is the room the language panel takes.
            WindowHeight = languageDropdownBinding.HasLanguages ?
                                    MultiplayerPromptView.ExpandedHeight :
                                    MultiplayerPromptView.CollapsedHeight;

            // Applies the first selection right away; the subscription below then follows later
            // user changes.
            ChangeProjectLanguage(languageDropdownBinding.SelectedLanguage.Value);

            languageDropdownBinding.SelectedLanguage.Subscribe(
                ChangeProjectLanguage).AddTo(this);

            // WebGL, the three WSA player targets and the editor get no VR toggle.
            if (Application.platform == RuntimePlatform.WebGLPlayer 
                || Application.platform == RuntimePlatform.WSAPlayerARM
                || Application.platform == RuntimePlatform.WSAPlayerX86 
                || Application.platform == RuntimePlatform.WSAPlayerX64
                || _sceneSettings.IsEditor)
            {
                IsVrButtonShowing = false;
            }
            else
            {
                IsVrButtonShowing = true;
            }

            // Keep the title text
            GetPopupBaseView().TitleBackground.gameObject.SetActive(true);

            // Base-class flags from PopupWithKeyActions, set last after all controls are wired.
            _closeOnSubmit = true;
            _closeOnEscape = true;
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Cancel is reported after base disposal even when Join was chosen before, so
            // listeners see a second notification with SelectedAction set to Cancel.
            OnCancel();
        }

        protected override void OnSubmit()
        {
            SelectedAction = SelectedActions.Join;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected override void OnCancel()
        {
            SelectedAction = SelectedActions.Cancel;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        void SetVrDetectedState(bool state)
        {
            _view.VrDetectedPanel.gameObject.SetActive(state);
            _view.VrMissingPanel.gameObject.SetActive(!state);
        }

        void SetUseVrState(bool state)
        {
            // The handler's UserSelection and the check mark are always changed together so the
            // shown state matches the stored choice.
            _vrSelectionHandler.UserSelection = state;
            _view.VrToggleCheck.gameObject.SetActive(state);
        }

        protected virtual void VrButtonMouseClick()
        {
            // With a device found the button toggles VR use; without one it asks the handler to
            // refresh instead, since there is nothing to toggle.
            if (_vrSelectionHandler.IsDeviceDetected)
            {
                SetUseVrState(!_vrSelectionHandler.UserSelection);
            }
            else
            {
                _vrSelectionHandler.Refresh();
            }
        }

        protected void SetVrToggleRefreshIcon()
        {
            _view.VrRefreshIcon.Sprite = _uiRegistry.Get<Sprite>("RefreshSprite");
        }

        void ChangeProjectLanguage(string languageName)
        {
            // A null or empty name, e.g. when the dropdown is not interactable and the property
            // stays null, leaves the project's language unchanged.
            if (string.IsNullOrEmpty(languageName))
            {
                return;
            }

            _sceneSettings.Project.Language = languageName;    
        }

        void VrDetectedDeviceChanged(VrSelectionHandler.VrDeviceDetectionState detectedVrDevice)
        {
            switch (detectedVrDevice)
            {
                case VrSelectionHandler.VrDeviceDetectionState.DetectedDevice:
                case VrSelectionHandler.VrDeviceDetectionState.DetectedNone:
                {
                    // Both detection results share this branch and read IsDeviceDetected from the
                    // handler instead of the state value.
                    VrButtonText = _vrSelectionHandler.IsDeviceDetected ? "Use VR" : "No VR Detected";
                    IsVrButtonTextCentered = false;
                    SetVrDetectedState(_vrSelectionHandler.IsDeviceDetected);

                    if(_vrSelectionHandler.IsDeviceDetected)
                    {
                        // VR turns on if either the saved preference or the current selection asks
                        // for it; when no device is found the selection is left untouched.
                        SetUseVrState(_vrSelectionHandler.SavedPreference || _vrSelectionHandler.UserSelection);
                    }

                    break;
                }
                case VrSelectionHandler.VrDeviceDetectionState.DetectionProcessing:
                {
                    VrButtonText = "Checking for VR...";
                    IsVrButtonTextCentered = true;
                    // While detection runs both panels are hidden and the centered label is used.
                    _view.VrDetectedPanel.gameObject.SetActive(false);
                    _view.VrMissingPanel.gameObject.SetActive(false);
                    break;
                }
                case VrSelectionHandler.VrDeviceDetectionState.NoDetectionAttempt:
                {
                    VrButtonText = "Check for VR";
                    IsVrButtonTextCentered = false;
                    // Before any detection attempt the missing panel is shown.
                    SetVrDetectedState(false);
                    break;
                }
                default:
                    // Any other state only logs an error and leaves the view as it was.
                    Log.Error("Unhandled VR detection state");
                    break;
            }
        }

        void SinglePlayerButtonClicked()
        {
            PlayerMode = PlayerModes.SinglePlayer;
            // The two borders are always set opposite each other so exactly one mode looks
            // selected.
            _view.SelectedSinglePlayerBorder.gameObject.SetActive(true);
            _view.SelectedMultiPlayerBorder.gameObject.SetActive(false);
        }

        void MultiPlayerButtonClicked()
        {
            PlayerMode = PlayerModes.MultiPlayer;
            _view.SelectedSinglePlayerBorder.gameObject.SetActive(false);
            _view.SelectedMultiPlayerBorder.gameObject.SetActive(true);
        }

        public enum SelectedActions
        {
            /// <summary>
            /// This popup only ever assigns Join and Cancel.
            /// </summary>
            Join,
            Cancel,
            Close,
            None
        }

        public enum PlayerModes
        {
            SinglePlayer,
            MultiPlayer,
            None
        }

        /// <summary>
        /// The list of language entries is the runtime argument, supplied to the availableLanguages
        /// parameter of the injected method.
        /// </summary>
        public class Factory : PlaceholderFactory<List<LanguageEntry>, MultiplayerPromptPopup>
        {
        }

        class MultiplayerPromptView
        {
            /// <summary>
            /// The UiTag strings, not the property names, identify the elements:
            /// LanguageDropdownPanel uses SelectLanguagePanel and LanguageDropdown uses
            /// LanguageDropDown.
            /// </summary>
            [UiTagRoot]
            public IMgControl Root { get; protected set; }

            [UiTag("HeaderText")]
            public IMgText HeaderText { get; protected set; }

            [UiTag("SinglePlayerButton")]
            public IMgButton SinglePlayerButton { get; protected set; }

            [UiTag("SelectedSinglePlayerBorder")]
            public IMgImage SelectedSinglePlayerBorder { get; protected set; }

            [UiTag("MultiPlayerButton")]
            public IMgButton MultiPlayerButton { get; protected set; }

            [UiTag("SelectedMultiPlayerBorder")]
            public IMgImage SelectedMultiPlayerBorder { get; protected set; }

            [UiTag("SelectLanguagePanel")]
            public IMgControl LanguageDropdownPanel { get; protected set; }

            [UiTag("LanguageDropDown")]
            public IMgDropdown LanguageDropdown { get; protected set; }

            [UiTag("LaunchButton")]
            public IMgButton LaunchButton { get; protected set; }

            [UiTag("LaunchButtonFullSize")]
            public IMgButton LaunchButtonFullSize { get; protected set; }

            [UiTag("VrToggleButton")]
            public IMgControl VrToggleButton { get; protected set; }

            [UiTag("VrButtonText")]
            public IMgText VrButtonText { get; protected set; }

            [UiTag("VrButtonCenteredText")]
            public IMgText VrButtonCenteredText { get; protected set; }

            [UiTag("VrMissingPanel")]
            public IMgControl VrMissingPanel { get; protected set; }

            [UiTag("VrDetectedPanel")]
            public IMgControl VrDetectedPanel { get; protected set; }

            [UiTag("VrToggleCheck")]
            public IMgImage VrToggleCheck { get; protected set; }

            [UiTag("VrRefreshIcon")]
            public IMgImage VrRefreshIcon { get; set; }

            /// <summary>
            /// Picked by whether any languages were bound: 670 with the language panel shown, 600
            /// without it.
            /// </summary>
            public const float ExpandedHeight = 670;
            public const float CollapsedHeight = 600;
        }
    }
}
