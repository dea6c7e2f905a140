/*
 * Runs a popup that offers join, close-button cancel and key cancel, plus an optional VR toggle.
 * Zenject calls InitializeApearance, which builds the UI registries and then runs the virtual
 * InitializeAppearance to create the view, place the close button and subscribe the handlers. The
 * submit and cancel keys set SelectedAction and fire SelectedActionChosenSubject. The close button
 * sets Cancel and fires CancelChosenSubject instead. States from VrSelectionHandler's detection
 * stream set the VR button text, its panels and its check mark, and the user's VR choice is stored
 * back on that handler.
 */
using System;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Common;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo
{
    public abstract class EntryPointPopupBase
        : PopupWithKeyActions
    {
        /// <summary>
        /// Join comes from submit, Cancel only from the close button, and Close from the cancel
        /// key.
        /// </summary>
        public enum SelectedActions
        {
            Join,
            Cancel,
            Close,
        }

        /// <summary>
        /// Fires for Join and Close, after SelectedAction has been set, so subscribers can read
        /// SelectedAction to tell them apart.
        /// </summary>
        public readonly Subject  SelectedActionChosenSubject = new Subject();
        /// <summary>
        /// Fires only for the close button, with SelectedAction already set to Cancel.
        /// </summary>
        public readonly Subject  CancelChosenSubject = new Subject();

        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        protected ProductSceneSettings _sceneSettings;

        VrSelectionHandler _vrSelectionHandler;
        LaunchPopupBaseView _view;
        bool _showingVrButton;

        /// <summary>
        /// Decided by subclasses; when false, the VR button is hidden and no VR handlers are
        /// subscribed.
        /// </summary>
        protected abstract bool _useVr { get; }

        [Inject]
        public void InitializeApearance(
            VrSelectionHandler vrSelectionHandler,
            ProductSceneSettings sceneSettings,
            [Inject(Id="PopupAppearance")]
            IUiFactory uiFactory,
            [Inject(Id="PopupCloseButton")]
            IUiFactory closeButtonUiFactory)
        {
            _vrSelectionHandler = vrSelectionHandler;
            // The popup registry gets null where the close-button registry gets WindowTransform.
            _uiRegistry = uiFactory.Create(null);
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);
            _sceneSettings = sceneSettings;
            // Must run last, because InitializeAppearance reads every field assigned above; an
            // override that skips the base call leaves _view null, and PopupBody and the text
            // properties then fail.
            InitializeAppearance();
        }

        protected virtual void InitializeAppearance()
        {
            _view = _uiRegistry.CreateView<LaunchPopupBaseView>();

            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // The offset is the negative of the button's own width minus 10, so a 40-unit-wide
            // button gets -50.
            RectTransformExtensions.SetRect(closeButton.RectTransform, HorzAnchor.Right, HorzEdge.Right, -closeButton.RectTransform.rect.width - 10);
            RectTransformExtensions.SetRect(closeButton.RectTransform, VertAnchor.Top, VertEdge.Top, 0);

            // AddTo(this) ends these subscriptions together with the popup.
            closeButton.Events.ControlPress.Subscribe(CancelButtonMouseClick).AddTo(this);

            if (_useVr)
            {
                _view.VrToggleButton.Events.ControlPress.Subscribe(VrButtonMouseClick).AddTo(this);

                _vrSelectionHandler.DetectionStateStream.Subscribe(VrDetectedDeviceChanged).AddTo(this);
                // The icon is set once here; detection state changes only touch the texts, panels
                // and check mark.
                SetVrToggleRefreshIcon();

                // Editor platforms and scenes flagged IsEditor always hide the VR button, even
                // when _useVr is true.
                if (Application.platform == RuntimePlatform.WindowsEditor
                    || Application.platform == RuntimePlatform.OSXEditor
                    || Application.platform == RuntimePlatform.LinuxEditor
                    || _sceneSettings.IsEditor)
                {
                    IsVrButtonShowing = false;
                }
                else
                {
                    IsVrButtonShowing = true;
                }
            }
            else
            {
                IsVrButtonShowing = false;
            }

            _closeOnSubmit = true;
            _closeOnEscape = true;
        }

        public override IMgControl PopupBody
        {
            get
            {
                // Valid only after InitializeAppearance has created _view.
                return _view.Root;
            }
        }

        public string TopText
        {
            get { return _view.TopText.Text; }
            set { _view.TopText.Text = value; }
        }

        public string BottomText
        {
            get { return _view.BottomText.Text; }
            // Unlike TopText, this setter goes through SetTextWithEllipsis rather than assigning
            // Text directly.
            set { _view.BottomText.SetTextWithEllipsis(value); }
        }

        public string VrButtonText
        {
            set
            {
                // Both labels get the same text, so IsVrButtonTextCentered can switch between them
                // without setting the text again.
                _view.VrButtonCenteredText.Text = value;
                _view.VrButtonText.Text = value;
            }
        }

        public bool IsVrButtonTextCentered
        {
            set
            {
                // Exactly one of the two labels stays active.
                _view.VrButtonCenteredText.gameObject.SetActive(value);
                _view.VrButtonText.gameObject.SetActive(!value);
            }
        }

        public bool IsVrButtonShowing
        {
            set
            {
                _showingVrButton = value;
                // RepositionFooterButtons runs on every set, including the sets made during
                // InitializeAppearance, so subclasses can lay out around the current visibility.
                _view.VrToggleButton.gameObject.SetActive(_showingVrButton);
                RepositionFooterButtons();
            }

            get
            {
                return _showingVrButton;
            }
        }

        /// <summary>
        /// Written by the handlers before their subject fires.
        /// </summary>
        public SelectedActions SelectedAction { get; protected set; }

        protected override void OnSubmit()
        {
            SelectedAction = SelectedActions.Join;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected override void OnCancel()
        {
            SelectedAction = SelectedActions.Close;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected virtual void CancelButtonMouseClick()
        {
            SelectedAction = SelectedActions.Cancel;
            CancelChosenSubject.OnNext(Unit.Default);
        }

        protected virtual void VrButtonMouseClick()
        {
            // With a device present, a click flips the stored user selection and the check mark;
            // without one, it asks the handler to detect again.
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

        /// <summary>
        /// Empty hook that subclasses can override to lay out the footer.
        /// </summary>
        protected virtual void RepositionFooterButtons()
        {
        }

        void VrDetectedDeviceChanged(VrSelectionHandler.VrDeviceDetectionState detectedVrDevice)
        {
            switch (detectedVrDevice)
            {
                case VrSelectionHandler.VrDeviceDetectionState.DetectedDevice:
                case VrSelectionHandler.VrDeviceDetectionState.DetectedNone:
                    // Both detected states take the text from IsDeviceDetected, not from the enum
                    // value.
                    VrButtonText = _vrSelectionHandler.IsDeviceDetected ? "Use VR" : "No VR Detected";
                    IsVrButtonTextCentered = false;
                    SetVrDetectedState(_vrSelectionHandler.IsDeviceDetected);
                    if (_vrSelectionHandler.IsDeviceDetected)
                    {
                        // Only ever switches VR on here: it turns on when either the saved
                        // preference or the current selection is true, and it stays off only when
                        // both are false.
                        SetUseVrState(_vrSelectionHandler.SavedPreference || _vrSelectionHandler.UserSelection);
                    }
                    break;

                case VrSelectionHandler.VrDeviceDetectionState.DetectionProcessing:
                    VrButtonText = "Checking for VR...";
                    IsVrButtonTextCentered = true;
                    // While detection runs, both the detected and the missing panel are hidden.
                    _view.VrDetectedPanel.gameObject.SetActive(false);
                    _view.VrMissingPanel.gameObject.SetActive(false);
                    break;

                case VrSelectionHandler.VrDeviceDetectionState.NoDetectionAttempt:
                    VrButtonText = "Check for VR";
                    IsVrButtonTextCentered = false;
                    SetVrDetectedState(false);
                    break;

                default:
                    // Unknown states leave the UI unchanged.
                    ModestTree.Log.Error("Unhandled VR detection state");
                    break;
            }
        }

        void SetVrDetectedState(bool state)
        {
            _view.VrDetectedPanel.gameObject.SetActive(state);
            _view.VrMissingPanel.gameObject.SetActive(!state);
        }

        void SetUseVrState(bool state)
        {
            // The handler keeps the choice, so the check mark and UserSelection stay in agreement.
            _vrSelectionHandler.UserSelection = state;
            _view.VrToggleCheck.gameObject.SetActive(state);
        }

        /// <summary>
        /// Holds the controls returned by CreateView in InitializeAppearance; each property carries
        /// the tag of the element it maps to.
        /// </summary>
        class LaunchPopupBaseView
        {
            [UiTagRoot]
            public IMgControl Root { get; protected set; }

            [UiTag("TopText")]
            public IMgText TopText { get; protected set; }

            [UiTag("BottomText")]
            public IMgText BottomText { get; protected set; }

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
        }
    }
}
