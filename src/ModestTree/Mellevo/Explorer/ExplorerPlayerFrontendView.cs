/*
 * Builds the frontend's top-level UI. Initialize points the window manager at the popup canvas,
 * creates the tagged menu layout on the menu canvas, and creates each screen view inside its
 * tagged placeholder, adding each one to this collector. A toast signal closes any current toast
 * and, unless the signal is the Clear sentinel, opens a new one in the toast panel, so no more
 * than one toast that this class opened is left open at a time. Dispose needs Initialize to have
 * run first, because it dereferences every view field and the layout without null checks.
 */
using UnityEngine;
using Zenject;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendView : DisposableCollectorBase, IInitializable
    {
        readonly AccountRegistrationView.Factory _accountRegistrationViewFactory;
        readonly AnonymousDownloadView.Factory _anonymousDownloadViewFactory;
        readonly AnonymousLessonView.Factory _anonymousLessonViewFactory;
        readonly AnonymousLoginView.Factory _anonymousLoginViewFactory;
        readonly AvatarSettingsView.Factory _avatarSettingsViewFactory;
        readonly NavigationBarView.Factory _navigationBarViewFactory;
        readonly PasswordResetView.Factory _passwordResetViewFactory;
        readonly ProxySettingsView.Factory _proxySettingsViewFactory;
        readonly ServerSelectView.Factory _serverSelectViewFactory;
        readonly ProjectsView.Factory _projectsViewFactory;
        readonly SettingsView.Factory _settingsViewFactory;
        readonly InvitesView.Factory _invitesViewFactory;
        readonly LaunchView.Factory _launchViewFactory;
        readonly LoginView.Factory _loginViewFactory;

        readonly ToastHandler.Factory _toastFactory;
        readonly IUiFactory _frontendFactory;
        readonly WindowManager _windowManager;
        readonly WindowStack _windowStack;
        readonly MgCanvas _popupCanvas;
        readonly MgCanvas _menuCanvas;
        readonly SignalBus _signalBus;

        AccountRegistrationView _accountRegistrationView;
        AnonymousDownloadView _anonymousDownloadView;
        AnonymousLessonView _anonymousLessonView;
        AnonymousLoginView _anonymousLoginView;
        AvatarSettingsView _avatarSettingsView;
        NavigationBarView _navigationBarView;
        PasswordResetView _passwordResetView;
        ProxySettingsView _proxySettingsView;
        ServerSelectView _serverSelectView;
        ProjectsView _projectsView;
        SettingsView _settingsView;
        InvitesView _invitesView;
        LaunchView _launchView;
        LoginView _loginView;

        /// <summary>
        /// This is the toast most recently opened by OnToastSignal; it stays null until the first
        /// non-Clear signal arrives.
        /// </summary>
        ToastHandler _activeToast;

        /// <summary>
        /// This is the tagged menu layout that Initialize builds; the screen placeholders and the
        /// toast panel are taken from it.
        /// </summary>
        View _view;

        /// <summary>
        /// Both values are passed as ToastDurationSeconds when a signal carries no Duration.
        /// Success and other types get 5, and error toasts get -1.
        /// </summary>
        const int SuccessToastTimeout = 5;
        const int ErrorToastTimeout = -1;

        public ExplorerPlayerFrontendView(
            AccountRegistrationView.Factory accountRegistrationViewFactory,
            AnonymousDownloadView.Factory anonymousDownloadViewFactory,
            AnonymousLessonView.Factory anonymousLessonViewFactory,
            AnonymousLoginView.Factory anonymousLoginViewFactory,
            AvatarSettingsView.Factory avatarSettingsViewFactory,
            NavigationBarView.Factory navigationBarViewFactory,
            PasswordResetView.Factory passwordResetViewFactory,
            ProxySettingsView.Factory proxySettingsViewFactory,
            ServerSelectView.Factory serverSelectViewFactory,
            ProjectsView.Factory projectsViewFactory,
            SettingsView.Factory settingsViewFactory,
            InvitesView.Factory invitesViewFactory,
            LaunchView.Factory launchViewFactory,
            LoginView.Factory loginViewFactory,
            ToastHandler.Factory toastFactory,
            IUiFactory frontendFactory,
            WindowManager windowManager,
            WindowStack windowStack,
            [Inject(Id="PopupCanvas")] MgCanvas popupCanvas,
            [Inject(Id="MenuCanvas")] MgCanvas menuCanvas,
            SignalBus signalBus)
        {
            _accountRegistrationViewFactory = accountRegistrationViewFactory;
            _anonymousDownloadViewFactory = anonymousDownloadViewFactory;
            _anonymousLessonViewFactory = anonymousLessonViewFactory;
            _anonymousLoginViewFactory = anonymousLoginViewFactory;
            _avatarSettingsViewFactory = avatarSettingsViewFactory;
            _navigationBarViewFactory = navigationBarViewFactory;
            _passwordResetViewFactory = passwordResetViewFactory;
            _proxySettingsViewFactory = proxySettingsViewFactory;
            _serverSelectViewFactory = serverSelectViewFactory;
            _projectsViewFactory = projectsViewFactory;
            _settingsViewFactory = settingsViewFactory;
            _invitesViewFactory = invitesViewFactory;
            _launchViewFactory = launchViewFactory;
            _loginViewFactory = loginViewFactory;

            _toastFactory = toastFactory;
            _frontendFactory = frontendFactory;
            _windowManager = windowManager;
            _windowStack = windowStack;
            _popupCanvas = popupCanvas;
            _menuCanvas = menuCanvas;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // Popups opened through the window manager are placed under the popup canvas, with the
            // window stack as their root window.
            _windowManager.RootWindow = _windowStack;
            _windowManager.Container = _popupCanvas.RectTransform;

            // CreateView fills the View properties from the UiTag names in the created layout.
            _view = _frontendFactory.Create(_menuCanvas.RectTransform)
                .CreateView<View>();

            _view.Root.RectTransform.FillToParent();

            // OnToastSignal reads _view.ToastPanel, so this subscription must come after _view is
            // assigned above.
            _signalBus.Subscribe<FrontendToastMessageSignal>(OnToastSignal);

            // Keeps popups drawn above menus; for example, a menu canvas at order 10 puts the
            // popup canvas at 11.
            _popupCanvas.SetSortingOrder(_menuCanvas.Canvas.sortingOrder + 1);

            // Each factory gets the RectTransform of a tagged placeholder as its parent.
            // AddTo(this) puts the view in this collector, so base.Dispose also reaches it.
            _navigationBarView = _navigationBarViewFactory.Create(_view.EntryPointOverlay.RectTransform)
                .AddTo(this);
            _projectsView = _projectsViewFactory.Create(_view.ProjectsScreen.RectTransform)
                .AddTo(this);
            _serverSelectView = _serverSelectViewFactory.Create(_view.ServerSelectScreen.RectTransform)
                .AddTo(this);
            _proxySettingsView = _proxySettingsViewFactory.Create(_view.ProxySettingsScreen.RectTransform)
                .AddTo(this);
            _loginView = _loginViewFactory.Create(_view.LoginScreen.RectTransform)
                .AddTo(this);
            _anonymousLoginView = _anonymousLoginViewFactory.Create(_view.AnonymousLoginScreen.RectTransform)
                .AddTo(this);
            _anonymousDownloadView = _anonymousDownloadViewFactory.Create(_view.AnonymousDownloadScreen.RectTransform)
                .AddTo(this);
            _anonymousLessonView = _anonymousLessonViewFactory.Create(_view.AnonymousLessonsScreen.RectTransform)
                .AddTo(this);
            _accountRegistrationView = _accountRegistrationViewFactory.Create(_view.AccountRegisterScreen.RectTransform)
                .AddTo(this);
            _passwordResetView = _passwordResetViewFactory.Create(_view.PasswordResetScreen.RectTransform)
                .AddTo(this);
            _invitesView = _invitesViewFactory.Create(_view.InvitesScreen.RectTransform)
                .AddTo(this);

            // The launch view has no tagged placeholder, so a full-size child of the root is made
            // for it. SetParent appends it as the last child of the root, so it draws above the
            // children added to the root before it.
            var launchViewRoot = new GameObject("LaunchViewRoot");
            launchViewRoot.transform.SetParent(_view.Root.transform);
            // The scale is reset after reparenting, so the overlay is not scaled by the canvas
            // hierarchy.
            launchViewRoot.transform.localScale = Vector3.one;
            var launchViewTransform = launchViewRoot.GetOrAddComp<RectTransform>();
            launchViewTransform.FillToParent();
            _launchView = _launchViewFactory.Create(launchViewTransform)
                .AddTo(this);
            _settingsView = _settingsViewFactory.Create(_view.SettingsScreen.RectTransform)
                .AddTo(this);
            _avatarSettingsView = _avatarSettingsViewFactory.Create(_view.AvatarSettingsScreen.RectTransform)
                .AddTo(this);
        }

        void OnToastSignal(FrontendToastMessageSignal signal)
        {
            // The current toast is closed first, also for Clear, so a new toast never stacks on an
            // old one.
            _activeToast?.Close(true);

            // Clear is a sentinel compared by reference, and it only closes the current toast.
            if (signal == FrontendToastMessageSignal.Clear)
                return;

            // An explicit Duration wins over the type default. For example, a Success signal with
            // a null Duration gets 5, while an Error signal with a Duration of 10 gets 10.
            var timeout = signal.Type == ToastHandler.Types.Error ? ErrorToastTimeout : SuccessToastTimeout;

            ToastHandler.Factory.Args args = new ToastHandler.Factory.Args()
            {
                ToastTitle = signal.Title,
                ToastMessage = signal.Message,
                ToastDurationSeconds = signal.Duration ?? timeout,
                Type = signal.Type,
                Parent = _view.ToastPanel.RectTransform,
                OnDismissed = signal.OnDismissed,
            };

            _activeToast = _toastFactory.Create(args);
        }

        public override void Dispose()
        {
            _accountRegistrationView.Dispose();
            _anonymousDownloadView.Dispose();
            _anonymousLessonView.Dispose();
            _anonymousLoginView.Dispose();
            _avatarSettingsView.Dispose();
            _navigationBarView.Dispose();
            _passwordResetView.Dispose();
            _proxySettingsView.Dispose();
            _serverSelectView.Dispose();
            _projectsView.Dispose();
            _settingsView.Dispose();
            _invitesView.Dispose();
            _loginView.Dispose();

            // The subscription is removed before the layout is destroyed, so a later signal cannot
            // try to parent a toast under a destroyed panel.
            _signalBus.Unsubscribe<FrontendToastMessageSignal>(OnToastSignal);

            _activeToast?.Close(true);

            // The cast to UnityEngine.Object makes Unity's null check see a root that was already
            // destroyed, for example by scene teardown.
            if ((_view.Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(_view.Root.gameObject);
            }

            // Disposes everything added with AddTo in Initialize.
            base.Dispose();
        }

        /// <summary>
        /// Each property is bound to the layout element whose tag matches the string, and Root is
        /// bound to the layout root. A tag string that does not match the layout leaves its
        /// property unbound.
        /// </summary>
        public class View
        {
            [UiTagRoot] public IMgControl Root { get; private set; }

            [UiTag("ServerSelectScreen")] public IMgControl ServerSelectScreen { get; private set; }
            [UiTag("ProxySettingsScreen")] public IMgControl ProxySettingsScreen { get; private set; }
            [UiTag("LoginScreen")] public IMgControl LoginScreen { get; private set; }
            [UiTag("AnonymousLoginScreen")] public IMgControl AnonymousLoginScreen { get; private set; }
            [UiTag("AnonymousDownloadScreen")] public IMgControl AnonymousDownloadScreen { get; private set; }
            [UiTag("AnonymousLessonsScreen")] public IMgControl AnonymousLessonsScreen { get; private set; }
            [UiTag("AccountRegisterScreen")] public IMgControl AccountRegisterScreen { get; private set; }
            [UiTag("PasswordResetScreen")] public IMgControl PasswordResetScreen { get; private set; }
            [UiTag("HomeScreen")] public IMgControl HomeScreen { get; private set; }
            [UiTag("ProjectsScreen")] public IMgControl ProjectsScreen { get; private set; }
            [UiTag("InvitesScreen")] public IMgControl InvitesScreen { get; private set; }
            [UiTag("SettingsScreen")] public IMgControl SettingsScreen { get; private set; }
            [UiTag("AvatarSettingsScreen")] public IMgControl AvatarSettingsScreen { get; private set; }
            [UiTag("LessonsScreen")] public IMgControl LessonsScreen { get; private set; }

            //misc stuff
            [UiTag("EntryPointOverlay")] public IMgControl EntryPointOverlay { get; private set; }
            /// <summary>
            /// Every toast is created with this panel as its parent.
            /// </summary>
            [UiTag("ToastPanel")] public IMgControl ToastPanel { get; private set; }
        }
    }
}
