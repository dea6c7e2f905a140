/*
 * Builds and drives a server selection form in which the server is entered either as a short name
 * or, after expanding, as a full URL, with PortalHelper converting between the two forms. Zenject
 * stores dependencies in the constructor, then calls Construct with the parent RectTransform to
 * create the UI, bind the tagged View and subscribe the buttons and fields; every subscription is
 * collected so Dispose can release it. IsServerFieldExpanded is the shared state: it chooses which
 * panel is visible and, whenever it is set, overwrites the hidden field from the visible one.
 * GetInputtedAddress turns whichever form is showing into an address. Continue, quit and proxy
 * requests leave through three payload-free subjects.
 */
using System;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Frontend
{
    public class ServerSelectScreen
        : DisposableCollectorBase
    {

        /// <summary>
        /// Creates the UI under the parent and returns the registry used for CreateView and the
        /// logo lookup.
        /// </summary>
        private readonly IUiFactory _serverSelectScreenFactory;

        /// <summary>
        /// Converts between server names and addresses in both directions; the expand toggle,
        /// GetInputtedAddress and the reset handler all use it.
        /// </summary>
        private readonly PortalHelper _portalHelper;
        private readonly Sprite _logoOverride;
        private readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Assigned only in Construct, so it is null until then and Dispose checks it.
        /// </summary>
        private ServerSelectScreen.View _view;

        private string _productLogoUiKey;

        private UiObjectRegistry _uiRegistry;

        /// <summary>
        /// Both field properties pass straight through to the control text, without conversion or
        /// validation.
        /// </summary>
        public string ServerNameField
        {
            get
            {
                return _view.ServerNameField.text;
            }
            set
            {
                _view.ServerNameField.text = value;
            }
        }

        public string ServerUrlField
        {
            get
            {
                return _view.ServerUrlField.text;
            }
            set
            {
                _view.ServerUrlField.text = value;
            }
        }

        /// <summary>
        /// Gates the named click handlers; the field submits and the expand toggle do not read it.
        /// </summary>
        private bool _allowInput;
        private bool _isServerFieldExpanded;

        /// <summary>
        /// Setting true shows the URL panel and fills ServerUrlField from
        /// ServerNameToAddress(ServerNameField); setting false shows the name panel and fills
        /// ServerNameField from ServerAddressToName(ServerUrlField). The conversion runs on every
        /// set, even to the same value, so text left in the field that becomes visible is always
        /// replaced.
        /// </summary>
        public bool IsServerFieldExpanded
        {
            get
            {
                return _isServerFieldExpanded;
            }
            set
            {
                _isServerFieldExpanded = value;
                _view.ServerNamePanel.gameObject.SetActive(!_isServerFieldExpanded);
                _view.ServerUrlPanel.gameObject.SetActive(_isServerFieldExpanded);

                if (_isServerFieldExpanded)
                {
                    ServerUrlField = _portalHelper.ServerNameToAddress(ServerNameField);
                }
                else
                {
                    ServerNameField = _portalHelper.ServerAddressToName(ServerUrlField);
                }
            }
        }

        public readonly UniRx.Subject ContinueButtonPressedSubject = new UniRx.Subject();
        public readonly UniRx.Subject QuitButtonPressedSubject = new UniRx.Subject();
        /// <summary>
        /// Raised by a left click on the proxy button while input is allowed.
        /// </summary>
        public readonly UniRx.Subject ProxyButtonPressedSubject = new UniRx.Subject();


        public ServerSelectScreen(
            IUiFactory serverSelectScreenFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor,
            [InjectOptional(Id = "ProductLogoUiKey")] string productLogoUiKey)
        {
            _serverSelectScreenFactory = serverSelectScreenFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
            _productLogoUiKey = productLogoUiKey;
        }

        /// <summary>
        /// Zenject calls this after the constructor with the RectTransform passed to Factory; _view
        /// must exist before any subscription is made.
        /// </summary>
        [Inject]
        public void Construct(
            RectTransform root)
        {
            _uiRegistry = _serverSelectScreenFactory.Create(root.transform);
            _view = _uiRegistry.CreateView<ServerSelectScreen.View>();

            _view.Root.RectTransform.FillToParent();

            // The logo key is an optional binding and may be null when it reaches this lookup.
            _view.Logo.sprite = _uiRegistry.Get<Sprite>(_productLogoUiKey);

            _view.ResetServerButton.MouseClickStream.Use()
                .Subscribe(ResetServerButtonPressed)
                    .AddTo(this);

            _view.ContinueButton.MouseClickStream.Use()
                .Subscribe(ContinueButtonPressed)
                    .AddTo(this);

            _view.QuitButton.MouseClickStream.Use()
                .Subscribe(QuitButtonPressed)
                    .AddTo(this);

            _view.ProxyButton.MouseClickStream.Use()
                .Subscribe(ProxyButtonPressed)
                    .AddTo(this);

            // Submitting either field raises the continue subject without checking _allowInput or
            // the mouse button.
            _view.ServerNameField.SubmitStream
                .Subscribe(()=>
                    {
                        ContinueButtonPressedSubject.OnNext();
                    })
                    .AddTo(this);

            _view.ServerUrlField.SubmitStream
                .Subscribe(()=>
                    {
                        ContinueButtonPressedSubject.OnNext();
                    })
                    .AddTo(this);

            // Reacts to any click, without the left-button and _allowInput checks in the named
            // handlers, even though SetInteractableState does set this button's interactable flag.
            _view.ExpandFieldButton.MouseClickStream.Use()
                .Subscribe(()=>
                    {
                        IsServerFieldExpanded = !IsServerFieldExpanded;
                    })
                    .AddTo(this);
        }

        /// <summary>
        /// Collapsing here rewrites ServerNameField from the current URL, so the name panel shows
        /// the name of the address last held in ServerUrlField.
        /// </summary>
        public void Show()
        {
            SetInteractableState(true);
            IsServerFieldExpanded = false;
            _view.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clears the status message so it does not carry over to the next Show; both fields keep
        /// their text.
        /// </summary>
        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
            SetStatusText("");
        }

        /// <summary>
        /// In URL mode the typed text is returned as is; in name mode the visible name is converted
        /// through ServerNameToAddress, so a name entered without expanding still yields an
        /// address.
        /// </summary>
        public string GetInputtedAddress()
        {
            if (IsServerFieldExpanded)
            {
                return ServerUrlField;
            }

            return _portalHelper.ServerNameToAddress(ServerNameField);
        }

        /// <summary>
        /// isError picks between the two colours read from the UI tags; the default false gives
        /// StatusDefaultColor.
        /// </summary>
        public void SetStatusText(string text, bool isError=false)
        {
            _view.Status.text = text;
            _view.Status.color = isError ? _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        /// <summary>
        /// Destroys the UI root before base.Dispose releases the subscriptions; the null checks
        /// cover a screen whose Construct never ran.
        /// </summary>
        public override void Dispose()
        {
            if (_view != null && _view.Root != null)
            {
                GameObject.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Loads the scene's initial API URL into ServerUrlField and falls back to a built-in
        /// default when that value is null or empty. It then derives ServerNameField from the URL,
        /// so both fields agree whichever panel is visible.
        /// </summary>
        void ResetServerButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            ServerUrlField = ProductSceneSettings.GetSceneSettings().Server.InitialApiUrl;

            if (string.IsNullOrEmpty(ServerUrlField))
            {
                ServerUrlField = "https://app.vendorportal.example/api";
            }

            ServerNameField = _portalHelper.ServerAddressToName(ServerUrlField);
        }

        void ContinueButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            ContinueButtonPressedSubject.OnNext();
        }

        /// <summary>
        /// Sets the gate flag and the interactable flags of reset, continue, expand and both fields
        /// together; QuitButton and ProxyButton keep their own flags, but their handlers still
        /// check _allowInput.
        /// </summary>
        void SetInteractableState(bool state)
        {
            _allowInput = state;
            _view.ResetServerButton.interactable = state;
            _view.ContinueButton.interactable = state;
            _view.ExpandFieldButton.interactable = state;
            _view.ServerNameField.interactable = state;
            _view.ServerUrlField.interactable = state;
        }

        void QuitButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            QuitButtonPressedSubject.OnNext();
        }

        void ProxyButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            ProxyButtonPressedSubject.OnNext();
        }

        /// <summary>
        /// Zenject placeholder factory that takes the parent RectTransform, which is then injected
        /// into Construct.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, ServerSelectScreen>
        {
        }

        /// <summary>
        /// Each property is bound by CreateView to the UI object carrying its tag; the setters are
        /// private, so only that binding assigns them.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get; private set;
            }

            [UiTag("Status")]
            public MgText Status
            {
                get; private set;
            }

            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor
            {
                get; private set;
            }

            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor
            {
                get; private set;
            }

            /// <summary>
            /// After each set of IsServerFieldExpanded, exactly one of ServerNamePanel and
            /// ServerUrlPanel is active.
            /// </summary>
            [UiTag("ServerNamePanel")]
            public MgMonoControl ServerNamePanel
            {
                get; private set;
            }

            [UiTag("ServerNameField")]
            public MgInputField ServerNameField
            {
                get; private set;
            }

            [UiTag("ServerUrlPanel")]
            public MgMonoControl ServerUrlPanel
            {
                get; private set;
            }

            [UiTag("ServerUrlField")]
            public MgInputField ServerUrlField
            {
                get; private set;
            }

            [UiTag("ExpandFieldButton")]
            public MgButton ExpandFieldButton
            {
                get; private set;
            }

            [UiTag("ResetServerButton")]
            public MgButton ResetServerButton
            {
                get; private set;
            }

            [UiTag("ContinueButton")]
            public MgButton ContinueButton
            {
                get; private set;
            }

            [UiTag("QuitButton")]
            public MgButton QuitButton
            {
                get; private set;
            }

            [UiTag("ProxyButton")]
            public MgButton ProxyButton
            {
                get; private set;
            }

            [UiTag("Logo")]
            public MgImage Logo
            {
                get; private set;
            }

        }
    }
}
