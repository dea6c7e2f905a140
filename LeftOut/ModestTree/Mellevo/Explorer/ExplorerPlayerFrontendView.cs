/*
 * Builds the explorer's whole front-end screen set and ties it to the window system. Initialize
 * first points the window manager at the window stack and the popup canvas, then creates the main
 * View on the menu canvas. Each subview is then made by its factory under its own tagged screen,
 * the launch view getting a new full-size child of the root instead. Every subview is kept in a
 * field and attached to this object with AddTo. Dispose tears the subviews down, then destroys the
 * main view's root object before the base disposal runs.
 */
using ModestTree;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using UiTagAttribute = ModestTree.Util.UiTagAttribute;
using UiTagRootAttribute = ModestTree.Util.UiTagRootAttribute;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendView : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// One injected factory per subview; each Create call in Initialize takes the RectTransform
        /// the new subview is parented to.
        /// </summary>
        private readonly AccountRegistrationView.Factory _accountRegistrationViewFactory;
        private readonly AnonymousDownloadView.Factory _anonymousDownloadViewFactory;
        private readonly AnonymousLessonView.Factory _anonymousLessonViewFactory;
        private readonly AnonymousLoginView.Factory _anonymousLoginViewFactory;
        private readonly AvatarSettingsView.Factory _avatarSettingsViewFactory;
        private readonly NavigationBarView.Factory _navigationBarViewFactory;
        private readonly PasswordResetView.Factory _passwordResetViewFactory;
        private readonly ProxySettingsView.Factory _proxySettingsViewFactory;
        private readonly ServerSelectView.Factory _serverSelectViewFactory;
        private readonly ProjectsView.Factory _projectsViewFactory;
        private readonly SettingsView.Factory _settingsViewFactory;
        private readonly InvitesView.Factory _invitesViewFactory;
        private readonly LaunchView.Factory _launchViewFactory;
        private readonly LoginView.Factory _loginViewFactory;

        /// <summary>
        /// Makes the registry that the main View is created from; its Create takes the parent
        /// transform, here the menu canvas.
        /// </summary>
        private readonly IUiFactory _frontendFactory;
        /// <summary>
        /// Given its root window and container in Initialize, before any subview exists.
        /// </summary>
        private readonly WindowManager _windowManager;
        private readonly WindowStack _windowStack;

        /// <summary>
        /// The two canvases are told apart by their injection ids; the menu canvas hosts the main
        /// View, the popup canvas holds windows and is sorted above it.
        /// </summary>
        private readonly MgCanvas _popupCanvas;
        private readonly MgCanvas _menuCanvas;

        // Subviews
        private AccountRegistrationView _accountRegistrationView;
        /// <summary>
        /// Each subview is assigned once in Initialize and kept so that Dispose can reach it
        /// directly.
        /// </summary>
        private AnonymousDownloadView _anonymousDownloadView;
        private AnonymousLessonView _anonymousLessonView;
        private AnonymousLoginView _anonymousLoginView;
        private AvatarSettingsView _avatarSettingsView;
        private NavigationBarView _navigationBarView;
        private PasswordResetView _passwordResetView;
        private ProxySettingsView _proxySettingsView;
        private ServerSelectView _serverSelectView;
        private ProjectsView _projectsView;
        private SettingsView _settingsView;
        private InvitesView _invitesView;
        private LaunchView _launchView;
        private LoginView _loginView;

        // Views
        private View _view;

        /// <summary>
        /// Only stores its arguments; nothing is built until Initialize.
        /// </summary>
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

            IUiFactory frontendFactory,
            WindowManager windowManager,
            WindowStack windowStack,
            [Inject(Id="PopupCanvas")]MgCanvas popupCanvas,
            [Inject(Id="MenuCanvas")]MgCanvas menuCanvas)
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

            
            _frontendFactory = frontendFactory;
            _windowManager = windowManager;
            _windowStack = windowStack;
            _popupCanvas = popupCanvas;
            _menuCanvas = menuCanvas;
        }

        /// <summary>
        /// Must run before Dispose, which dereferences every subview field and _view without a null
        /// check.
        /// </summary>
        public void Initialize()
        {
            // Wiring the window manager comes first, so it already has a root window and a
            // container when the subviews are created below.
            _windowManager.RootWindow = _windowStack;
            _windowManager.Container = _popupCanvas.RectTransform;
            // The View's tagged controls come from a registry made under the menu canvas;
            // stretching its root to fill the parent makes it cover the whole canvas.
            _view = _frontendFactory.Create(_menuCanvas.RectTransform)
                .CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            // One above the menu canvas, so popups draw over the menu; a menu sortingOrder of 5
            // puts popups at 6.
            _popupCanvas.SetSortingOrder(_menuCanvas.Canvas.sortingOrder + 1);

            // The navigation bar goes on the entry-point overlay rather than on one of the
            // screens.
            _navigationBarView = _navigationBarViewFactory.Create(_view.EntryPointOverlay.RectTransform);
            _navigationBarView.AddTo(this);

            _projectsView = _projectsViewFactory.Create(_view.ProjectsScreen.RectTransform);
            _projectsView.AddTo(this);

            _serverSelectView = _serverSelectViewFactory.Create(_view.ServerSelectScreen.RectTransform);
            _serverSelectView.AddTo(this);

            _proxySettingsView = _proxySettingsViewFactory.Create(_view.ProxySettingsScreen.RectTransform);
            _proxySettingsView.AddTo(this);

            _loginView = _loginViewFactory.Create(_view.LoginScreen.RectTransform);
            _loginView.AddTo(this);

            _anonymousLoginView = _anonymousLoginViewFactory.Create(_view.AnonymousLoginScreen.RectTransform);
            _anonymousLoginView.AddTo(this);

            _anonymousDownloadView = _anonymousDownloadViewFactory.Create(_view.AnonymousDownloadScreen.RectTransform);
            _anonymousDownloadView.AddTo(this);

            _anonymousLessonView = _anonymousLessonViewFactory.Create(_view.AnonymousLessonsScreen.RectTransform);
            _anonymousLessonView.AddTo(this);

            _accountRegistrationView = _accountRegistrationViewFactory.Create(_view.AccountRegisterScreen.RectTransform);
            _accountRegistrationView.AddTo(this);

            _passwordResetView = _passwordResetViewFactory.Create(_view.PasswordResetScreen.RectTransform);
            _passwordResetView.AddTo(this);

            _invitesView = _invitesViewFactory.Create(_view.InvitesScreen.RectTransform);
            _invitesView.AddTo(this);

            // Create and assign a sub object to _view.Root, and use it as the parent of the LaunchView 

            var launchViewRoot = new GameObject("LaunchViewRoot");
            // Added to the root after the screens exist, so as its latest child it draws after the
            // root's earlier children.
            launchViewRoot.transform.SetParent(_view.Root.transform);
            // SetParent keeps world scale by default, which can leave a scale other than one;
            // resetting it makes the new object match its parent.
            launchViewRoot.transform.localScale = Vector3.one;
            // A plain GameObject has no RectTransform, so one is fetched or added before it is
            // stretched to fill the root.
            RectTransform launchViewTransform = launchViewRoot.GetOrAddComp<RectTransform>();
            launchViewTransform.FillToParent();

            _launchView = _launchViewFactory.Create(launchViewTransform);
            _launchView.AddTo(this);

            _settingsView = _settingsViewFactory.Create(_view.SettingsScreen.RectTransform);
            _settingsView.AddTo(this);

            _avatarSettingsView = _avatarSettingsViewFactory.Create(_view.AvatarSettingsScreen.RectTransform);
            _avatarSettingsView.AddTo(this);
        }

        /// <summary>
        /// Subviews are disposed before the main root object is destroyed. The launch view is left
        /// to the base disposal along with whatever else was attached.
        /// </summary>
        public override void Dispose ()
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

            // The cast is needed because IMgControl is an interface: comparing an interface to
            // null skips Unity's overloaded equality, which also treats an already destroyed
            // object as null.
            if ((_view.Root as UnityEngine.Object) != null)
            {
                GameObject.Destroy(_view.Root.gameObject);
            }

            // Runs last so the explicit teardown above happens before whatever the base class
            // releases.
            base.Dispose();
        }

        /// <summary>
        /// CreateView&lt;View&gt;() supplies these controls. Each property carries the tag of the
        /// control it stands for, and private setters keep callers from swapping them out.
        /// </summary>
        public class View
        {
            /// <summary>
            /// The top-level control of the created layout; its RectTransform is stretched and its
            /// GameObject destroyed on dispose.
            /// </summary>
            [UiTagRoot]
            public IMgControl Root { get; private set; }
            [UiTag("ServerSelectScreen")]
            public IMgControl ServerSelectScreen { get; private set; }
            [UiTag("ProxySettingsScreen")]
            public IMgControl ProxySettingsScreen { get; private set; }
            [UiTag("LoginScreen")]
            public IMgControl LoginScreen { get; private set; }
            [UiTag("AnonymousLoginScreen")]
            public IMgControl AnonymousLoginScreen { get; private set; }
            [UiTag("AnonymousDownloadScreen")]
            public IMgControl AnonymousDownloadScreen { get; private set; }
            [UiTag("AnonymousLessonsScreen")]
            public IMgControl AnonymousLessonsScreen { get; private set; }
            [UiTag("AccountRegisterScreen")]
            public IMgControl AccountRegisterScreen { get; private set; }
            [UiTag("PasswordResetScreen")]
            public IMgControl PasswordResetScreen { get; private set; }
            [UiTag("HomeScreen")]
            public IMgControl HomeScreen { get; private set; }
            [UiTag("ProjectsScreen")]
            public IMgControl ProjectsScreen { get; private set; }
            [UiTag("InvitesScreen")]
            public IMgControl InvitesScreen { get; private set; }
            [UiTag("SettingsScreen")]
            public IMgControl SettingsScreen { get; private set; }
            [UiTag("AvatarSettingsScreen")]
            public IMgControl AvatarSettingsScreen { get; private set; }
            [UiTag("LessonsScreen")]
            public IMgControl LessonsScreen { get; private set; }
            [UiTag("EntryPointOverlay")]
            public IMgControl EntryPointOverlay { get; private set; }
        }
    }
}
