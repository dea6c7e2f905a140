/*
 * Builds the settings screen under a caller-supplied root, wires its buttons and text fields to
 * handlers, and reports what the user asked for through payload-free subjects that other code
 * subscribes to. Listeners then read current values back through the public properties. Zenject
 * must run Construct before most properties are touched, because they dereference the view without
 * checks. Every subscription made in Construct is tied to this object through AddTo(this). Dispose
 * destroys the view and then releases those subscriptions. The server name and URL fields are kept
 * in step through PortalHelper, in both directions.
 */
using System;
using ModestTree;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ModestTree.Frontend
{
    public class SettingsScreen : DisposableCollectorBase
    {
        public enum Setting
        {
            ServerUrl,
            DefaultVrMode,
        }

        /// <summary>
        /// Used once, in Construct, to instantiate the screen's UI under the injected root.
        /// </summary>
        readonly IUiFactory _settingsScreenFactory;
        /// <summary>
        /// Creates the informational popup that is shown when the info button is clicked.
        /// </summary>
        readonly PopupOneButton.Factory _popupOneButtonFactory;
        /// <summary>
        /// Converts between server display names and server addresses, in both directions.
        /// </summary>
        readonly PortalHelper _portalHelper;

        /// <summary>
        /// Null until Construct runs; most property accessors assume it is set.
        /// </summary>
        View _view;

        /// <summary>
        /// None of these subjects carries a value. For example, DefaultVrModeChanged fires after
        /// VrPreference has already been flipped, so a listener reads the new value from the
        /// property.
        /// </summary>
        public readonly Subject DefaultVrModeChanged = new Subject();
        /// <summary>
        /// Fired by the Connect button and by submitting either the name field or the URL field.
        /// </summary>
        public readonly Subject ServerUrlChanged = new Subject();
        public readonly Subject ResetSavedServerSubject = new Subject();
        public readonly Subject FullscreenChanged = new Subject();

        /// <summary>
        /// Kept apart from the view so the expanded state can be assigned before Construct and
        /// applied later.
        /// </summary>
        bool _serverAdvancedExpanded;

        /// <summary>
        /// The setter derives the name field itself, because OnServerUrlFieldChanged ignores edits
        /// made while the URL field lacks focus, as programmatic writes usually do.
        /// </summary>
        public string ServerUrl
        {
            get => _view.ServerUrlField.text;
            set
            {
                _view.ServerUrlField.text = value;
                _view.ServerNameField.text = _portalHelper.ServerAddressToName(_view.ServerUrlField.text);
            }
        }

        public string ProxyDomain
        {
            get => _view.ProxyDomainField.text;
            set => _view.ProxyDomainField.text = value;
        }

        public string ProxyPort
        {
            get => _view.ProxyPortField.text;
            set => _view.ProxyPortField.text = value;
        }

        public string ProxyUsername
        {
            get => _view.ProxyUsernameField.text;
            set => _view.ProxyUsernameField.text = value;
        }

        public string ProxyPassword
        {
            get => _view.ProxyPasswordField.text;
            set => _view.ProxyPasswordField.text = value;
        }

        /// <summary>
        /// Unlike the other text properties, both accessors assert that the view exists first.
        /// </summary>
        public string Version
        {
            get
            {
                Assert.That(_view != null);
                return _view.VersionText.text;
            }
            set
            {
                Assert.That(_view != null);
                _view.VersionText.text = value;
            }
        }

        /// <summary>
        /// The preference is stored only as the visibility of the check mark. activeInHierarchy
        /// also depends on ancestors, so reading this while the screen or VrModePanel is inactive
        /// yields false whatever was last set.
        /// </summary>
        public bool VrPreference
        {
            get => _view.VrToggleCheck.gameObject.activeInHierarchy;
            set => _view.VrToggleCheck.gameObject.SetActive(value);
        }

        /// <summary>
        /// The setter always records the value but applies it to the UI only once the view exists.
        /// </summary>
        public bool ServerAdvancedExpanded
        {
            get => _serverAdvancedExpanded;
            set
            {
                _serverAdvancedExpanded = value;
                if (_view != null)
                {
                    SetAdvancedServerPanelIsExpanded(_serverAdvancedExpanded);
                }
            }
        }

        /// <summary>
        /// Only stores dependencies; all UI creation happens in Construct.
        /// </summary>
        public SettingsScreen(IUiFactory settingsScreenFactory, PopupOneButton.Factory popupOneButtonFactory, PortalHelper portalHelper)
        {
            _settingsScreenFactory = settingsScreenFactory;
            _popupOneButtonFactory = popupOneButtonFactory;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// Called by Zenject after the constructor, with the RectTransform that the factory
        /// received as its argument.
        /// </summary>
        [Inject]
        public void Construct(RectTransform root)
        {
            // CreateView fills the View's tagged properties from the created hierarchy;
            // FillToParent then stretches the root over its parent.
            _view = _settingsScreenFactory.Create(root).CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            // Assigning through the property applies the collapsed layout: panel hidden, expand
            // arrow shown, and button panel moved under its collapsed parent.
            ServerAdvancedExpanded = false;

            // Each click handler below returns early for anything but a left click.
            _view.ServerAdvancedTextButton.MouseClickStream.Use().Subscribe(OnServerAdvancedTextPressed).AddTo(this);

            // Both directions of the name/URL sync; each handler acts only while its own field has
            // focus, which stops the two updates from triggering each other.
            _view.ServerNameField.ValueChangeStream.Subscribe(OnServerNameFieldChanged).AddTo(this);
            _view.ServerUrlField.ValueChangeStream.Subscribe(OnServerUrlFieldChanged).AddTo(this);

            // Pressing submit in either field has the same effect as the Connect button.
            _view.ServerNameField.SubmitStream.Subscribe(() => ServerUrlChanged.OnNext()).AddTo(this);
            _view.ServerUrlField.SubmitStream.Subscribe(() => ServerUrlChanged.OnNext()).AddTo(this);

            _view.ConnectToServerButton.MouseClickStream.Use().Subscribe(ConnectToServerButtonPressed).AddTo(this);
            _view.ResetSavedUrlButton.MouseClickStream.Use().Subscribe(ResetSavedServerPressed).AddTo(this);
            // Masks the proxy password as it is typed.
            _view.ProxyPasswordField.inputType = MgInputField.InputType.Password;

            _view.VrToggleButton.MouseClickStream.Use().Subscribe(VrToggleButtonPressed).AddTo(this);

            // The VR option is shown only for the GalmeliaDesktopBase product, and never on
            // Android, iOS or WSA even for that product.
            if (ProductSceneSettings.GetSceneSettings().ProductInfo.Product != MelleVoProduct.GalmeliaDesktopBase
                || UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos || UnityPlatformHelper.IsWSA)
            {
                _view.VrModePanel.gameObject.SetActive(false);
            }

            _view.VersionPanel.MouseClickStream.Use().Subscribe(OnVersionPanelPressed).AddTo(this);

            // The info button is shown only where IsUsingArCore holds, which is the same condition
            // the click handler checks.
            bool showInfoButton = IsUsingArCore();

            _view.InfoButton.gameObject.SetActive(showInfoButton);
            _view.InfoButton.MouseClickStream.Use().Subscribe(OnInfoButtonClicked).AddTo(this);

            // For these two branch names the version shows only its semantic form; any other
            // branch shows the full version string plus a relative build time when one is
            // recorded.
            if (BuildVersionHelper.VersionInfo.Branch == "sub"
                || BuildVersionHelper.VersionInfo.Branch == "pub")
            {
                Version = BuildVersionHelper.VersionInfo.ToStringSemVer();
            }
            else
            {
                Version = StringExtensions.NullSafeToString(BuildVersionHelper.VersionInfo);
                if (BuildVersionHelper.BuildTimeUtc.HasValue)
                {
                    // The result looks like the version string followed by " (built ...)", where
                    // the relative phrase comes from DateTimeUtil.
                    Version += " (built {0})".Fmt(DateTimeUtil.FormatPastDateAsRelative(BuildVersionHelper.BuildTimeUtc.Value));
                }
            }
        }

        /// <summary>
        /// Asserts that Construct has run before the screen is activated.
        /// </summary>
        public void Show()
        {
            Assert.IsNotNull(_view);
            _view.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Deactivates the root only; subscriptions stay live, so a later Show resumes without
        /// rewiring.
        /// </summary>
        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// The null checks let Dispose run even if Construct never created a view. The view is
        /// destroyed before base.Dispose releases the subscriptions.
        /// </summary>
        public override void Dispose()
        {
            if (_view != null && _view.Root != null)
            {
                UnityEngine.Object.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Being on Android is taken as using ARCore, so this check alone controls both the info
        /// button's visibility and its popup.
        /// </summary>
        private bool IsUsingArCore()
        {
            return UnityPlatformHelper.IsAndroid;
        }

        /// <summary>
        /// async void, so the handler returns at the await and finishes later. The popup stays open
        /// until ButtonClickStream completes the await, then closes.
        /// </summary>
        async void OnInfoButtonClicked(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            if (IsUsingArCore())
            {
                PopupOneButton arcorePopup = _popupOneButtonFactory.Create();
                arcorePopup.WindowSize = new Vector2(600, 400);
                arcorePopup.ButtonLabel = "OK";
                // Lets a click on the blocked area close the popup as well as the button.
                arcorePopup.CloseOnBlockedClick = true;
                arcorePopup.SetTitle("ARCore");
                arcorePopup.Message = "This application runs on Google Play Services for AR (ARCore), which is provided by Google LLC and governed by the Google Privacy Policy";

                arcorePopup.Show();

                await arcorePopup.ButtonClickStream;

                arcorePopup.Close(true);
                arcorePopup = null;
            }
        }

        /// <summary>
        /// Shows the advanced panel and the matching arrow, and moves the shared button panel
        /// between two parents so it sits in the expanded or the collapsed layout.
        /// </summary>
        private void SetAdvancedServerPanelIsExpanded(bool isExpanded)
        {
            _view.ServerAdvancedPanel.gameObject.SetActive(isExpanded);
            _view.ServerAdvancedCollapseArrow.gameObject.SetActive(isExpanded);
            _view.ServerAdvancedExpandArrow.gameObject.SetActive(!isExpanded);

            RectTransform newParent = isExpanded ?
                _view.ServerButtonsPanelExpandedParent.RectTransform
                : _view.ServerButtonsPanelCollapsedParent.RectTransform;

            // SetParent keeps world position by default, so FillToParent is needed to resize the
            // panel to its new parent.
            _view.ServerButtonsPanel.RectTransform.SetParent(newParent);
            _view.ServerButtonsPanel.RectTransform.FillToParent();
        }

        void ConnectToServerButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }
            ServerUrlChanged.OnNext();
        }

        /// <summary>
        /// Flips the check mark first, so DefaultVrModeChanged listeners see the new VrPreference.
        /// </summary>
        void VrToggleButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }
            VrPreference = !VrPreference;

            DefaultVrModeChanged.OnNext();
        }

        void ResetSavedServerPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            ResetSavedServerSubject.OnNext();
        }

        void FullscreenButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            FullscreenChanged.OnNext();
        }

        /// <summary>
        /// Flips the stored flag through the property, which also updates the layout because the
        /// view exists by then.
        /// </summary>
        void OnServerAdvancedTextPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            ServerAdvancedExpanded = !ServerAdvancedExpanded;
        }

        /// <summary>
        /// Copies the full version string even on branches whose label shows only the semantic
        /// version.
        /// </summary>
        void OnVersionPanelPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            Clipboard.Text = StringExtensions.NullSafeToString(BuildVersionHelper.VersionInfo);
        }

        /// <summary>
        /// Returns when the field lacks focus. Writing the URL field below raises that field's own
        /// change stream, but its handler returns too because the URL field is not focused, so the
        /// update does not bounce back.
        /// </summary>
        void OnServerNameFieldChanged()
        {
            if (!_view.ServerNameField.HasFocus)
            {
                return;
            }
            string url = _portalHelper.ServerNameToAddress(_view.ServerNameField.text);

            _view.ServerUrlField.text = url;
        }

        /// <summary>
        /// Mirror of OnServerNameFieldChanged: a focused edit of the URL rewrites the name shown.
        /// </summary>
        void OnServerUrlFieldChanged()
        {
            if (!_view.ServerUrlField.HasFocus)
            {
                return;
            }
            string name = _portalHelper.ServerAddressToName(_view.ServerUrlField.text);

            _view.ServerNameField.text = name;
        }

        /// <summary>
        /// Passive holder whose properties are assigned by CreateView. Each UiTag name is matched
        /// against the created hierarchy, and UiTagRoot marks the top control.
        /// </summary>
        class View
        {
            [UiTagRoot]
            public MgMonoControl Root
            {
                get;
                private set;
            }

            [UiTag("InfoButton")]
            public MgButton InfoButton
            {
                get;
                private set;
            }

            [UiTag("ServerPanel")]
            public MgMonoControl ServerPanel
            {
                get;
                private set;
            }

            [UiTag("ServerNameField")]
            public MgInputField ServerNameField
            {
                get;
                private set;
            }

            [UiTag("ServerAdvancedTextButton")]
            public MgButton ServerAdvancedTextButton
            {
                get;
                private set;
            }

            [UiTag("ServerAdvancedCollapseArrow")]
            public MgImage ServerAdvancedCollapseArrow
            {
                get;
                private set;
            }

            [UiTag("ServerAdvancedExpandArrow")]
            public MgImage ServerAdvancedExpandArrow
            {
                get;
                private set;
            }

            [UiTag("ServerAdvancedPanel")]
            public MgMonoControl ServerAdvancedPanel
            {
                get;
                private set;
            }

            [UiTag("ServerUrlField")]
            public MgInputField ServerUrlField
            {
                get;
                private set;
            }

            [UiTag("ServerButtonsPanel")]
            public MgMonoControl ServerButtonsPanel
            {
                get;
                private set;
            }

            [UiTag("ServerButtonsPanelExpandedParent")]
            public MgMonoControl ServerButtonsPanelExpandedParent
            {
                get;
                private set;
            }

            [UiTag("ServerButtonsPanelCollapsedParent")]
            public MgMonoControl ServerButtonsPanelCollapsedParent
            {
                get;
                private set;
            }

            [UiTag("ConnectToServerButton")]
            public MgButton ConnectToServerButton
            {
                get;
                private set;
            }

            [UiTag("ResetSavedUrlButton")]
            public MgButton ResetSavedUrlButton
            {
                get;
                private set;
            }

            [UiTag("ProxyPanel")]
            public MgMonoControl ProxyPanel
            {
                get;
                private set;
            }

            [UiTag("ProxyDomainField")]
            public MgInputField ProxyDomainField
            {
                get;
                private set;
            }

            [UiTag("ProxyPortField")]
            public MgInputField ProxyPortField
            {
                get;
                private set;
            }

            [UiTag("ProxyUsernameField")]
            public MgInputField ProxyUsernameField
            {
                get;
                private set;
            }

            [UiTag("ProxyPasswordField")]
            public MgInputField ProxyPasswordField
            {
                get;
                private set;
            }

            [UiTag("VrModePanel")]
            public MgMonoControl VrModePanel
            {
                get;
                private set;
            }

            [UiTag("VrToggleButton")]
            public MgButton VrToggleButton
            {
                get;
                private set;
            }

            [UiTag("VrToggleCheck")]
            public MgMonoControl VrToggleCheck
            {
                get;
                private set;
            }

            [UiTag("VersionPanel")]
            public MgMonoControl VersionPanel
            {
                get;
                private set;
            }

            [UiTag("VersionText")]
            public MgText VersionText
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument becomes the root passed to Construct.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, SettingsScreen>
        {
        }
    }
}
