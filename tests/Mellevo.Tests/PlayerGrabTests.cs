using System;
using System.Linq;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using UniRx;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;
using static Mellevo.Tests.PlayerLessonTests;

namespace Mellevo.Tests
{
    public class PlayerGrabTests
    {
        [Fact]
        public void InALessonOfFreeFlightTheWKeyFliesTheCameraForward()
        {
            var lesson = MakeLesson(State("Intro"));
            lesson.CameraData.DefaultCameraMode = CameraSettingsData.CameraType.FreeFlight;
            using var built = BuildPlayer(lesson);
            var camera = built.Resolve<PlayerCamera>();
            built.Frames(60);
            var before = camera.Position;

            try
            {
                Input.SetKey(KeyCode.W, true);
                built.Frames(10);
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
            }

            Assert.True(camera.Position.z > before.z + 0.01f, before + " -> " + camera.Position);
        }

        [Fact]
        public void TheBenchmarkStepsThroughEachStateOnceAndGivesBackTheInput()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro"), State("Engine"), State("Outro")));
            var settings = built.Resolve<ProductSceneSettings>();
            var states = built.Resolve<StateManager>();
            var visited = new System.Collections.Generic.List<string>();
            states.ActiveStateChangedStream.Subscribe(e => visited.Add(e.StateData.Name));
            try
            {
                settings.Benchmark.StateDelaySeconds = 0.01f;
                // The benchmark waits on the clock and its steps come back to the frame thread, as
                // in the host's player loop: a frame makes the loop's context current.
                built.Frames(1);
                built.Run(built.Player.RunBenchmark(), 3000);
            }
            finally
            {
                settings.Benchmark.StateDelaySeconds = 0;
            }

            Assert.Equal(new[] { "Engine", "Outro" }, visited);
            Assert.False(built.Resolve<ModestTree.Dalrelor.MgInputManager>().IsPaused);
        }

        [Fact]
        public void ADeepLinkInALessonEnteredWithoutOneIsReparsedAndReloadsTheEntryScene()
        {
            var engine = State("Engine");
            using var built = BuildPlayer(MakeLesson(State("Intro"), engine));
            var settings = built.Resolve<ProductSceneSettings>();
            var apiUrl = ApiHelper.ApiUrl;
            // Entered without a link (no link's options to compare the new one's with), the lesson
            // leaves the link to the entry scene, reloaded through the loading scene (blank here).
            UnityEngine.SceneManagement.SceneManager.RegisterScene("LoadingScene", null);
            try
            {
                // The link's scene load goes on in the player loop's frames (a frame makes the
                // loop's context current).
                built.Frames(1);
                var link = settings.GetDeepLinkProtocol() + "://portal.example/?sharedlink=ABC&lesson=" + built.LessonSourceKey + "&state=" + engine.Id;
                built.Resolve<DeepLinkHandler>().ActivateManually(link);

                // The link's options reach the scene settings and the parser, whose reload follows.
                Assert.Equal("ABC", settings.DeepLink.Options["sharedlink"]);
                Assert.True(((CommandLineOptions)built.Resolve<ICommandLineParser>().Options).IsDeepLink);
                Assert.Equal("Intro", built.Resolve<StateManager>().ActiveState.Name);
                // The reload runs in this test's frames, not in a later test's (whose objects it
                // would destroy).
                for (var frame = 0; frame < 100 && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "LoadingScene"; frame++)
                {
                    built.Frames(1);
                }
                Assert.Equal("LoadingScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
            finally
            {
                // The link set the portal's address from its host.
                ApiHelper.ApiUrl = apiUrl;
            }
        }

        [Fact]
        public void TheGrabToolMovesADraggedPartWithThePointer()
        {
            var lesson = MakeLesson(State("Intro"));
            lesson.CameraData.DefaultCameraMode = CameraSettingsData.CameraType.FreeFlight;
            using var built = BuildPlayer(lesson);
            built.Frames(120);
            var body = built.Resolve<SceneManager>().SceneObjectViews.Single(view => view.Id == Body);
            var before = body.Position;
            var viewport = PlayerToolsTests.Aim(built, body);
            var grab = built.Resolve<FreeGrabToolHandler>();
            grab.OnSelected();
            built.Resolve<CurrentToolSignal>().Fire(grab.Type);
            // The mouse pressed over the middle of the view (the menu's viewport, which shows the
            // main camera), where the part stands, dragged to the right and let go.
            var center = MouseInput.ScreenPoint(viewport);
            MouseInput.Drag((Component)body.Control, center, center + new Vector2(Screen.width / 4f, 0), () => built.Frames(2));
            built.Frames(120);

            Assert.True(body.Position.x > before.x + 0.1f, before + " -> " + body.Position);
        }

        [Fact]
        public void ThePresentersBeaconComesBackFromTheRoomAndStandsWhereItWasPlaced()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", System.IO.Path.Combine(AppContext.BaseDirectory, "data"));
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            var client = built.Resolve<ExplorerClient>();
            // As the main scene's kernel starts them.
            client.Initialize();
            built.Resolve<ExplorerUserManager>().Initialize();
            var apiUrl = ApiHelper.ApiUrl;
            ApiHelper.ApiUrl = servers.ApiUrl;
            try
            {
                // The player joins a room (alone, so it presents) and takes its commands, as its
                // init handler lets it in a room.
                // The sockets hand their messages to the player loop's thread.
                built.Frames(1);
                var server = new Uri(servers.Url);
                client.Connect("ws://" + server.Host, (ushort)server.Port, Protocol.TestRoomIds[0], "alice", string.Empty);
                client.CanProcessCommands = true;
                Assert.True(MultiplayerTests.Frames(() => client.IsConnected.Value && client.CommandCatchUpCompleted.Value && client.IsPresenter, () => built.Frames(1)));

                var place = new Vector3(1, 0, 2);
                built.Resolve<BeaconClientHandler>().PlaceBeacon(new BeaconViewData { LocalPosition = place, LocalRotation = Quaternion.identity, ShowLights = true, AreaRadius = 2 });

                Assert.True(MultiplayerTests.Frames(() => UnityEngine.Object.FindObjectsOfType<BeaconView>()
                    .Any(beacon => beacon.gameObject.activeInHierarchy && beacon.transform.localPosition == place && beacon.ShowLights), () => built.Frames(1)));
            }
            finally
            {
                client.Dispose();
                ApiHelper.ApiUrl = apiUrl;
            }
        }
    }
}
