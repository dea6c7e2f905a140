/*
 * Drives the program's start chain inside a project context built from the program's own
 * installers. It covers loading a scene behind the loading screen, launch settings taken from the
 * configuration and the command line, sign-in, rooms and licences against a locally started server
 * host, deep links, low-memory errors and screenshots. Start resets the default installers and
 * registered scenes for each test and calls FrontendTests.Stop when disposed, and RunUntil pumps
 * frames until a condition holds. Launch builds a sub-container with the entry scene's installers,
 * and LaunchOn also points the static ApiHelper at the started host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ModestTree;
using Assert = Xunit.Assert;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using UnityEngine.UI;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonStartTests
    {
        // The project-wide services that the start chain uses, bound by the program's own
        // installers as the project-wide installer binds them.
        class ProjectWideServices : ScriptableObjectInstaller
        {
            public override void InstallBindings()
            {
                ExplorerPlayerLoadingPopupUiInstaller.InstallFromResource(Container);
                CommonGlobalInstaller.InstallFromResource(Container);
                AsyncProcessorInstaller.Install(Container);
                ProductSceneSettingsInstaller.Install(Container);
                SignalBusInstaller.Install(Container);
                Container.BindInterfacesAndSelfTo<CommandLineParser>().AsSingle();
                Container.BindInterfacesAndSelfTo<CommonStaticArguments>().AsSingle();
                Container.BindInterfacesAndSelfTo<LowMemoryHandler>().AsSingle();
                // Bound only through the interface, so the binder resolves as ICriticalSceneBinder
                // but not as its concrete type.
                Container.Bind<ICriticalSceneBinder>().To<CriticalErrorSceneBinder>().AsSingle();
                Container.BindInterfacesAndSelfTo<CriticalErrorHandler>().AsSingle();
                Container.DeclareSignal<ShowLoadingScreenSignal>();
                Container.DeclareSignal<LoadCriticalErrorSignal>();
            }
        }

        /// <summary>
        /// Sets up the project context for one test. Because tests hold it in a using, Dispose runs
        /// even when an assertion throws.
        /// </summary>
        sealed class Start : IDisposable
        {
            public Start()
            {
                // The loading panel's parts, as the host gives them.
                Mellevo.Player.Program.GiveAssets();
                // Clearing first drops whatever an earlier test added, so ProjectWideServices is
                // the only default installer.
                ProjectContext.DefaultScriptableObjectInstallers.Clear();
                ProjectContext.DefaultScriptableObjectInstallers.Add(ScriptableObject.CreateInstance<ProjectWideServices>());
                // Registers the scene names the loader may ask for; the loading scene gets
                // LoadingSceneInstaller as its only scene installer.
                SceneManager.RegisterScene("Empty", null);
                SceneManager.RegisterScene("LoadingScene", () => SceneWith<LoadingSceneInstaller>());
            }

            /// <summary>
            /// Evaluated on each access rather than stored.
            /// </summary>
            public DiContainer Project => ProjectContext.Instance.Container;

            /// <summary>
            /// Creates a scene-context object, adds one installer of type T to its installer list
            /// and returns that installer, for use as a scene factory.
            /// </summary>
            public static T SceneWith<T>() where T : MonoInstaller
            {
                var gameObject = new GameObject("SceneContext");
                var installer = gameObject.AddComponent<T>();
                gameObject.AddComponent<SceneContext>().Installers.Add(installer);
                return installer;
            }

            public static bool RunUntil(Func<bool> done)
            {
                // Runs at most 200 frames and stops as soon as the condition holds; for example,
                // if done turns true after the third frame, exactly three frames run.
                for (var frame = 0; frame < 200 && !done(); frame++)
                {
                    PlayerLoop.RunFrame();
                }
                // Checked once more so that a result reached on the last frame still counts;
                // callers assert on this value.
                return done();
            }

            public void Dispose()
            {
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void ASceneIsLoadedBehindTheLoadingScene()
        {
            using var start = new Start();
            SceneManager.RegisterScene("Target", () => new GameObject("SceneContext").AddComponent<SceneContext>());
            var popup = start.Project.Resolve<LoadingPopupController>();
            var completed = false;

            start.Project.Resolve<ILoadingSceneLoader>().LoadScene("Target", makeActiveAfterLoad: true, loadCompletedCallback: () => completed = true);

            // The loading screen shows until the target scene's load is complete.
            Assert.True(popup.Root.activeSelf);
            // Runs frames until the load callback has set completed, and fails after 200 frames.
            Assert.True(Start.RunUntil(() => completed));
            // makeActiveAfterLoad: true is why the target scene, not the loading scene, ends up
            // active.
            Assert.Equal("Target", SceneManager.GetActiveScene().name);
        }

        // The entry scene's installers with their serialized fields, then the settings applied
        // as ProductConfigurationRunner applies them before it loads the next scene.
        static async Task<DiContainer> Launch(Start start, params string[] arguments)
        {
            // A child of the project container, so project-wide services resolve from it while
            // this launch's bindings stay local to it.
            var container = start.Project.CreateSubContainer();
            var configuration = new GameObject("Configuration").AddComponent<ProductConfigurationInstaller>();
            // Set before injection and installation, as a scene would have them deserialized.
            configuration.NextSceneToLoad = "Frontend";
            configuration.FrontendScene = "Frontend";
            configuration.Product = MelleVoProduct.XplorerPlayer;
            configuration.IsLicenseRequired = true;
            // Injected before InstallBindings so the installer's own injected members, such as its
            // container, are set when it binds.
            container.Inject(configuration);
            configuration.InstallBindings();
            // Added to the same object and installed into the same sub-container after the product
            // configuration.
            var common = configuration.gameObject.AddComponent<CommonConfigurationInstaller>();
            container.Inject(common);
            common.InstallBindings();

            // ParseArgs is called on the concrete parser type.
            var parser = (CommandLineParser)container.Resolve<ICommandLineParser>();
            parser.ParseArgs<CommandLineOptions>(arguments);
            // Applies the parsed options over the scene settings; the next test shows the API URL,
            // user name and room id ending up in the settings.
            await container.Resolve<IProductSettingsHandler>().ApplySettings(container.Resolve<ProductSceneSettings>(), parser);
            return container;
        }

        [Fact]
        public async Task TheLaunchAppliesTheProductConfigurationAndTheCommandLine()
        {
            using var start = new Start();

            var container = await Launch(start, "player", "--apiUrl", "http://127.0.0.1:9/api/v1", "-u", "alice", "--room", "r1");

            var settings = container.Resolve<ProductSceneSettings>();
            Assert.Equal("http://127.0.0.1:9/api/v1", settings.Server.ApiUrl);
            Assert.Equal("alice", settings.Server.Username);
            Assert.Equal("r1", settings.Server.MultiplayerRoomId);
            Assert.Equal("Frontend", settings.ProductInfo.FrontendScene);
            Assert.Equal(MelleVoProduct.XplorerPlayer, settings.ProductInfo.Product);
            Assert.True(settings.Licenses.IsLicenseRequired);
            // The configuration requires a licence, but the launch itself validates none.
            Assert.False(settings.Licenses.IsLicenseValid);
        }

        // A launch with the server stand-in's address as the API URL option.
        static async Task<(DiContainer, PortalHelper)> LaunchOn(Servers.Host servers, Start start)
        {
            // The host's own URL is passed as the option, so the applied settings point at this
            // host.
            var container = await Launch(start, "player", "--apiUrl", servers.ApiUrl);
            // ApiHelper's URL is static, so it is set from the applied settings before the portal
            // calls that follow.
            ApiHelper.ApiUrl = container.Resolve<ProductSceneSettings>().Server.ApiUrl;
            return (container, container.Resolve<PortalHelper>());
        }

        [Fact]
        public async Task ThePortalHelperSignsInOnTheServerGivenAtLaunch()
        {
            // Port 0 lets the system choose a free port; servers.ApiUrl carries the address
            // actually used.
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            using var start = new Start();
            var (_, portal) = await LaunchOn(servers, start);

            var info = await portal.GetServerInfo(ApiHelper.ApiUrl);
            var login = await portal.Login("alice", "alice-pass");
            // Same user with a wrong password must fail where the right one succeeds.
            var refused = await portal.Login("alice", "wrong");

            Assert.True(info.Succeeded);
            Assert.True(login.Succeeded);
            Assert.False(string.IsNullOrEmpty(login.AccessToken));
            Assert.False(refused.Succeeded);
        }

        [Fact]
        public async Task ASignedInUserFindsTheirProjectAndHostsARoomForIt()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            using var start = new Start();
            var (_, portal) = await LaunchOn(servers, start);
            try
            {
                // Signed in as the log-in screen keeps it.
                ApiHelper.AccessToken = (await portal.Login("alice", "alice-pass")).AccessToken;
                // Both values are static on ApiHelper, so the finally block clears them for later
                // tests.
                ApiHelper.UserId = (await portal.GetCurrentUser(ApiHelper.AccessToken)).id;

                // Assert.Single fails unless the user has exactly one project or publish of the
                // job type asked for.
                var project = Assert.Single(await portal.GetUserProjectsAndPublishes(PortalHelper.JobType.XplorerPublish)).Project;
                // The project id is a string and is parsed to an int for the room request; the
                // room gets one invited user and a name.
                var room = await portal.CreateRoom(int.Parse(project.Id), new[] { "bob" }, "Intro");

                Assert.Equal("Sample Project", project.Name);
                Assert.Contains(await portal.GetAllHostedRooms(), hosted => hosted.Id == room.id);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
            }
        }

        [Fact]
        public async Task ALicenceRequestIsRefusedAndLeavesNoValidLicence()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            using var start = new Start();
            var (container, portal) = await LaunchOn(servers, start);
            var login = await portal.Login("alice", "alice-pass");
            // The player's manager installer binds the licence helper.
            container.BindInterfacesAndSelfTo<LicenseHelper>().AsSingle();
            var licenses = container.Resolve<LicenseHelper>();

            // Asks the host for a licence with the access token from the sign-in above.
            var grant = await licenses.TryGrant(servers.ApiUrl, "alice", login.AccessToken, "1", false);

            // Refused by the server (not unreachable): the user is told to ask for a licence.
            Assert.False(grant.Successful);
            Assert.Contains("without a valid license", grant.Message);
            Assert.False(licenses.IsLicenseValid);
            // A refused request must leave the stored licence empty as well as not valid.
            Assert.True(string.IsNullOrEmpty(licenses.License));
        }

        [Fact]
        public void ADeepLinkIsParsedIntoLaunchOptionsAndReloadsTheEntryScene()
        {
            using var start = new Start();
            var entryLoaded = 0;
            // Counts loads of the entry scene so the test can tell that the deep link caused
            // exactly one reload.
            SceneManager.RegisterScene("Entry", () => entryLoaded++);
            var settings = start.Project.Resolve<ProductSceneSettings>();
            // Pointing the entry point at the counting scene lets the reload be observed.
            settings.ProductInfo.EntryPointScene = "Entry";
            // Instantiated rather than resolved, so it is a new handler with its dependencies
            // injected from the project container.
            var handler = start.Project.Instantiate<DeepLinkHandler>();

            // Built from the settings' own protocol so the scheme matches what the parser accepts;
            // the query carries a shared link and an auth token.
            handler.ActivateManually(settings.GetDeepLinkProtocol() + "://portal.example/?sharedlink=ABC&token=t1");

            // Reads the options back from the project-wide parser after the handler has run.
            var options = (CommandLineOptions)start.Project.Resolve<ICommandLineParser>().Options;
            Assert.True(options.IsDeepLink);
            // The host comes back with https in front, not with the link's own scheme.
            Assert.Equal("https://portal.example", options.DeepLinkHost);
            Assert.Equal("ABC", options.OptionsDictionary["sharedlink"]);
            Assert.Equal("t1", options.AuthToken);
            // The reload happens during frames, so frames are pumped until the entry scene has
            // loaded once.
            Assert.True(Start.RunUntil(() => entryLoaded == 1));
        }

        [Fact]
        public void LowMemoryRaisesACriticalError()
        {
            using var start = new Start();
            var errors = new List<string>();
            // Subscribed before the event is raised so the error message is captured.
            start.Project.Resolve<CriticalErrorHandler>().CriticalErrorTriggeredStream.Subscribe(errors.Add);

            Application.RaiseLowMemory();

            // One warning must give exactly one error.
            Assert.Single(errors);
            Assert.StartsWith("Low Memory warning", errors[0]);
        }

        // The player's popups are not in this scene; on this machine every permission is granted,
        // so no permission popup may be asked for.
        public class NoPopups : DispatchProxy
        {
            /// <summary>
            /// Every call on the proxy throws and names the method, so any popup request fails the
            /// test at once.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                throw new InvalidOperationException("popup asked for: " + targetMethod.Name);
            }
        }

        [Fact]
        public void AScreenshotIsSavedInTheProductsAlbumOfThePictures()
        {
            // A user's machine has a Pictures folder; this test's user has a home of its own, as
            // the machine's is shared by every run on it (another's screenshot lands in the album).
            var home = Environment.GetEnvironmentVariable("HOME");
            // A GUID-named folder under persistent data gives this run a home that no other run
            // shares.
            var ownHome = Path.Combine(Application.persistentDataPath, "CommonStartTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ownHome, "Pictures"));
            // HOME is changed before the album path is computed below and is restored in finally.
            Environment.SetEnvironmentVariable("HOME", ownHome);
            try
            {
                using var start = new Start();
                var player = start.Project.CreateSubContainer();
                // The throwing proxy is bound before the common installer runs, so the installed
                // services receive it as their popup handler.
                player.BindInstance(DispatchProxy.Create<ICommonPopupHandler, NoPopups>());
                CommonInstaller.Install(player);
                // Initialized by hand before the capture signal is fired.
                player.Resolve<DefaultScreenCaptureHandler>().Initialize();
                // The album folder is the product name with spaces removed; for example, a product
                // named "My App" gives "MyApp".
                var album = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Application.productName.Replace(" ", ""));
                // One second back, so a file written within the same second as the request still
                // counts as taken after it.
                var asked = DateTime.UtcNow.AddSeconds(-1);

                player.Resolve<SignalBus>().Fire(new CommonSignals.CaptureScreenshot(null));

                // Lists screenshot files written since the request, or none while the album does
                // not exist yet.
                string[] Taken() => Directory.Exists(album)
                    ? Array.FindAll(Directory.GetFiles(album, "Screenshot_*"), f => File.GetLastWriteTimeUtc(f) >= asked) : new string[0];
                // Exactly one new file must appear within the frame limit.
                Assert.True(Start.RunUntil(() => Taken().Length == 1));
                File.Delete(Taken()[0]);
            }
            finally
            {
                // Restores HOME and removes the whole temporary home, with the Pictures folder and
                // album in it.
                Environment.SetEnvironmentVariable("HOME", home);
                Directory.Delete(ownHome, true);
            }
        }

        [Fact]
        public void ADeepLinkRepeatingAParameterIsParsedWithItsLastValue()
        {
            using var start = new Start();
            var settings = start.Project.Resolve<ProductSceneSettings>();
            var parser = start.Project.Resolve<CommandLineParser>();

            // The query names sharedlink twice.
            var options = parser.ParseDeepLink<CommandLineOptions>(settings.GetDeepLinkProtocol() + "://portal.example/?sharedlink=ABC&sharedlink=DEF");

            Assert.True(options.IsDeepLink);
            Assert.Equal("DEF", options.OptionsDictionary["sharedlink"]);
        }

        [Fact]
        public void ALinkOfAnotherSchemeGivesNoDeepLink()
        {
            using var start = new Start();
            var parser = start.Project.Resolve<CommandLineParser>();

            // Uses https instead of the settings' protocol, so the scheme does not match.
            var options = parser.ParseDeepLink<CommandLineOptions>("https://portal.example/?sharedlink=ABC");

            Assert.False(options.IsDeepLink);
            // Not a deep link, so no host is set either.
            Assert.Null(options.DeepLinkHost);
        }
    }
}
