/*
 * A base popup with launch, cancel and VR toggle buttons, built from an injected "PopupAppearance"
 * UI factory. Zenject calls the injected InitializeApearance, which stores the services, creates
 * the registry and then calls the virtual overload that builds the View and subscribes to clicks
 * and VR detection. Launch, Cancel and the Escape key record a SelectedActions value first and
 * then fire SelectedActionChosenSubject, so listeners read SelectedAction after the notification.
 * The VR button either flips the user's VR choice or asks the handler to detect again, and each
 * detection state rewrites the button text and panels.
 */
using System;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using UniRx;
using ModestTree.Util;
using Zenject;
using UnityEngine;


namespace ModestTree.Mellevo
{
    public abstract class LaunchPopupBase : PopupBase
    {
        /// <summary>
        /// Registry from the factory; the view and the refresh sprite are looked up through it, so
        /// it must exist before the virtual InitializeApearance runs.
        /// </summary>
        protected UiObjectRegistry ca;

        CursorManager _cursorManager;
        AsyncProcessor _asyncProcessor;
        VrSelectionHandler _vrSelectionHandler;

        View _view;

        /// <summary>
        /// Carries no data; subscribers read SelectedAction, which is already set when it fires.
        /// </summary>
        public readonly Subject SelectedActionChosenSubject = new Subject();

        public SelectedActions SelectedAction { get; protected set; }

        public string TopText
        {
            get { return _view.TopText.text; }
            set { _view.TopText.text = value; }
        }

        public string BottomText
        {
            get { return _view.BottomText.text; }
            set { _view.BottomText.text = value; }
        }

        public string LaunchButtonText
        {
            get { return _view.LaunchButtonText.text; }
            set { _view.LaunchButtonText.text = value; }
        }

        /// <summary>
        /// Both labels get the same text; IsVrButtonTextCentered decides which one is visible.
        /// </summary>
        public string VrButtonText
        {
            set
            {
                _view.VrButtonCenteredText.text = value;
                _view.VrButtonText.text = value;
            }
        }

        public bool IsVrButtonTextCentered
        {
            set
            {
                // Exactly one of the two labels is active; true shows the centered one.
                _view.VrButtonCenteredText.gameObject.SetActive(value);
                _view.VrButtonText.gameObject.SetActive(!value);
            }
        }

        // ReSharper disable once MemberCanBeProtected.Global
        [Inject]
        public void InitializeApearance(CursorManager cursorManager,
            AsyncProcessor asyncProcessor,
            VrSelectionHandler vrSelectionHandler,
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            _cursorManager = cursorManager;
            _asyncProcessor = asyncProcessor;
            _vrSelectionHandler = vrSelectionHandler;
            ca = uiFactory.Create();

            // Every member that touches _view depends on this call having created it, and
            // overrides can add their own setup here.
            InitializeApearance();
        }

        protected virtual void InitializeApearance()
        {
            _view = ca.CreateView<View>();

            // Clicks are marked used and the subscriptions are bound to this popup's lifetime.
            _view.LaunchButton.MouseClickStream.Use().Subscribe(LaunchButtonMouseClick).AddTo(this);
            _view.CancelButton.MouseClickStream.Use().Subscribe(CancelButtonMouseClick).AddTo(this);
            _view.VrToggleButton.MouseClickStream.Use().Subscribe(VrButtonMouseClick).AddTo(this);

            _vrSelectionHandler.DetectionStateStream.Subscribe(VrDetectedDeviceChanged).AddTo(this);

            SetVrToggleRefreshIcon();

            var settings = ProductSceneSettings.GetSceneSettings();

            // On Android, iOS or in the editor, as the scene settings report it, the button is
            // hidden while its subscriptions stay in place.
            if (Application.platform == RuntimePlatform.Android ||
                Application.platform == RuntimePlatform.IPhonePlayer ||
                settings.IsEditor)
            {
               HideVrButton();
            }
        }

        public override MgMonoControl PopupBody
        {
            get { return _view.Root; }
        }

        protected override void OnKeyPress(MgKeyPressArgs args)
        {
            // A press already used elsewhere is skipped entirely, including the base handling.
            if (args.IsUsed)
                return;

            // Escape acts like the cancel button and then still passes on to the base handler.
            if (args.KeyCode == KeyCode.Escape)
            {
                CancelButtonMouseClick();
            }

            base.OnKeyPress(args);
        }

