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
        public void TheNavigationBarsExitConfirmedQuitsTheRunningProgram()
        {
            using var run = new FrontendRun();
            try
            {
                run.SignIn("alice", "alice-pass");
                // The navigation bar's Exit, then Exit in the popup that asks.
                FrontendRun.Click(run.Find<MgUiControl>("ExitButton", "EntryPointOverlay"));
                Assert.True(FrontendRun.Until(() => UnityEngine.Object.FindObjectsOfType<DialogOptionView>().Any(
                    option => option.gameObject.activeInHierarchy && option.Label.text == "Exit")));
                FrontendRun.Click(UnityEngine.Object.FindObjectsOfType<DialogOptionView>().Last(
                    option => option.gameObject.activeInHierarchy && option.Label.text == "Exit").Button);

                Assert.True(FrontendRun.Until(() => PlayerLoop.QuitRequested));
            }
            finally
            {
                typeof(PlayerLoop).GetProperty(nameof(PlayerLoop.QuitRequested)).SetValue(null, false);
            }
        }

        [Fact]
        public void SignInShowsTheNavigationBarAndTheProjectsScreenAndSignOutTheLogInScreenAgain()
        {
            using var run = new FrontendRun();
            // Slips first: each's message stays shown.
            run.SignIn("", "");
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("Status", "LoginScreen").Text == "Username/Password cannot be empty"));
            run.SignIn("alice", "wrong-pass");
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("Status", "LoginScreen").Text == "The username or password is incorrect."));
            run.SignIn("alice", "alice-pass");

            // The program shows the signed-in screens: the navigation bar with the user, the projects screen.
            run.Find<MgButton>("ProjectsButton", "EntryPointOverlay");
            var projects = run.Find<MgList>("ProjectList", "ProjectsScreen");
            // The list shows her published project, to be downloaded (local projects may stand beside it).
            Assert.True(FrontendRun.Until(() => projects.Rows.Select(row => ((ProjectsController.ProjectRowModel)row.Tags.MainTag).Projects)
                .Any(pair => pair.Any(project => project?.Name == "Sample Project" && project.DownloadStatus.Value == ProjectsHelper.ProjectModel.Status.Download))));
            Assert.Null(FrontendRun.Shown<MgText>("NoProjectsText", "ProjectsScreen"));
            Assert.Null(FrontendRun.Shown<MgButton>("LoginButton", "LoginScreen"));
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("UserId", "EntryPointOverlay")?.Text == "alice@example.com"));

            // Offline Mode, which the licence server refuses; then one press opens the profile menu again,
            // a press outside it closes it, and its "Sign out" goes back to the log-in screen.
            FrontendRun.Click(run.Find<MgButton>("ProfileOptionsButton", "EntryPointOverlay"));
            FrontendRun.Click(run.Find<MgButton>("OfflineButton", "EntryPointOverlay"));
            Assert.True(FrontendRun.Until(() => Toasted("Offline License Not Granted")));
            FrontendRun.Click(run.Find<MgButton>("ProfileOptionsButton", "EntryPointOverlay"));
            run.Find<MgButton>("SignOutButton", "EntryPointOverlay");
            FrontendRun.Click(run.Find<MgUiControl>("SubMenuClickBlocker", "EntryPointOverlay"));
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgButton>("SignOutButton", "EntryPointOverlay") == null));
            FrontendRun.Click(run.Find<MgButton>("ProfileOptionsButton", "EntryPointOverlay"));
            FrontendRun.Click(run.Find<MgButton>("SignOutButton", "EntryPointOverlay"));
            run.Find<MgButton>("LoginButton", "LoginScreen");
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgList>("ProjectList", "ProjectsScreen") == null
                && FrontendRun.Shown<MgButton>("ProjectsButton", "EntryPointOverlay") == null));
        }

        [Fact]
        public void ConnectingToAServerInSettingsReturnsToTheLogInScreen()
        {
            using var run = new FrontendRun();
            var savedSettings = ProjectContext.Instance.Container.Resolve<SavedSettingsHelper>();
            var savedBefore = File.Exists(savedSettings.FilePath) ? File.ReadAllText(savedSettings.FilePath) : null;
            try
            {
                run.SignIn("alice", "alice-pass");
                FrontendRun.Click(run.Find<MgButton>("SettingsButton", "EntryPointOverlay"));
                FrontendRun.Click(run.Find<MgInputField>("ServerUrlField", "SettingsScreen"));
                KeyboardInput.Type(run.Servers.ApiUrl + "/");
                FrontendRun.Click(run.Find<MgButton>("ConnectToServerButton", "SettingsScreen"));

                // "Connected to the server. Returning to login screen": the log-in screen, the settings gone.
                Assert.True(FrontendRun.Until(() => Toasted("Connect to Server")));
                run.Find<MgButton>("LoginButton", "LoginScreen");
                Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgButton>("ConnectToServerButton", "SettingsScreen") == null
                    && FrontendRun.Shown<MgButton>("ProjectsButton", "EntryPointOverlay") == null));
            }
            finally
            {
                if (savedBefore == null)
                {
                    File.Delete(savedSettings.FilePath);
                }
                else
                {
                    File.WriteAllText(savedSettings.FilePath, savedBefore);
                }
            }
        }

        [Fact]
        public void TheMaintenanceNoticeComesAsAToastWhileSignedInAndIsMarkedReadWhenClosed()
        {
            using var run = new FrontendRun();
            run.SignIn("alice", "alice-pass");

            var toast = run.Find<ToastView>("ToastView(Clone)", "ToastPanel");
            Assert.True(FrontendRun.Until(() => toast.TitleText.Text == "Planned maintenance"));
            Assert.StartsWith("The server will be down for maintenance.", toast.MessageText.Text);

            // The user closes it: it leaves, and the portal keeps the notice as read.
            FrontendRun.Click(toast.CloseButton);
            Assert.True(FrontendRun.Until(() => toast.Root == null));
            Assert.True(FrontendRun.Until(() => run.Servers.Data.ReadNotifications.Values.SingleOrDefault()));
        }

        [Fact]
        public void TheQrScanCancelledReturnsToTheLogInScreen()
        {
            using var run = new FrontendRun();
            FrontendRun.Click(run.Find<MgButton>("ScanQrButton", "LoginScreen"));

            // No camera here: the popup says so, and its cancel ends the scan.
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("StartingText")?.Text == "No Camera Detected"));
            var cancel = run.Find<MgButton>("CancelScanButton");
            FrontendRun.Click(cancel);
            Assert.True(FrontendRun.Until(() => Option("OK") != null));
            Assert.Equal("Failed to load QR", run.Find<MgText>("BodyText").Text);
            FrontendRun.Click(Option("OK").Button);

            Assert.True(FrontendRun.Until(() => run.Find<MgButton>("LoginButton", "LoginScreen").interactable), "not interactable");
            Assert.False(cancel.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheInvitesScreenClosesAllHostedRoomsOnThePortalAndTheLicenceRefusesEnteringAnInvitedOne()
        {
            using var run = new FrontendRun();
            var alice = run.Servers.Data.Users.Single(user => user.Username == "alice").Id;
            var bob = run.Servers.Data.Users.Single(user => user.Username == "bob").Id;
            // A room Alice opened earlier and one Bob opened with her, both for the sample project.
            foreach (var (id, host) in new[] { ("hosted", alice), ("invited", bob) })
            {
                run.Servers.Data.Rooms[id] = new Servers.RoomRecord { Id = id, Name = "Sample Project - Intro", ProjectId = "1",
                    ProjectName = "Sample Project", CreatorId = host, PresenterId = host, CreationDate = DateTime.UtcNow, Users = { alice, bob } };
            }
            run.SignIn("alice", "alice-pass");

            FrontendRun.Click(run.Find<MgButton>("InvitesButton", "EntryPointOverlay"));
            FrontendRun.Click(run.Find<MgButton>("CloseAllRoomsButton", "InvitesScreen"));
            Assert.Null(FrontendRun.Shown<MgList>("ProjectList", "ProjectsScreen"));
            // Answered Cancel, the question leaves; asked again, Close all.
            Assert.True(FrontendRun.Until(() => Option("Cancel") != null));
            FrontendRun.Click(Option("Cancel").Button);
            Assert.True(FrontendRun.Until(() => Option("Close all") == null));
            FrontendRun.Click(run.Find<MgButton>("CloseAllRoomsButton", "InvitesScreen"));
            Assert.True(FrontendRun.Until(() => Option("Close all") != null));
            FrontendRun.Click(Option("Close all").Button);
            Assert.True(FrontendRun.Until(() => !run.Servers.Data.Rooms.ContainsKey("hosted")));
            run.Find<MgText>("NoHostedRoomsText", "InvitesScreen");

            // The invited room's row pressed: the licence server refuses, and the invites screen stays.
            var invited = run.Find<MgList>("InvitedRoomsList", "InvitesScreen");
            Assert.True(FrontendRun.Until(() => invited.Rows.Count == 1 && invited.Rows[0].View != null));
            FrontendRun.Click((Component)invited.Rows[0].View.Root);
            Assert.True(FrontendRun.Until(() => Toasted("Failed to Launch Multiplayer")));
            Assert.True(run.Servers.Data.Rooms.ContainsKey("invited"));
            Assert.True(FrontendRun.Until(() => invited.Rows.Count == 1 && FrontendRun.Shown<MgList>("InvitedRoomsList", "InvitesScreen") != null));

            // Its invites cleared too, both lists say no rooms are left, and the profile menu's Sign out goes back to the log-in screen.
            FrontendRun.Click(run.Find<MgButton>("ClearAllInvitesButton", "InvitesScreen"));
            Assert.True(FrontendRun.Until(() => Option("Clear all") != null));
            FrontendRun.Click(Option("Clear all").Button);
            Assert.Equal("No invites", run.Find<MgText>("NoInvitesText", "InvitesScreen").Text);
            Assert.Equal("No hosted rooms", run.Find<MgText>("NoHostedRoomsText", "InvitesScreen").Text);
            FrontendRun.Click(run.Find<MgButton>("ProfileOptionsButton", "EntryPointOverlay"));
            FrontendRun.Click(run.Find<MgButton>("SignOutButton", "EntryPointOverlay"));
            run.Find<MgButton>("LoginButton", "LoginScreen");
        }

        [Fact]
        public void TheLessonPromptCancelledGoesBackToTheProjectsScreen()
        {
            using var run = Downloaded(out _, out var project);
            try
            {
                FrontendRun.Click(run.Find<MgButton>("CancelButton", "ProjectsScreen"));
                // Asked again about the downloaded project: "No Update Required" opens its lessons again.
                Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("LeftButtonText")?.Text == "No Update Required"));
                FrontendRun.Click(run.Find<MgButton>("LeftButton"));
                FrontendRun.Click(run.Find<MgButton>("CancelButton", "ProjectsScreen"));

                // The projects screen ends (its lessons panel hidden) and the navigation bar shows it again.
                Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgList>("LessonList", "ProjectsScreen") == null));
                run.Find<MgButton>("Project1", "ProjectsScreen");
            }
            finally
            {
                Forget(run, project);
            }
        }

        [Fact]
        public void AProjectWithTwoLessonsListsBothAndLaunchesThePressedOneToTheLicenceRefusal()
        {
            using var run = Downloaded(out var lessons, out var project);
            try
            {
                Assert.Equal(new[] { "Intro", "Second" }, lessons.Rows.Select(row => ((ProjectsController.LessonRowModel)row.Tags.MainTag).LessonModel.Name));
                // The row on screen pressed: the launch popup names its lesson; launched as one player,
                // the licence server refuses it.
                var intro = run.Find<MgText>("LessonName", "ProjectsScreen");
                Assert.True(FrontendRun.Until(() => intro.Text == "Intro"));
                FrontendRun.Click(intro.transform.parent.GetComponent<MgButton>());
                Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("HeaderText")?.Text == "Sample Project: Intro"));
                FrontendRun.Click(FrontendRun.Shown<MgButton>("LaunchButton") ?? run.Find<MgButton>("LaunchButtonFullSize"));

                Assert.True(FrontendRun.Until(() => Toasted("Invalid License")));
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ToastView>(true), toast => toast.Root != null
                    && toast.MessageText.Text == "Cannot enter lesson without a valid license. Please contact your license admin.");
            }
            finally
            {
                Forget(run, project);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheSampleProjectInTwoLanguagesOffersItsLessonToLaunchInTheLanguagePickedFromThePopupsList(bool multiplayer)
        {
            // The sample project published in German too; on a portal whose multiplayer feature is
            // off, the launch popup is the single-player one.
            var data = FrontendDownloadTests.CopyOfTheData();
            if (!multiplayer)
            {
                File.WriteAllText(Path.Combine(data, "features.json"), "{ \"items\": [ { \"id\": 1, \"name\": \"Multiplayer\", \"isEnabled\": false } ] }");
            }
            var publish = Path.Combine(data, "projects", "1", "publish", "StandaloneWindows64");
            Directory.CreateDirectory(Path.Combine(publish, "de"));
            foreach (var file in Directory.GetFiles(Path.Combine(publish, "en")))
            {
                File.Copy(file, Path.Combine(publish, "de", Path.GetFileName(file)));
            }
            using var run = new FrontendRun(data);
            run.Servers.Data.FindProject("1")["allLanguages"] = new System.Text.Json.Nodes.JsonArray("en", "de");
            var project = Download(run);
            try
            {
                // Its one lesson is not listed to pick: the launch popup names it at once.
                Assert.True(FrontendRun.Until(() => multiplayer
                    ? FrontendRun.Shown<MgText>("HeaderText")?.Text == "Sample Project: Intro"
                    : FrontendRun.Shown<MgText>("BottomText")?.Text == "Intro"));
                // Its language list opened, German pressed (a row of the list, with its support level), then launch.
                FrontendRun.Click(run.Find<MgButton>("<InteractButton>", "LanguageDropDown"));
                MgText name = null;
                Assert.True(FrontendRun.Until(() => (name = UnityEngine.Object.FindObjectsOfType<MgText>().LastOrDefault(text =>
                    text.gameObject.activeInHierarchy && text.name == "text" && text.Text == "German")) != null));
                var german = name.transform.parent;
                Assert.Equal("Partial Support", german.Find("SupportLevelText").GetComponent<MgText>().Text);
                // The row lies inside the opened list.
                var row = new Vector3[4];
                var list = new Vector3[4];
                ((RectTransform)german).GetWorldCorners(row);
                ((RectTransform)german.GetComponentInParent<MgList>().transform).GetWorldCorners(list);
                Assert.True(row[0].x >= list[0].x && row[0].y >= list[0].y && row[2].x <= list[2].x && row[2].y <= list[2].y);
                FrontendRun.Click(german.GetComponent<MgButton>());
                FrontendRun.Click(multiplayer
                    ? FrontendRun.Shown<MgButton>("LaunchButton") ?? run.Find<MgButton>("LaunchButtonFullSize")
                    : run.Find<MgButton>("LaunchButton", "FooterPlaceholder"));

                Assert.True(FrontendRun.Until(() => Toasted("Invalid License")));
                Assert.Equal("de", ProjectContext.Instance.Container.Resolve<ProductSceneSettings>().Project.Language);
            }
            finally
            {
                Forget(run, project);
            }
        }

        // Alice signed in, the sample project (published with two lessons) downloaded and its
        // lessons listed. Failing here, the run ends (its program and server), as the caller's using would.
        internal static FrontendRun Downloaded(out MgList lessons, out ProjectsHelper.ProjectModel project)
        {
            var run = new FrontendRun(DataWithTwoLessons());
            try
            {
                project = Download(run);
                var list = lessons = run.Find<MgList>("LessonList", "ProjectsScreen");
                Assert.True(FrontendRun.Until(() => list.Rows.Count == 2));
                return run;
            }
            catch
            {
                run.Dispose();
                throw;
            }
        }

        // Alice signed in and the sample project downloaded by its download button and "Download Update".
        static ProjectsHelper.ProjectModel Download(FrontendRun run)
        {
            run.SignIn("alice", "alice-pass");
            var card = run.Find<MgButton>("StatusButton1", "ProjectsScreen");
            var project = ((ProjectsController.ProjectRowModel)run.Find<MgList>("ProjectList", "ProjectsScreen").Rows
                .Single(row => row.View?.Root.gameObject == card.transform.parent.gameObject).Tags.MainTag).Projects[0];
            FrontendRun.Click(card);
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("LeftButtonText")?.Text == "Download Update"));
            FrontendRun.Click(run.Find<MgButton>("LeftButton"));
            return project;
        }

        // The downloaded project's folder and a data copy go, so later runs find it to be downloaded.
        internal static void Forget(FrontendRun run, ProjectsHelper.ProjectModel project)
        {
            if (project.LocalPath != null && Directory.Exists(project.LocalPath))
            {
                Directory.Delete(project.LocalPath, true);
            }
            if (run.Servers.Data.Folder != Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "data")))
            {
                Directory.Delete(run.Servers.Data.Folder, true);
            }
        }

        // The server stand-in's data with a second lesson (a copy of the sample lesson's file) in
        // the sample project's publish, its manifest written by the program's own serializer.
        static string DataWithTwoLessons()
        {
            var data = FrontendDownloadTests.CopyOfTheData();
            var project = Path.Combine(data, "projects", "1");
            var path = "Lessons/Second.xpub";
            File.Copy(Path.Combine(project, "files", "Lessons", "Intro.xpub"), Path.Combine(project, "files", path));
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            FileSystemSerializersInstaller.Install(container);
            var serializer = container.Resolve<SerializationManager>();
            var file = Path.Combine(project, "publish", "StandaloneWindows64", "en", "manifest.xml");
            var shipped = serializer.DeserializeFromXml<FileManifest>(File.ReadAllText(file), null, file);
            var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), path);
            var asset = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, "Productions/" + path, path,
                new Guid[0], DateTime.UtcNow, new FileInfo(Path.Combine(project, "files", path)).Length, "Second", "en");
            var listed = FileManifestEntry.CreateReferenceEntry(EntryKey.NewAssetKey(), source.AssetKey, asset.Key, MtFileTypes.Lesson, true);
            // Typed as the shipped lesson's entry is (its file's name gives no type); the entrypoint stays the shipped lesson's.
            File.WriteAllText(file, serializer.SerializeToXml("FileManifest", new FileManifest(shipped.Sources.Append(source).ToList(),
                shipped.Files.Append(asset).Append(listed).ToList(), shipped.Files[0].Key, false)).ToString()
                .Replace(">" + MtFileTypes.Unknown + "<", ">" + MtFileTypes.XlfmPublishData + "<"));
            return data;
        }

        // A toast on screen with that title.
        internal static bool Toasted(string title)
        {
            return UnityEngine.Object.FindObjectsOfType<ToastView>(true).Any(toast => toast.Root != null && toast.TitleText.Text == title);
        }

        static DialogOptionView Option(string label)
        {
            return UnityEngine.Object.FindObjectsOfType<DialogOptionView>(true)
                .LastOrDefault(option => option.gameObject != null && option.gameObject.activeInHierarchy && option.Label.text == label);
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
            // The program's own frontend stands behind the test's: one frontend takes the input.
            MgInputManager.Instance.IsPaused = true;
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
        // the views' subcontainer, and as the frontend facade, a kernel, starts the frontend's
        // container (its input manager) and ticks it in the frames.
        static DiContainer _views;
        static TickableManager _ticks;
        static RectTransform _screen;

        internal static DiContainer Views(DiContainer frontend)
        {
            _views = frontend.CreateSubContainer();
            frontend.Resolve<InitializableManager>().Initialize();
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

        // The user clicks the control with the mouse, in the views' frames.
        internal static void Press(object control)
        {
            FrontendRun.Click((Component)control, () =>
            {
                PlayerLoop.RunFrame();
                _ticks.Update();
            });
        }

        // The user clicks the field and types the text with the keyboard, in the same frames.
        internal static void Type(object field, string text)
        {
            Press(field);
            KeyboardInput.Type(text, () =>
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
            // The signed-in user's access token, a static the program's process would end with:
            // left set, a later container's hub client connects with it as it starts.
            ApiHelper.AccessToken = string.Empty;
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

    }
}
