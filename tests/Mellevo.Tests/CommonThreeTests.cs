using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;
using Xunit;
using Zenject;
using Program = Mellevo.Player.Program;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Mellevo.Tests
{
    public class CommonThreeTests
    {
        // Runs the player loop until done or ten seconds have passed: the program's awaits come back in it.
        static bool Frames(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(1);
            }
            return done();
        }

        static T Frames<T>(Task<T> task)
        {
            Frames(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        static SceneContext Scene(string name)
        {
            return Array.Find(UnityEngine.Object.FindObjectsOfType<SceneContext>(), c => c.gameObject.scene.name == name);
        }

        // The program started on the server stand-in, up to its main scene's frontend.
        static DiContainer StartToTheMainScene(string apiUrl)
        {
            Program.Start("--apiUrl", apiUrl);
            Frames(() => Scene(Program.MainScene) != null);
            for (var frame = 0; frame < 20; frame++)
            {
                PlayerLoop.RunFrame();
            }
            return Scene(Program.MainScene).Container;
        }

        // A control of the error screen, as its layout names it.
        static T Part<T>(string name) where T : Component
        {
            return Array.Find(UnityEngine.Object.FindObjectsOfType<T>(), c => c.gameObject.name == name && c.gameObject.activeInHierarchy);
        }

        // The user clicks the error screen's button with the mouse where its layout puts it. Its
        // blank canvas prefab is given what the art's has: the screen's size and the input's
        // raycaster; the error scene's kernel ticks its input manager in the frames.
        internal static void Press(MgButton button)
        {
            var canvas = button.GetComponentsInParent<MgCanvas>().Last();
            MouseInput.OverScreen(Scene("CriticalErrorScene").Container, canvas);
            MouseInput.Click(button);
        }

        [Fact]
        public void ALostConnectionShowsTheErrorScreenWhoseReconnectReturnsToTheLessonChoice()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                var main = StartInAliceRoom(servers.ApiUrl);
                var settings = main.Resolve<ProductSceneSettings>();

                // As the launch controller tells of a room it cannot reach: the error screen asks the
                // server whether the user is still in the room before it offers to reconnect.
                main.Resolve<SignalBus>().Fire(new LoadCriticalErrorSignal("Cannot Connect to Server: refused", false, true));
                Assert.True(Frames(() => Part<MgText>("txt_ButtonTwo")?.text == "Reconnect"));
                Assert.Equal("Cannot Connect to Server: refused", Part<MgText>("txt_Message").text);
                Assert.Equal("Quit to Menu", Part<MgText>("txt_ButtonOne").text);

                Press(Part<MgButton>("btn_ButtonTwo"));

                // Back in the main scene, whose frontend asks for a lesson again.
                Assert.True(Frames(() => Scene("CriticalErrorScene") == null && Scene(Program.MainScene) != null));
                Assert.True(settings.Frontend.PromptForLesson);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                FrontendTests.Stop();
            }
        }

        // Signed in as the log-in screen keeps it.
        static void SignIn(PortalHelper portal, string user, string password)
        {
            ApiHelper.AccessToken = Frames(portal.Login(user, password)).AccessToken;
            ApiHelper.UserId = Frames(portal.GetCurrentUser(ApiHelper.AccessToken)).id;
        }

        // The program started, alice signed in, and the room she hosts for her project, alone, entered
        // through the frontend's launch, which the licence check then refuses.
        static DiContainer StartInAliceRoom(string apiUrl)
        {
            var main = StartToTheMainScene(apiUrl);
            var portal = main.Resolve<PortalHelper>();
            SignIn(portal, "alice", "alice-pass");
            var project = Frames(portal.GetUserProjectsAndPublishes(PortalHelper.JobType.XplorerPublish))[0].Project;
            var room = Frames(portal.CreateRoom(int.Parse(project.Id), new string[0], "Intro")).id;
            var frontend = Field(Field(main.Resolve<ExplorerPlayerManager>(), "_frontendFacade"), "_controller");
            var local = ((ProjectsHelper)Field(frontend, "_projectsHelper")).CreateTempLocalProject(Directory.CreateTempSubdirectory().FullName);
            local.OnlineId = project.Id;
            Assert.False(Frames(((LaunchController)Field(frontend, "_launchController")).TryLaunchMultiplayer(local, room, System.Threading.CancellationToken.None)));
            return main;
        }

        static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void AUserNoLongerInTheRoomIsOfferedOnlyTheWayBackToTheMenu()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                var main = StartInAliceRoom(servers.ApiUrl);
                SignIn(main.Resolve<PortalHelper>(), "bob", "bob-pass");

                main.Resolve<SignalBus>().Fire(new LoadCriticalErrorSignal("Cannot Connect to Server: refused", false, true));

                Assert.True(Frames(() => Part<MgText>("txt_ButtonOne")?.text == "Quit to Menu"));
                Assert.Null(Part<MgButton>("btn_ButtonTwo"));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void ACriticalErrorInThePlayerShowsTheErrorScreenWhoseQuitToMenuReturnsToTheFrontend()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                var main = StartToTheMainScene(servers.ApiUrl);
                // The frontend's core installer (as the player's standalone installer) binds the
                // player's critical error handler, which takes the error to the error scene.
                main.Resolve<CriticalErrorHandler>().TriggerCriticalError("Out of disk space");

                // No room to go back to: the screen offers only the way back to the menu.
                Assert.True(Frames(() => Part<MgText>("txt_ButtonOne")?.text == "Quit to Menu"));
                Assert.Equal("Out of disk space", Part<MgText>("txt_Message").text);
                Assert.Null(Part<MgButton>("btn_ButtonTwo"));
                Press(Part<MgButton>("btn_ButtonOne"));
                Assert.True(Frames(() => Scene("CriticalErrorScene") == null && Scene(Program.MainScene) != null));
                Assert.False(main.Resolve<ProductSceneSettings>().Frontend.PromptForLesson);
            }
            finally
            {
                FrontendTests.Stop();
            }
        }

        // The project-wide loading popup as its installer binds it, over the panel the host gives.
        static (LoadingPopupController, SignalBus) StartLoadingPopup()
        {
            Program.GiveAssets();
            var container = new DiContainer();
            SignalBusInstaller.Install(container);
            container.DeclareSignal<ShowLoadingScreenSignal>();
            CommonGlobalInstaller.InstallFromResource(container);
            ExplorerPlayerLoadingPopupUiInstaller.InstallFromResource(container);
            var popup = container.Resolve<LoadingPopupController>();
            popup.Initialize();
            return (popup, container.Resolve<SignalBus>());
        }

        static T PopupPart<T>(LoadingPopupController popup, string name) where T : Component
        {
            return popup.Root.transform.Find(name).GetComponent<T>();
        }

        [Fact]
        public void TheLoadingPopupShowsWhileAScreenAsksForItWithItsMessageAndProgress()
        {
            var (popup, signals) = StartLoadingPopup();
            Assert.False(popup.Root.activeSelf);

            signals.Fire(ShowLoadingScreenSignal.ShowLoading);
            popup.SetMessage("Joining room");
            popup.SetForceShowLoadingScreenProgress(0.5f);

            Assert.True(popup.Root.activeSelf);
            Assert.StartsWith("Joining room", PopupPart<Text>(popup, "LoadingText").text);
            Assert.Equal(0.5f, PopupPart<Slider>(popup, "LoadingProgressBar").value);

            signals.Fire(ShowLoadingScreenSignal.HideLoading);
            Assert.False(popup.Root.activeSelf);
            UnityEngine.Object.DestroyImmediate(popup.Root);
        }

        [Fact]
        public void ASceneLoadKeepsThePopupUpPastAHideAndShowsItsOwnProgress()
        {
            var (popup, signals) = StartLoadingPopup();
            var bar = PopupPart<Slider>(popup, "LoadingProgressBar");
            signals.Fire(ShowLoadingScreenSignal.ShowLoading);
            popup.SetForceShowLoadingScreenProgress(0.9f);

            // As the loading scene's updater tells of its scene: just begun, then no progress known.
            popup.SetIsLoadingScene(true);
            popup.SetLoadingSceneProgress(0.01f);
            Assert.Equal(0.085f, bar.value);
            signals.Fire(ShowLoadingScreenSignal.HideLoading);
            Assert.True(popup.Root.activeSelf);
            popup.SetLoadingSceneProgress(-1);
            Assert.Equal(1f, bar.value);

            popup.SetIsLoadingScene(false);
            Assert.False(popup.Root.activeSelf);
            UnityEngine.Object.DestroyImmediate(popup.Root);
        }

        class MouseDrag : IMouseDeltaProvider
        {
            public Vector2 Delta;

            public Vector2 GetMouseDelta()
            {
                return Delta;
            }
        }

        // The camera's shared navigation states from their installer, over a camera at the origin
        // looking ahead at a point ten units away.
        static DiContainer StartCamera(MouseDrag drag)
        {
            var container = new DiContainer();
            container.Bind<Camera>().FromInstance(new GameObject("Camera").AddComponent<Camera>()).WhenInjectedInto<MtCamera>();
            container.BindInterfacesAndSelfTo<MtCamera>().AsSingle();
            container.Bind<IMouseDeltaProvider>().FromInstance(drag);
            ScriptableObjectInstaller<MtCameraInstaller>.InstallFromResource(container);
            container.Resolve<IMtCamera>().FocusDistance = 10;
            return container;
        }

        [Fact]
        public void ADragPansTheCameraAcrossItsViewAndAFreeLookSnapsBackWhenItEnds()
        {
            var drag = new MouseDrag { Delta = new Vector2(40, 10) };
            var container = StartCamera(drag);
            var camera = container.Resolve<IMtCamera>();
            var states = container.Resolve<MtCameraStateManager>();

            states.ChangeState(container.Resolve<CameraPanningState>());
            states.Tick();
            // The step grows with the distance to the focus point: 10 x 0.002 a pixel.
            Assert.Equal(0f, Vector3.Distance(new Vector3(-0.8f, -0.2f, 0), camera.Position), 3);
            Assert.Equal(Quaternion.identity, camera.Rotation);

            states.ChangeState(container.Resolve<CameraFreelookSnapBackState>());
            states.Tick();
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(-10, 40, 0), camera.Rotation), 2);
            states.ClearState();
            Assert.Equal(Quaternion.identity, camera.Rotation);
        }

        [Fact]
        public void AFreeLookTurnsNoFurtherThanStraightDown()
        {
            var drag = new MouseDrag { Delta = new Vector2(0, -300) };
            var container = StartCamera(drag);
            var states = container.Resolve<MtCameraStateManager>();

            states.ChangeState(container.Resolve<CameraFreelookSnapBackState>());
            states.Tick();

            Assert.Equal(85f, container.Resolve<IMtCamera>().Rotation.eulerAngles.x, 2);
        }

        [Fact]
        public void AZoomPastTheNearestDistanceStopsThereOrCarriesTheFocusPointOn()
        {
            var container = StartCamera(new MouseDrag());
            var camera = container.Resolve<IMtCamera>();
            var zoom = container.Resolve<CameraZoomUtil>();

            // Ten units out, one wheel step covers a tenth of the way from the least to the largest jump.
            zoom.ApplyDelta(1, camera, true, false);
            Assert.Equal(8.498f, camera.FocusDistance, 3);

            zoom.ApplyDelta(10, camera, true, false);
            Assert.Equal(0.05f, camera.FocusDistance, 3);
            Assert.Equal(9.95f, camera.Position.z, 3);

            // Without the limit the camera goes on by the least jump, its focus point ahead of it.
            zoom.ApplyDelta(1, camera, false, false);
            Assert.Equal(0.05f, camera.FocusDistance, 3);
            Assert.Equal(9.96f, camera.Position.z, 3);
        }

        [Fact]
        public void AFixedCameraZoomsOnlyBetweenItsPlaceAndItsFocusPoint()
        {
            var container = StartCamera(new MouseDrag());
            var camera = container.Resolve<IMtCamera>();
            var zoom = container.Resolve<CameraZoomUtil>();
            var focusPoint = new Vector3(0, 0, 10);

            zoom.ApplyDelta(1000, camera, focusPoint, Vector3.zero, false);
            Assert.Equal(9.95f, camera.Position.z, 3);

            zoom.ApplyDelta(-1000, camera, focusPoint, Vector3.zero, false);
            Assert.Equal(Vector3.zero, camera.Position);
        }

        [Fact]
        public void InTheEditorThePlayersGlobalInstallerLeavesTheLogFilesAlone()
        {
            // The engine's log of the session before, which a build's start files under Logs/Previous.
            var previous = Path.Combine(Application.persistentDataPath, "Player-prev.log");
            var archive = Path.Combine(Application.persistentDataPath, "Logs", "Previous");
            File.WriteAllText(previous, "last session");
            var archived = Directory.Exists(archive) ? Directory.GetFiles(archive).Length : 0;
            try
            {
                var container = new DiContainer();
                SignalBusInstaller.Install(container);
                AsyncProcessorInstaller.Install(container);
                ProductSceneSettingsInstaller.Install(container);
                ExplorerPlayerGlobalInstaller.InstallFromResource(container);

                // This build is the engine editor's play mode: the command line comes from the
                // installer's settings and no log is archived or trimmed.
                Assert.IsType<EditorCommandLineParser>(container.Resolve<ICommandLineParser>());
                Assert.Equal(archived, Directory.Exists(archive) ? Directory.GetFiles(archive).Length : 0);
                Assert.True(File.Exists(previous));
            }
            finally
            {
                File.Delete(previous);
            }
        }
    }
}
