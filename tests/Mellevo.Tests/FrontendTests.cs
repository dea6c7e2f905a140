using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Dalrelor.Unity;
using UnityEngine.InputSystem;
using ModestTree.Frontend;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;
using ModestTree.Mellevo;
using UnityEngine;
using Program = Mellevo.Player.Program;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Mellevo.Tests
{
    public class FrontendTests
    {
        [Fact]
        public async Task ASignedInSessionRevokedOnThePortalIsToldOverTheHub()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = ProjectWideServices();
            ExplorerSignalrInstaller.Install(container);
            PortalHelperInstaller.Install(container);
            container.Resolve<InitializableManager>().Initialize();
            var hub = container.Resolve<ExplorerSignalrClient>();
            var portal = container.Resolve<PortalHelper>();
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            var revoked = false;
            hub.SessionRevoked.Subscribe(_ => revoked = true);

            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                // As the log-in screen signs in by a scanned code.
                var session = await portal.PostQrCode("QR-ALICE-1", "xplorerplayer", "test device");
                var login = await portal.LoginQr("QR-ALICE-1", session.SessionId);
                ApiHelper.AccessToken = login.AccessToken;
                Assert.True(await Until(() => hub.Connected, asyncProcessor));

                Assert.True(await portal.RevokeQrSession(session.SessionId));
                Assert.True(await Until(() => revoked, asyncProcessor));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                await hub.Disconnect();
                // Its server stops here: the hub no longer follows the access token of later tests.
                hub.Dispose();
            }
        }

        [Fact]
        public async Task TheSignedInUserGetsTheMaintenanceNoticeAsAToastUntilPollingStops()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = ProjectWideServices();
            PortalHelperInstaller.Install(container);
            ModestTree.NativeUtils.NativeUtilInstaller.Install(container);
            // As the frontend's core installer binds and declares them.
            container.BindInterfacesAndSelfTo<UserNotificationController>().AsSingle();
            container.BindInterfacesAndSelfTo<ServerMaintenanceController>().AsSingle();
            container.DeclareSignal<FrontendToastMessageSignal>();
            container.Resolve<InitializableManager>().Initialize();
            var portal = container.Resolve<PortalHelper>();
            var notifications = container.Resolve<UserNotificationController>();
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            FrontendToastMessageSignal toast = null;
            container.Resolve<SignalBus>().Subscribe<FrontendToastMessageSignal>(signal => toast = signal);
            using var stop = new CancellationTokenSource();

            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                ApiHelper.AccessToken = (await portal.Login("alice", "alice-pass")).AccessToken;
                var polling = notifications.StartPollingNotifications(1, stop.Token);
                Assert.True(await Until(() => toast != null, asyncProcessor));

                var notice = Assert.Single(notifications.UserNotifications).Value;
                Assert.Equal(PortalHelper.NotificationTypes.ServerMaintenance, notice.type);
                Assert.Equal("Planned maintenance", toast.Title);
                Assert.Equal(ToastHandler.Types.Warning, toast.Type);

                stop.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => polling);
                Assert.Empty(notifications.UserNotifications);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
            }
        }

        [Fact]
        public void ASignedInLaunchIsRefusedByTheLicenceCheckWithInvalidLicense()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = StartFrontend(servers.ApiUrl);
            var portal = frontend.Resolve<PortalHelper>();
            var licenses = frontend.Resolve<LicenseHelper>();
            FrontendToastMessageSignal toast = null;
            frontend.Resolve<SignalBus>().Subscribe<FrontendToastMessageSignal>(signal => toast = signal);
            var login = Frames(portal.Login("alice", "alice-pass"));
            ApiHelper.UserId = "alice";
            ApiHelper.AccessToken = login.AccessToken;
            var project = frontend.Resolve<ProjectsHelper>().CreateTempLocalProject(Directory.CreateTempSubdirectory().FullName);
            project.OnlineId = "1";

            try
            {
                var launched = Frames(frontend.Resolve<LaunchController>().TryLaunchSinglePlayer(
                    project, new LessonsHelper.LessonModel(), null, CancellationToken.None));

                Assert.False(launched);
                Assert.Equal("Invalid License", toast.Title);
                Assert.Equal("Cannot enter lesson without a valid license. Please contact your license admin.", toast.Message);
                Assert.True(licenses.IsLicenseRequired);
                Assert.False(licenses.IsLicenseValid);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                Stop();
            }
        }

        [Fact]
        public void TheNavigationBarsExitConfirmedQuitsTheRunningProgram()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                // The program started; the user signs in on its log-in screen.
                Program.Start("--apiUrl", servers.ApiUrl);
                Until(() => Shown<MgInputField>("Username")).SetTextModified("alice");
                Shown<MgInputField>("Password").SetTextModified("alice-pass");
                Press(Shown<MgButton>("LoginButton"));

                // Once the signed-in screens run, the navigation bar's Exit (a panel of its layout,
                // which the frontend's view keeps), then Exit in the popup that asks.
                var main = Array.Find(UnityEngine.Object.FindObjectsOfType<SceneContext>(), c => c.gameObject.scene.name == Program.MainScene).Container;
                var navigation = Field(Field(Field(Field(main.Resolve<ExplorerPlayerManager>(), "_frontendFacade"), "_controller"), "_loginController"), "_navigationBarController");
                var bar = Until(() => (NavigationBarController.SidebarButton)Field(navigation, "_currentSidebarButton") == NavigationBarController.SidebarButton.Projects
                    ? ((System.Collections.Generic.List<NavigationBarView>)Field(navigation, "_activeViews")).Single() : null);
                Press((Component)bar.Panel.ExitButton);
                Press(Until(() => UnityEngine.Object.FindObjectsOfType<DialogOptionView>().FirstOrDefault(
                    option => option.gameObject.activeInHierarchy && option.Label.text == "Exit")).Button);

                Assert.NotNull(Until(() => PlayerLoop.QuitRequested ? "quit" : null));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                typeof(PlayerLoop).GetProperty(nameof(PlayerLoop.QuitRequested)).SetValue(null, false);
                Stop();
            }
        }

        static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        static T Shown<T>(string name) where T : Component
        {
            return UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name && c.gameObject.activeInHierarchy);
        }

        // Runs frames until the program shows what is looked for.
        static T Until<T>(Func<T> find) where T : class
        {
            var clock = Stopwatch.StartNew();
            T found;
            while ((found = find()) == null && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            return Assert.IsAssignableFrom<T>(found);
        }

        // As the input system dispatches a left click on a control.
        static void Press(Component target)
        {
            var click = new MgPointerClickArgs { Button = MouseButtons.Left, RawEventData = new ExtendedPointerEventData(null) };
            click.SetEventTarget(target);
            target.GetComponents<Component>().OfType<IMgInputDispatcher>().Single().TriggerEvent(MgControlEventsEnum.PointerClick, click);
        }

        // The frontend's container as the runner scene makes it for the frontend facade: the
        // project-wide context from the program's own start, the runner's services, and
        // ExplorerPlayerFrontendInstaller in a subcontainer.
        internal static DiContainer StartFrontend(string apiUrl)
        {
            Program.Start("--apiUrl", apiUrl);
            for (var frame = 0; frame < 200 && SceneManager.GetActiveScene().name != Program.MainScene; frame++)
            {
                PlayerLoop.RunFrame();
            }
            // As 035 ExplorerPlayerManagerInstaller binds them for the runner.
            var runner = ProjectContext.Instance.Container.CreateSubContainer();
            runner.BindInterfacesAndSelfTo<LicenseHelper>().AsSingle();
            SerializationInstaller.Install(runner);
            AsyncProcessorInstaller.Install(runner);
            PortalHelperInstaller.Install(runner);
            ApplicationQuitOverrideHandlerInstaller.Install(runner);
            ExplorerMultiplayerInstaller.Install(runner);
            // No lesson is loaded here: the launch under test is refused before the manager is asked.
            runner.Bind<IExplorerPlayerManager>().FromInstance(null);
            runner.DeclareSignal<LoadLessonSignal>();
            runner.DeclareSignal<LoadFrontendSignal>();
            runner.DeclareSignal<QuitSignal>();
            var frontend = runner.CreateSubContainer();
            ExplorerPlayerFrontendInstaller.Install(frontend);
            // As the frontend controller's start copies the scene settings' server to ApiHelper.
            ApiHelper.ApiUrl = frontend.Resolve<ProductSceneSettings>().Server.ApiUrl;
            return frontend;
        }

        // The frontend's views and their frames: as the frontend installer's view factory makes
        // the views' subcontainer, and as the frontend facade, a kernel, ticks the frontend's
        // container (its input manager) in the frames.
        static DiContainer _views;
        static TickableManager _ticks;
        static RectTransform _screen;

        internal static DiContainer Views(DiContainer frontend)
        {
            _views = frontend.CreateSubContainer();
            _ticks = frontend.Resolve<TickableManager>();
            _screen = null;
            ExplorerPlayerFrontendViewInstaller.Install(_views);
            return _views;
        }

        // The screens share one canvas over the screen, the later in front.
        internal static RectTransform Screen(string name)
        {
            return _screen = MouseInput.OnCanvas(_views, name, _screen);
        }

        // The user clicks the control with the mouse.
        internal static void Press(object control)
        {
            MouseInput.Front((Component)control);
            MouseInput.Click((Component)control, () =>
            {
                PlayerLoop.RunFrame();
                _ticks.Update();
            });
        }

        // Runs frames until the task ends: the program's awaits come back in the player loop.
        internal static T Frames<T>(Task<T> task)
        {
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            return task.GetAwaiter().GetResult();
        }

        internal static void Stop()
        {
            SceneManager.RegisterScene("Empty", null);
            SceneManager.LoadScene("Empty");
            if (ProjectContext.HasInstance)
            {
                UnityEngine.Object.DestroyImmediate(ProjectContext.Instance.gameObject);
            }
            ProjectContext.DefaultScriptableObjectInstallers.Clear();
            // The frames took this thread's synchronization context; the test runner awaits the
            // work still posted to its own after the test, which the player loop would not run.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        }

        // The project-wide services that the frontend's controllers rest on, as the project-wide
        // installer binds them.
        static DiContainer ProjectWideServices()
        {
            var container = new DiContainer();
            ProductSceneSettingsInstaller.Install(container);
            CommonGlobalInstaller.InstallFromResource(container);
            UnityUtilInstaller.InstallFromResource(container);
            return container;
        }

        static async Task<bool> Until(Func<bool> condition, AsyncProcessor asyncProcessor)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                asyncProcessor.Tick();
                await Task.Delay(10);
            }
            return condition();
        }

        [Fact]
        public void TheLogInScreenIsDrawnFromItsLayoutAndSignsInAgainstThePortal()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = StartFrontend(servers.ApiUrl);
            // As the frontend installer's view factory makes the views' subcontainer.
            var view = Views(frontend).Resolve<LoginView.Factory>().Create(Screen("LoginScreen"));
            using var stop = new CancellationTokenSource();

            try
            {
                Assert.False(view.Panel.Root.gameObject.activeInHierarchy);
                var login = frontend.Resolve<LoginController>().StartLogin(false, stop.Token);
                PlayerLoop.RunFrame();

                Assert.True(view.Panel.Root.gameObject.activeInHierarchy);
                Assert.Equal("Log in", view.Panel.LoginButton.GetComponentInChildren<IMgText>().Text);
                Assert.True(view.Panel.ChangeServerButton.gameObject.activeSelf);
                Assert.False(view.Panel.BackButton.gameObject.activeSelf);
                Assert.False(login.IsCompleted);

                // The user types and presses "Log in"; the portal stand-in takes the credentials.
                ((MgInputField)view.Panel.UsernameField).SetTextModified("alice");
                ((MgInputField)view.Panel.PasswordField).SetTextModified("alice-pass");
                Press(view.Panel.LoginButton);
                var settings = frontend.Resolve<ProductSceneSettings>();
                var clock = Stopwatch.StartNew();
                while (view.Panel.Root.gameObject.activeInHierarchy && !login.IsFaulted && clock.Elapsed < TimeSpan.FromSeconds(20))
                {
                    PlayerLoop.RunFrame();
                    Thread.Sleep(1);
                }

                Assert.False(login.IsFaulted, login.Exception?.ToString());
                Assert.False(view.Panel.Root.gameObject.activeInHierarchy);
                Assert.True(settings.Server.HasLoggedIn);
                Assert.Equal("alice", settings.Server.Username);
                Assert.False(string.IsNullOrEmpty(ApiHelper.AccessToken));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                stop.Cancel();
                view.Dispose();
                Stop();
            }
        }
    }
}
