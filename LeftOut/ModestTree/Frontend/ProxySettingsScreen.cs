/*
 * Builds and drives a proxy settings form with domain, port, username and password fields, exposed
 * as string properties that read and write the view's input fields directly. Zenject runs the
 * constructor to store dependencies, then calls Construct with the parent RectTransform. Construct
 * creates the UI from the factory, binds the tagged View and subscribes the buttons and fields,
 * adding each subscription to this collector so Dispose can release them after destroying the root
 * object. Show, Hide and the field properties need Construct to have run first, because they
 * dereference _view, which only Construct assigns. Clicks and field submits reach the outside only
 * through the two payload-free subjects; the screen itself never uses the field values.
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
    public class ProxySettingsScreen
        : DisposableCollectorBase
    {

        /// <summary>
        /// Creates the UI hierarchy under the given parent and returns the registry that CreateView
        /// and Get&lt;Sprite&gt; read from in Construct.
        /// </summary>
        private readonly IUiFactory _proxySettingsScreenFactory;

        private readonly PortalHelper _portalHelper;
        private readonly Sprite _logoOverride;
        private readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Assigned only in Construct and null until then, which is why Dispose checks it before
        /// use.
        /// </summary>
        private ProxySettingsScreen.View _view;

        /// <summary>
        /// Optional binding, so it stays null when no ProductLogoUiKey is bound, and is then passed
        /// unchanged to the logo lookup in Construct.
        /// </summary>
        private string _productLogoUiKey;

        private UiObjectRegistry _uiRegistry;

        /// <summary>
        /// Each field property passes straight through to the control's text, with no caching,
        /// trimming or validation; for example, PortField returns "80a" exactly as typed, not a
        /// number.
        /// </summary>
        public string DomainField
        {
            get
            {
                return _view.DomainField.text;
            }
            set
            {
                _view.DomainField.text = value;
            }
        }

        public string PortField
        {
            get
            {
                return _view.PortField.text;
            }
            set
            {
                _view.PortField.text = value;
            }
        }

        public string UsernameField
        {
            get
            {
                return _view.UsernameField.text;
            }
            set
            {
                _view.UsernameField.text = value;
            }
        }

        public string PasswordField
        {
            get
            {
                return _view.PasswordField.text;
            }
            set
            {
                _view.PasswordField.text = value;
            }
        }

        /// <summary>
        /// Gates every mouse handler and is set only by SetInteractableState, so it stays false
        /// from construction until Show runs.
        /// </summary>
        private bool _allowInput;
        private bool _showPassword = false;

        /// <summary>
        /// The setter always calls ShowPasswordChanged, even when the value does not change, which
        /// lets Show force the input type and both icons back into the masked state.
        /// </summary>
        private bool ShowPassword
        {
            get
            {
                return _showPassword;
            }
            set
            {
                _showPassword = value;
                ShowPasswordChanged();
            }
        }

        /// <summary>
        /// These subjects carry no payload, so the entered values are available only through the
        /// field properties.
        /// </summary>
        public readonly UniRx.Subject ContinueButtonPressedSubject = new UniRx.Subject();
        public readonly UniRx.Subject QuitButtonPressedSubject = new UniRx.Subject();

        public ProxySettingsScreen(
            IUiFactory proxySettingsScreenFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor,
            [InjectOptional(Id = "ProductLogoUiKey")] string productLogoUiKey)
        {
            _proxySettingsScreenFactory = proxySettingsScreenFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
            _productLogoUiKey = productLogoUiKey;
        }

        /// <summary>
        /// Zenject calls this after the constructor, passing the RectTransform given to Factory;
        /// the view must be created first because every later line dereferences _view.
        /// </summary>
        [Inject]
        public void Construct(
            RectTransform root)
        {
            _uiRegistry = _proxySettingsScreenFactory.Create(root.transform);
            _view = _uiRegistry.CreateView<ProxySettingsScreen.View>();

            _view.Root.RectTransform.FillToParent();

            // The sprite is looked up in the same registry that built the UI, keyed by the
            // optional injected key.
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

            // The submit lambdas do not check _allowInput or the mouse button, so they depend only
            // on how a field behaves when its interactable flag is false.
            _view.DomainField.SubmitStream
                .Subscribe(()=>
                    {
                        ContinueButtonPressedSubject.OnNext();
                    })
                    .AddTo(this);
            _view.PortField.SubmitStream
                .Subscribe(()=>
                    {
                        ContinueButtonPressedSubject.OnNext();
                    })
                    .AddTo(this);
            _view.UsernameField.SubmitStream
                .Subscribe(()=>
                    {
                        ContinueButtonPressedSubject.OnNext();
                    })
                    .AddTo(this);
            _view.PasswordField.SubmitStream
                .Subscribe(()=>
                    {
                        ContinueButtonPressedSubject.OnNext();
                    })
                    .AddTo(this);

            _view.ShowPasswordButton.MouseClickStream.Use()
                .Subscribe(OnShowPasswordPressed)
                    .AddTo(this);

            // Masks the password from the start; the show and hide icons are not synchronised
            // until Show sets ShowPassword.
            _view.PasswordField.inputType = MgInputField.InputType.Password;

        }

        /// <summary>
        /// Each time the screen opens, input is re-enabled and the password is masked again, even
        /// if it was revealed last time.
        /// </summary>
        public void Show()
        {
            SetInteractableState(true);
            ShowPassword = false;
            _view.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clears the status message so it does not reappear the next time the screen opens; the
        /// field contents are kept.
        /// </summary>
        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
            SetStatusText("");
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
        /// Destroys the instantiated UI root before base.Dispose releases the subscriptions; the
        /// null checks let this run even when Construct never completed.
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
        /// A left click while input is allowed clears all four fields; ShowPassword and the status
        /// text stay as they were.
        /// </summary>
        void ResetServerButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
            {
                return;
            }

            DomainField = "";
            PortField = "";
            UsernameField = "";
            PasswordField = "";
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
        /// Sets the gate flag and the interactable flags of the reset and continue buttons and the
        /// four fields together; QuitButton and ShowPasswordButton keep their own flags, but their
        /// handlers still return early while _allowInput is false.
        /// </summary>
        void SetInteractableState(bool state)
        {
            _allowInput = state;
            _view.ResetServerButton.interactable = state;
            _view.ContinueButton.interactable = state;
            _view.DomainField.interactable = state;
            _view.PortField.interactable = state;
            _view.UsernameField.interactable = state;
            _view.PasswordField.interactable = state;

        }

        void QuitButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            QuitButtonPressedSubject.OnNext();
        }

        /// <summary>
        /// Toggles through the property setter so the input type and icons follow the new value.
        /// </summary>
        void OnShowPasswordPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
            {
                return;
            }

            ShowPassword = !ShowPassword;
        }

        /// <summary>
        /// Standard shows plain text and Password masks it; exactly one icon is active, with the
        /// show icon visible while the text is masked.
        /// </summary>
        void ShowPasswordChanged()
        {
            _view.PasswordField.inputType = ShowPassword ? MgInputField.InputType.Standard : MgInputField.InputType.Password;
            _view.PasswordShowIcon.gameObject.SetActive(!ShowPassword);
            _view.PasswordHideIcon.gameObject.SetActive(ShowPassword);
        }

        /// <summary>
        /// Zenject placeholder factory that takes the parent RectTransform, which is then injected
        /// into Construct.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, ProxySettingsScreen>
        {
        }

        /// <summary>
        /// Each property is marked with the tag of the UI object it binds to and filled by
        /// CreateView; the setters are private, so only that binding assigns them.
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

            /// <summary>
            /// The status colours also come from tags, so they are defined in the UI data rather
            /// than as constants in code.
            /// </summary>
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

            [UiTag("Domain")]
            public MgInputField DomainField
            {
                get; private set;
            }

            [UiTag("Port")]
            public MgInputField PortField
            {
                get; private set;
            }

            [UiTag("Username")]
            public MgInputField UsernameField
            {
                get; private set;
            }

            [UiTag("Password")]
            public MgInputField PasswordField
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

            [UiTag("ShowPasswordButton")]
            public MgButton ShowPasswordButton
            {
                get; private set;
            }
            [UiTag("PasswordHideIcon")]
            public MgImage PasswordHideIcon
            {
                get; private set;
            }
            [UiTag("PasswordShowIcon")]
            public MgImage PasswordShowIcon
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
