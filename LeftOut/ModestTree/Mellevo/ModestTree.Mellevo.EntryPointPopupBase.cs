/*
 * Base class for entry-point popups that offer join, cancel and close actions plus an optional VR
 * toggle. Injection stores the dependencies and calls InitializeAppearance, which creates the view
 * and places and wires the close button. When the subclass's _useVr is true, it also wires the VR
 * toggle and follows the VrSelectionHandler's detection states. Each choice is written to
 * SelectedAction before a subject fires. Close and join both fire SelectedActionChosenSubject, so
 * listeners read SelectedAction to tell them apart, while cancel fires CancelChosenSubject.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Object=UnityEngine.Object;
using Event=UnityEngine.Event;
using ModestTree.Common;

namespace ModestTree.Mellevo
{
    public abstract class EntryPointPopupBase : PopupBase
    {
        /// <summary>
        /// All fields, including _sceneSettings, are assigned before InitializeAppearance runs,
        /// because its VR branch reads them; an override of InitializeAppearance can rely on this.
        /// </summary>
        [Inject]
        public void InitializeApearance(VrSelectionHandler vrSelectionHandler, ProductSceneSettings sceneSettings,
                                        [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
                                        [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _vrSelectionHandler = vrSelectionHandler;
            _uiRegistry = uiFactory.Create();
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);
            _sceneSettings = sceneSettings;
            InitializeAppearance();
        }

        protected virtual void InitializeAppearance()
        {
            _view = _uiRegistry.CreateView<LaunchPopupBaseView>();
            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -closeButton.RectTransform.rect.width - 10f);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0f);
            closeButton.Events.ControlPress.Subscribe(CloseButtonMouseClick).AddTo(this);

            // _useVr is read only here during injection, so a subclass's value must already be
            // fixed by then.
            if (_useVr)
            {
                _view.VrToggleButton.Events.ControlPress.Subscribe(VrButtonMouseClick).AddTo(this);
                _vrSelectionHandler.DetectionStateStream.Subscribe(VrDetectedDeviceChanged).AddTo(this);

                SetVrToggleRefreshIcon();

                // The VR button is hidden on Android, iOS, WebGL and in the editor, and shown
                // elsewhere, for example in a desktop standalone build. When it is hidden, the
                // toggle and detection subscriptions above stay active.
                if (Application.platform == RuntimePlatform.Android ||
                    Application.platform == RuntimePlatform.IPhonePlayer ||
                    Application.platform == RuntimePlatform.WebGLPlayer ||
                    _sceneSettings.IsEditor)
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
        }

        private class LaunchPopupBaseView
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

        public enum SelectedActions
        {
            Join,
            Cancel,
            Close
        }

        /// <summary>
        /// InitializeAppearance reads this during injection, so it should not depend on state that
        /// a subclass sets later.
        /// </summary>
        protected abstract bool _useVr { get; }
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        private VrSelectionHandler _vrSelectionHandler;
        private LaunchPopupBaseView _view;
        protected ProductSceneSettings _sceneSettings;
        private bool _showingVrButton;

        public SelectedActions SelectedAction { get; protected set; }

        public string TopText
        {
            get { return _view.TopText.Text; }
            set { _view.TopText.Text = value; }
        }

        public string BottomText
        {
            get { return _view.BottomText.Text; }
            set { _view.BottomText.SetTextWithEllipsis(value); }
        }

        public string VrButtonText
        {
            set
            {
                _view.VrButtonCenteredText.Text = value;
                _view.VrButtonText.Text = value;
            }
        }

        /// <summary>
        /// True shows the centered label and hides the other one. VrButtonText writes both labels,
        /// so switching between them never shows an older text.
        /// </summary>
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
            get { return _showingVrButton; }
            set
            {
                _showingVrButton = value;
                _view.VrToggleButton.gameObject.SetActive(_showingVrButton);
                // RepositionFooterButtons runs on every set, including the one inside
                // InitializeAppearance, so an override can run before a subclass has finished its
                // own setup.
                RepositionFooterButtons();
            }
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        public readonly Subject SelectedActionChosenSubject = new Subject();
        public readonly Subject CancelChosenSubject = new Subject();

        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            // Only the cancel key is consumed here, closing through ClosePopup; a key already used
            // returns early and never reaches the base class.
            if (args.IsUsed)
            {
                return;
            }

            if (args.IsCancelKey())
            {
                args.Use();
                ClosePopup();
            }

            base.OnKeyPress(args);
        }

        private void SetVrDetectedState(bool state)
        {
            _view.VrDetectedPanel.gameObject.SetActive(state);
            _view.VrMissingPanel.gameObject.SetActive(!state);
        }

        private void SetUseVrState(bool state)
        {
            // The toggle state lives in the handler's UserSelection, and the check image only
            // mirrors it.
            _vrSelectionHandler.UserSelection = state;
            _view.VrToggleCheck.gameObject.SetActive(state);
        }

        private void ClosePopup()
        {
            SelectedAction = SelectedActions.Close;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        private void CloseButtonMouseClick()
        {
            ClosePopup();
        }

        protected virtual void CancelButtonMouseClick()
        {
            SelectedAction = SelectedActions.Cancel;
            CancelChosenSubject.OnNext(Unit.Default);
        }

        protected virtual void LaunchButtonMouseClick()
        {
            SelectedAction = SelectedActions.Join;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected virtual void VrButtonMouseClick()
        {
            // With a device detected, a click flips the use-VR choice. Without one, it calls
            // Refresh on the handler instead.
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

        private void VrDetectedDeviceChanged(VrSelectionHandler.VrDeviceDetectionState detectedVrDevice)
        {
            switch (detectedVrDevice)
            {
                // Found and NotFound share one branch that reads IsDeviceDetected rather than the
                // state value. A detected device turns the toggle on when either the saved
                // preference or the current selection is on: saved false and selection true gives
                // on.
                case VrSelectionHandler.VrDeviceDetectionState.NotFound:
                case VrSelectionHandler.VrDeviceDetectionState.Found:
                    VrButtonText = (_vrSelectionHandler.IsDeviceDetected ? "Use VR" : "No VR Detected");
                    IsVrButtonTextCentered = false;
                    SetVrDetectedState(_vrSelectionHandler.IsDeviceDetected);

                    if (_vrSelectionHandler.IsDeviceDetected)
                    {
                        SetUseVrState(_vrSelectionHandler.SavedPreference || _vrSelectionHandler.UserSelection);
                    }

                    break;
                case VrSelectionHandler.VrDeviceDetectionState.QueryStarted:
                    VrButtonText = "Checking for VR...";
                    IsVrButtonTextCentered = true;
                    // While the check runs, both panels are hidden, so neither the detected nor
                    // the missing state shows.
                    _view.VrDetectedPanel.gameObject.SetActive(false);
                    _view.VrMissingPanel.gameObject.SetActive(false);
                    break;
                case VrSelectionHandler.VrDeviceDetectionState.Unchecked:
                    VrButtonText = "Check for VR";
                    IsVrButtonTextCentered = false;
                    SetVrDetectedState(false);
                    break;
                default:
                    // Any other state only logs an error and leaves the button as it was.
                    ModestTree.Log.Error("Unhandled VR detection state");
                    break;
            }
        }

        /// <summary>
        /// Empty by default; subclasses override it to lay out their footer buttons when the VR
        /// button is shown or hidden.
        /// </summary>
        protected virtual void RepositionFooterButtons()
        {
        }
    }
}
