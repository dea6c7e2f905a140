/*
 * Runs multiplayer lessons end to end against a local server started on a free port. Each test
 * builds one or two lesson containers, connects their clients to a test room, and steps frames
 * until the expected change shows on the other side. Frames drives the player loop and each
 * lesson's ticks under a ten-second limit. The start helpers bring services up in the order the
 * program's kernels use. The API URL and token, the product name and the defaults version are
 * global, so every test restores them in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using Servers;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class MultiplayerTests
    {
        // A log callback that records the exceptions logged, but for the canvases' check that the
        // placeholder texts fail (see the README).
        internal static Application.LogCallback RecordExceptions(List<string> exceptions) => (message, stack, type) =>
        {
            if (type == LogType.Exception && !message.Contains("Found UGUI control underneath MGUI canvas"))
            {
                exceptions.Add(message);
            }
        };

        /// <summary>
        /// Runs frames of the player loop (which hands the sockets' messages to the clients) and
        /// each lesson's ticks until the condition holds or ten seconds pass.
        /// </summary>
        internal static bool Frames(Func<bool> until, params Action[] ticks)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each frame, so one that already holds runs no
            // frames. The final call reports whether it held, which yields false after a timeout.
            while (!until() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                PlayerLoop.RunFrame();
                foreach (var tick in ticks)
                {
                    tick();
                }
                // The short sleep between frames lets the sockets deliver messages.
                Thread.Sleep(5);
            }
            return until();
        }

        static Host StartServers()
        {
            // Port 0 lets the system pick a free port, and later code reads the real URL back from
            // the host.
            return Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
        }

        // A client joins a test room on the stand-in and has run through the room's startup commands.
        static ExplorerClient Join(Host servers, DiContainer container, string userId, Action tick)
        {
            // The sockets hand their messages to the player loop's thread.
            PlayerLoop.RunFrame();
            var client = container.Resolve<ExplorerClient>();
            var server = new Uri(servers.Url);
            // The host and port come from the server's URL, and every client joins the first test
            // room.
            client.Connect("ws://" + server.Host, (ushort)server.Port, Protocol.TestRoomIds[0], userId, string.Empty);
            // Joining counts as done only once the client is connected and caught up on the room's
            // commands, so a late joiner has already applied what the room did before it.
            Assert.True(Frames(() => client.IsConnected.Value && client.CommandCatchUpCompleted.Value, tick));
            return client;
        }

        // The lesson's multiplayer client, users and states, started as their kernels start them.
        static DiContainer StartLesson(PublishData publishData)
        {
            var container = PlayerTests.StartLessonServices();
            ExplorerCoreInstaller.Install(container);
            // Kernel order: the client and user manager first, then the states, which are
            // initialised, given the content, and moved to the first state.
            container.Resolve<ExplorerClient>().Initialize();
            container.Resolve<ExplorerUserManager>().Initialize();
            var states = container.Resolve<StateManager>();
            states.Initialize();
            states.Reinitialize(publishData);
            states.FirstState();
            return container;
        }

        static Action Ticks(DiContainer lesson)
        {
            var client = lesson.Resolve<ExplorerClient>();
            var states = lesson.Resolve<StateManager>();
            // The closure resolves both services once and is reused for every frame; the client
            // ticks before the states' tick and late tick.
            return () =>
            {
                client.Tick();
                states.Tick();
                states.LateTick();
            };
        }

        // Two lessons of one content join one test room on the stand-in, alice first (so she is
        // the presenter), then the test acts on them.
        static void InRoom(Func<DiContainer> startLesson, Action<DiContainer, DiContainer> act)
        {
            using var servers = StartServers();
            // The global API URL points at the local host during the test and is put back in
            // finally.
            var apiUrl = ApiHelper.ApiUrl;
            ApiHelper.ApiUrl = servers.ApiUrl;
            DiContainer alice = null, bob = null;
            try
            {
                alice = startLesson();
                bob = startLesson();
                Join(servers, alice, "alice", Ticks(alice));
                Join(servers, bob, "bob", Ticks(bob));
                act(alice, bob);
            }
            finally
            {
                // Null-conditional, because a lesson may fail to start before its variable is set.
                alice?.Resolve<ExplorerClient>().Dispose();
                bob?.Resolve<ExplorerClient>().Dispose();
                ApiHelper.ApiUrl = apiUrl;
            }
        }

        static PublishData Lesson(params string[] states)
        {
            var publishData = new PublishData();
            // Every state gets a fresh id and is listable; the tests switch states by id and
            // compare them by name.
            publishData.States.AddRange(states.Select(name => new StateData { Id = StateId.NewStateId(), Name = name, IsListable = true }));
            return publishData;
        }

        [Fact]
        public void ThePresentersStateChangesReachTheOtherClientInTheRoom()
        {
            var lesson = Lesson("Intro", "Engine");
            // Compared against the other client's expand root to tell when the changes have
            // arrived.
            var gear = new Pid(0, "Gear");
            InRoom(() => StartLesson(lesson), (alice, bob) =>
            {
                Assert.True(alice.Resolve<ExplorerClient>().IsPresenter);
                Assert.Equal("alice", bob.Resolve<ExplorerClient>().Presenter.Value);

                var aliceStates = alice.Resolve<StateManager>();
                var bobStates = bob.Resolve<StateManager>();
                // Switches the presenter to the second state, Engine, by id.
                aliceStates.SetState(lesson.States[1].Id);
                // Changes made in one frame go out as one batch in its late tick.
                aliceStates.ApplyChange(new StateData { ModelState = StateData.ModelStates.Expand });
                aliceStates.ApplyChange(new StateData { ExpandRoot = gear });

                // The expand root was the last change applied, so waiting on it covers the batch;
                // the model state and name are then checked without further frames.
                Assert.True(Frames(() => bobStates.ActiveState.ExpandRoot == gear, Ticks(alice), Ticks(bob)));
                Assert.Equal(StateData.ModelStates.Expand, bobStates.ActiveState.ModelState);
                Assert.Equal("Engine", bobStates.ActiveState.Name);
                Assert.Equal("Engine", aliceStates.ActiveState.Name);
            });
        }

        [Fact]
        public void OnlyThePresenterDrawsAndTheShapeReachesTheOtherClient()
        {
            var lesson = Lesson("Intro");
            InRoom(() => StartDrawing(lesson), (alice, bob) =>
            {
                // Only the presenter gets drawing rights, and the other client cannot even issue a
                // clear.
                Assert.True(alice.Resolve<PermissionsManager>().CurrentPermissions.DrawingEnabled);
                Assert.False(bob.Resolve<PermissionsManager>().CurrentPermissions.DrawingEnabled);
                Assert.False(bob.Resolve<ExplorerClient>().IssueShapesClearCommand());

                var draw = alice.Resolve<DrawManager>();
                // A free shape from the origin, one point added above it, then completed.
                var shape = draw.BeginFreeShape(Vector3.zero);
                shape.AddPoint(Vector3.up);
                draw.CompleteShape(shape);

                DrawShape copy = null;
                // The copy is found among all shapes in the scene: same id as the original but a
                // different object, with both points arrived.
                Assert.True(Frames(() => (copy = UnityEngine.Object.FindObjectsOfType<DrawShape>()
                    .FirstOrDefault(s => s != shape && s.Id == shape.Id && s.Model.Points.Count == 2)) != null, Ticks(alice), Ticks(bob)));
                Assert.Equal(new[] { Vector3.zero, Vector3.up }, copy.Model.Points);
            });
        }

        [Fact]
        public void ALateJoinerCatchesUpWithTheRoomsCommands()
        {
            var lesson = Lesson("Intro", "Engine");
            using var servers = StartServers();
            var apiUrl = ApiHelper.ApiUrl;
            ApiHelper.ApiUrl = servers.ApiUrl;
            var alice = StartLesson(lesson);
            var bob = StartLesson(lesson);
            try
            {
                // The presenter joins alone and switches to the second state before the other
                // client joins.
                Join(servers, alice, "alice", Ticks(alice));
                alice.Resolve<StateManager>().SetState(lesson.States[1].Id);
                Assert.True(Frames(() => alice.Resolve<StateManager>().ActiveState.Name == "Engine", Ticks(alice)));

                Join(servers, bob, "bob", Ticks(bob));
                // Because Join waits for catch-up, the late joiner already shows Engine without
                // more frames.
                Assert.Equal("Engine", bob.Resolve<StateManager>().ActiveState.Name);
                Assert.Equal("alice", bob.Resolve<ExplorerClient>().Presenter.Value);
            }
            finally
            {
                alice.Resolve<ExplorerClient>().Dispose();
                bob.Resolve<ExplorerClient>().Dispose();
                ApiHelper.ApiUrl = apiUrl;
            }
        }

        // A lesson with the drawing tool's parts and the session rights, as ExplorerPlayerBaseInstaller
        // and ExplorerDrawInstaller bind them.
        static DiContainer StartDrawing(PublishData publishData)
        {
            var container = StartLesson(publishData);
            // The signal bus goes in first, then the drawing services are bound as singles and
            // initialised in order: permissions, sync, drawing.
            SignalBusInstaller.Install(container);
            // A bare object with a line and a mesh renderer is the prefab the shape pool
            // instantiates.
            var linePrefab = new GameObject("Line");
            linePrefab.AddComponent<LineRenderer>();
            linePrefab.AddComponent<MeshRenderer>();
            container.BindInterfacesAndSelfTo<PermissionsManager>().AsSingle();
            container.BindInterfacesAndSelfTo<DrawingSyncManager>().AsSingle();
            container.BindInterfacesAndSelfTo<DrawManager>().AsSingle();
            container.BindMemoryPool<DrawShape, DrawShape.Pool>().FromComponentInNewPrefab(linePrefab);
            container.BindInstance(new DrawManager.Settings()).AsSingle();
            // These shape settings are given only to shapes.
            container.BindInstance(new DrawShape.Settings()).WhenInjectedInto<DrawShape>();
            container.Resolve<PermissionsManager>().Initialize();
            container.Resolve<DrawingSyncManager>().Initialize();
            container.Resolve<DrawManager>().Initialize();
            return container;
        }

        [Fact]
        public void AUsersPoseReachesTheOthersInTheRoomAndTheirLeavingIsSeen()
        {
            // Bob watches in a launched lesson, signed in; alice joins his room and moves.
            var lesson = PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"));
            using var servers = StartServers();
            var apiUrl = ApiHelper.ApiUrl;
            ApiHelper.ApiUrl = servers.ApiUrl;
            var exceptions = new List<string>();
            var log = RecordExceptions(exceptions);
            var bob = PlayerLessonTests.BuildPlayer(lesson);
            var alice = StartLesson(lesson);
            try
            {
                // Signing in, run to completion, yields the access token that the API calls then
                // use.
                var login = bob.Resolve<PortalHelper>().Login("bob", "bob-pass");
                bob.Run(login);
                ApiHelper.AccessToken = login.Result.AccessToken;
                // As the main scene's kernel starts them and the player's init handler lets it in a room.
                bob.Resolve<ExplorerClient>().Initialize();
                bob.Resolve<ExplorerUserManager>().Initialize();
                bob.Resolve<ExplorerClient>().CanProcessCommands = true;
                // The launched player is ticked by running one of its own frames per step.
                Join(servers, bob.Container, "bob", () => bob.Frames(1));
                var aliceClient = Join(servers, alice, "alice", Ticks(alice));
                var users = bob.Resolve<ExplorerUserManager>().UserDictionary;

                // As the avatar handler gives the camera's pose each frame.
                aliceClient.SetPlayerState(new Vector3(1, 2, 3), Quaternion.Euler(0, 90, 0), Vector3.one);
                // The avatar is found by its object name, which carries the user id.
                Transform Avatar() => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "Avatar - alice");
                // The body's local position reaching (1, 2, 3) shows that the pose has arrived.
                Assert.True(Frames(() => Avatar()?.Find("Body").localPosition == new Vector3(1, 2, 3), Ticks(alice), () => bob.Frames(1)));
                // The label shows a capitalised name rather than the raw user id.
                Assert.Equal("Alice", Avatar().Find("Username").GetComponentInChildren<ModestTree.Dalrelor.MgText>().text);
                Assert.True(users["alice"].IsConnected.Value);
                Assert.Equal(Vector3.one, users["alice"].Avatar.BaseScale);

                // The callback is attached only now, so exceptions from the disconnect and
                // teardown are recorded but not those from joining.
                Application.logMessageReceived += log;
                aliceClient.Disconnect();
                Assert.True(Frames(() => !users["alice"].IsConnected.Value, Ticks(alice), () => bob.Frames(1)));
            }
            finally
            {
                // Bob leaves the lesson.
                bob.Dispose();
                Application.logMessageReceived -= log;
                bob.Resolve<ExplorerClient>().Dispose();
                alice.Resolve<ExplorerClient>().Dispose();
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.ApiUrl = apiUrl;
            }
            // Checked after teardown, so exceptions raised while leaving also fail the test.
            Assert.Empty(exceptions);
        }

        [Fact]
        public void WithNoArDeviceThePlayerOffersNoArAndStaysInItsNormalMode()
        {
            // The player manager's AR subcontainer finds no AR installer and installs the mock device.
            var container = StartPlayerServices();
            var scene = container.Resolve<ExplorerSceneController>();
            container.Resolve<ArDeviceController>().Initialize();
            scene.Initialize();
            scene.Reinitialize(PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro")));

            // The mock device being bound is why AR reads unsupported, no search runs, and the
            // scene stays in Normal mode.
            Assert.IsType<MockArDevice>(container.Resolve<IArDevice>());
            Assert.False(scene.IsArSupported.Value);
            Assert.False(scene.IsArSearching);
            Assert.Equal(SceneManager.SceneMode.Normal, scene.ActiveSceneMode.Value);
        }

        // The project-wide services, the player manager's (the main scene's runner) and the
        // player's installer in its subcontainer, as the player's factory installs it.
        static DiContainer StartPlayerServices()
        {
            var project = new DiContainer();
            // As the project context binds it.
            project.Bind<ZenjectSceneLoader>().AsSingle();
            // It looks up its global installers by the product name that the build settings give.
            var productName = Application.productName;
            // The product name is global, so it is changed only around the project-wide installer
            // and restored in finally.
            Application.productName = Mellevo.Player.Program.ProductName;
            try
            {
                ExplorerPlayerProjectWideInstaller.InstallFromResource(project);
            }
            finally
            {
                Application.productName = productName;
            }
            // Three container levels: project, player manager, player; the player container
            // resolves through both parents.
            var manager = project.CreateSubContainer();
            ExplorerPlayerManagerInstaller.InstallFromResource(manager);
            var player = manager.CreateSubContainer();
            ExplorerPlayerInstaller.InstallFromResource(player);
            return player;
        }

        // The lesson's model, scene and states set up as the player's init handler sets them up.
        static DiContainer StartModelLesson(PublishData lesson, List<GameObject> models)
        {
            var player = StartPlayerServices();
            // The lesson's defaults version is set globally before anything starts; the model
            // tests clear it in finally.
            DefaultsVersion.SetCurrentValue(lesson.DefaultsVersion);
            player.Resolve<ExplorerClient>().Initialize();
            var states = player.Resolve<StateManager>();
            var scene = player.Resolve<SceneManager>();
            states.Initialize();
            scene.Initialize();
            var model = PlayerLessonTests.MakeModel();
            // Recorded so the caller can destroy the model's root even if the test fails.
            models.Add(model.RootObject);
            // The single model is handed to the model manager with index 0.
            player.Resolve<ModelManager>().Reinitialize(new Dictionary<ModelLoadResult, int> { { model, 0 } });
            scene.Reinitialize();
            states.Reinitialize(lesson);
            states.FirstState();
            // Transform sync starts after the first state is set, so it works on the lesson's
            // active state.
            player.Resolve<SceneObjectTransformSyncManager>().Initialize();
            return player;
        }

        [Fact]
        public void ThePresentersMoveOfAPartReachesTheOtherClient()
        {
            var lesson = PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"));
            var models = new List<GameObject>();
            try
            {
                InRoom(() => StartModelLesson(lesson, models), (alice, bob) =>
                {
                    var door = PlayerLessonTests.Door;
                    var sync = alice.Resolve<SceneObjectTransformSyncManager>();
                    var aliceStates = alice.Resolve<StateManager>();
                    var bobStates = bob.Resolve<StateManager>();
                    // A client's offset for the door in its active state; null until the door has
                    // moved.
                    Vector3? Offset(StateManager states) => states.ActiveState.GetSceneObjectChangeData(door)?.OffsetPosition;

                    // The grab tool updates the move each frame while the part is held.
                    sync.StartSceneObjectMove(door);
                    Action drag = () => sync.UpdateSceneObjectMove(door, new Vector3(0, 1, 0), Quaternion.identity);
                    // Waits until the other client has an offset and it matches the presenter's.
                    Assert.True(Frames(() => Offset(bobStates) != null && Offset(bobStates) == Offset(aliceStates),
                        drag, Ticks(alice), Ticks(bob)));
                    var offset = Offset(aliceStates);

                    // Ending at y = 2 without a return must change the offset from the drag's, and
                    // the other client must follow.
                    sync.EndSceneObjectMove(door, new Vector3(0, 2, 0), Quaternion.identity, tryReturn: false);
                    Assert.True(Frames(() => Offset(aliceStates) != offset && Offset(bobStates) == Offset(aliceStates),
                        Ticks(alice), Ticks(bob)));
                });
            }
            finally
            {
                models.ForEach(UnityEngine.Object.DestroyImmediate);
                DefaultsVersion.SetCurrentValue(null);
            }
        }

        [Fact]
        public void AMoveUpdateAfterTheMoveEndedLeavesThePartWhereItWasReturned()
        {
            var lesson = PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"));
            var models = new List<GameObject>();
            try
            {
                var player = StartModelLesson(lesson, models);
                var door = PlayerLessonTests.Door;
                var sync = player.Resolve<SceneObjectTransformSyncManager>();
                var states = player.Resolve<StateManager>();
                Vector3? Offset() => states.ActiveState.GetSceneObjectChangeData(door)?.OffsetPosition;

                // A move that ends with a return puts the part back where the move started.
                sync.StartSceneObjectMove(door);
                sync.UpdateSceneObjectMove(door, new Vector3(0, 1, 0), Quaternion.identity);
                var moved = Offset();
                // By default the move ends with a return, so the offset must differ from the one
                // during the move.
                sync.EndSceneObjectMove(door, new Vector3(0, 1, 0), Quaternion.identity);
                var returned = Offset();
                Assert.NotEqual(moved, returned);

                // An update after the move has ended must be ignored, leaving the offset where the
                // return put it.
                sync.UpdateSceneObjectMove(door, new Vector3(0, 3, 0), Quaternion.identity);
                Assert.Equal(returned, Offset());
            }
            finally
            {
                models.ForEach(UnityEngine.Object.DestroyImmediate);
                DefaultsVersion.SetCurrentValue(null);
            }
        }
    }
}