        public void HideVrButton()
        {
            _view.VrToggleButton.gameObject.SetActive(false);
        }

        void SetVrDetectedState(bool state)
        {
            _view.VrDetectedPanel.gameObject.SetActive(state);
            _view.VrMissingPanel.gameObject.SetActive(!state);
        }

        void SetUseVrState(bool state)
        {
            // The choice is stored on the handler, and the check image mirrors it.
            _vrSelectionHandler.UserSelection = state;
            _view.VrToggleCheck.gameObject.SetActive(state);
        }

        protected virtual void CancelButtonMouseClick()
        {
            // Set before notifying so that subscribers see the new action.
            SelectedAction = SelectedActions.Cancel;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected virtual void LaunchButtonMouseClick()
        {
            SelectedAction = SelectedActions.Join;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        protected virtual void VrButtonMouseClick()
        {
            // With a device present the click flips the current choice; without one it starts a
            // new detection attempt.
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
            _view.VrRefreshIcon.sprite = ca.Get<Sprite>("RefreshSprite");
        }

        void VrDetectedDeviceChanged(VrSelectionHandler.VrDeviceDetectionState detectedVrDevice)
        {

            switch (detectedVrDevice)
            {
                // Both final states are handled alike: the text and panels follow IsDeviceDetected
                // rather than the enum value.
                case VrSelectionHandler.VrDeviceDetectionState.NoDeviceDetected:
                case VrSelectionHandler.VrDeviceDetectionState.DeviceDetected:
                {
                    VrButtonText = _vrSelectionHandler.IsDeviceDetected
                        ? "Use VR" : "No VR Detected";
                    IsVrButtonTextCentered = false;

                    SetVrDetectedState(_vrSelectionHandler.IsDeviceDetected);

                    if (_vrSelectionHandler.IsDeviceDetected)
                    {
                        // When a device is found, the handler's saved preference is applied rather
                        // than the current choice.
                        SetUseVrState(_vrSelectionHandler.SavedPreference);
                    }
                }
                    break;
                case VrSelectionHandler.VrDeviceDetectionState.Searching:
                {
                    // While searching, the text is centered and both panels are hidden.
                    VrButtonText = "Checking for VR...";
                    IsVrButtonTextCentered = true;

                    _view.VrDetectedPanel.gameObject.SetActive(false);
                    _view.VrMissingPanel.gameObject.SetActive(false);
                }
                    break;

                case VrSelectionHandler.VrDeviceDetectionState.Unchecked:
                {
                    VrButtonText = "Check for VR";
                    IsVrButtonTextCentered = false;

                    // Unchecked shows the missing panel and hides the detected one.
                    SetVrDetectedState(false);
                }
                    break;
                default:
                    Log.Error("Unhandled VR detection state");
                    break;
            }
        }

        /// <summary>
        /// Properties are bound to UI elements by their UiTag names; Root is what PopupBody
        /// returns.
        /// </summary>
        private class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; protected set; }

            [UiTag("TopText")]
            public MgText TopText { get; protected set; }

            [UiTag("BottomText")]
            public MgText BottomText { get; protected set; }

            [UiTag("VrToggleButton")]
            public MgMonoControl VrToggleButton { get; protected set; }

            [UiTag("VrButtonText")]
            public MgText VrButtonText { get; protected set; }

            [UiTag("VrButtonCenteredText")]
            public MgText VrButtonCenteredText { get; protected set; }

            [UiTag("VrMissingPanel")]
            public MgMonoControl VrMissingPanel { get; protected set; }

            [UiTag("VrDetectedPanel")]
            public MgMonoControl VrDetectedPanel { get; protected set; }

            [UiTag("VrToggleCheck")]
            public MgImage VrToggleCheck { get; protected set; }

            [UiTag("VrRefreshIcon")]
            public MgImage VrRefreshIcon { get; set; }

            [UiTag("LaunchButtonText")]
            public MgText LaunchButtonText { get; protected set; }

            [UiTag("LaunchButton")]
            public MgButton LaunchButton { get; protected set; }

            [UiTag("CancelButtonText")]
            public MgText CancelButtonText { get; protected set; }

            [UiTag("CancelButton")]
            public MgButton CancelButton { get; protected set; }
        }

        /// <summary>
        /// Join comes from the launch button, Cancel from the cancel button or Escape; Close is not
        /// set in this class.
        /// </summary>
        public enum SelectedActions
        {
            Join,
            Cancel,
            Close
        }
    }
}
