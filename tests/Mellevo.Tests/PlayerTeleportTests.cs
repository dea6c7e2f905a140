using System;
using System.Linq;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Zenject;
using static Mellevo.Tests.PlayerLessonTests;

namespace Mellevo.Tests
{
    public class PlayerTeleportTests
    {
        // A client joins a room on the stand-in, as the player's init handler lets it in (the
        // client and users started as the main scene's kernel starts them).
        static ExplorerClient Join(DiContainer container, Servers.Host servers, string userId, Action ticks)
        {
            var client = container.Resolve<ExplorerClient>();
            client.Initialize();
            container.Resolve<ExplorerUserManager>().Initialize();
            // The sockets hand their messages to the player loop's thread.
            ticks();
            var server = new Uri(servers.Url);
            client.Connect("ws://" + server.Host, (ushort)server.Port, Protocol.TestRoomIds[0], userId, string.Empty);
            client.CanProcessCommands = true;
            Assert.True(MultiplayerTests.Frames(() => client.IsConnected.Value && client.CommandCatchUpCompleted.Value, ticks));
            return client;
        }

        [Fact]
        public void ThePresenterTeleportsTheGroupAndTheOtherUsersCameraArrivesAtItsSpot()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", System.IO.Path.Combine(AppContext.BaseDirectory, "data"));
            var apiUrl = ApiHelper.ApiUrl;
            ApiHelper.ApiUrl = servers.ApiUrl;
            // Bob's player is built; only one player stands in a process (its script helper is one
            // static instance), so alice presents from the lesson's multiplayer services and the
            // beacon installer, as the player's base installer installs them.
            using var bob = BuildPlayer(MakeLesson(State("Intro")));
            var alice = PlayerTests.StartLessonServices();
            ExplorerCoreInstaller.Install(alice);
            ScriptableObjectInstaller<BeaconInstaller>.InstallFromResource(alice);
            ExplorerClient aliceClient = null, bobClient = null;
            try
            {
                Action ticks = () => { alice.Resolve<ExplorerClient>().Tick(); bob.Frames(1); };
                // Alice comes first, so she presents.
                aliceClient = Join(alice, servers, "alice", ticks);
                bobClient = Join(bob.Container, servers, "bob", ticks);
                var users = alice.Resolve<ExplorerUserManager>().UserDictionary;
                Assert.True(MultiplayerTests.Frames(() => users.TryGetValue("bob", out var user) && user.IsConnected.Value, ticks));

                // The group teleport tool's drop: a beacon stands where the presenter dragged it.
                var beacon = alice.Resolve<BeaconView.Pool>().Spawn();
                beacon.transform.position = new Vector3(2, 0, 3);
                beacon.transform.rotation = Quaternion.identity;
                alice.Resolve<GroupTeleportClientHandler>().TeleportUsers(GroupTeleportClientHandler.TeleportPatterns.Line, beacon, 1);

                // One participant on the line stands at its left end, one unit ahead of the beacon,
                // facing it.
                var camera = bob.Resolve<PlayerCamera>();
                Assert.True(MultiplayerTests.Frames(() => camera.Position.x == 1 && camera.Position.z == 4, ticks), "bob's camera at " + camera.Position);
                Assert.True(Quaternion.Angle(Quaternion.LookRotation(new Vector3(1, 0, -1), Vector3.up), camera.Rotation) < 0.1f, "bob's camera turned " + camera.Rotation.eulerAngles);
            }
            finally
            {
                aliceClient?.Dispose();
                bobClient?.Dispose();
                ApiHelper.ApiUrl = apiUrl;
            }
        }

        [Fact]
        public void ThePresenterPlacesABeaconOnAPartWithTheMouseAndItComesBackFromTheRoom()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            // The scene's event system takes the presses that no control used (the root's).
            var eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            EventSystem.current = eventSystem;
            using var servers = Servers.Host.Start("http://127.0.0.1:0", System.IO.Path.Combine(AppContext.BaseDirectory, "data"));
            var apiUrl = ApiHelper.ApiUrl;
            ApiHelper.ApiUrl = servers.ApiUrl;
            ExplorerClient client = null;
            try
            {
                client = Join(built.Container, servers, "alice", () => built.Frames(1));
                Assert.True(client.IsPresenter);
                // The part's model carries its collider, on ground a beacon may stand on (the art is
                // not here).
                var body = built.Resolve<SceneManager>().SceneObjectViews.Single(view => view.Id == Body);
                var part = ((Component)body.Control).gameObject;
                PlayerToolsTests.Aim(built, body);
                part.tag = "VrTeleport";
                // The beacon tool (scrolled down to in the tool list) is chosen, then its option that
                // turns its lights on.
                var tool = built.Resolve<BeaconToolHandler>();
                PlayerToolsTests.Press(built, PlayerToolsTests.Option(PlayerToolsTests.Choose(built, tool.Type, -6), tool, 1));

                // Pressed on the part below the middle of the screen, dragged to the right and let go.
                MouseInput.Drag(part.transform, new Vector2(Screen.width * 0.5f, Screen.height * 0.4f),
                    new Vector2(Screen.width * 0.7f, Screen.height * 0.4f), () => built.Frames(2));

                // The room's beacon (lit; the tool's preview is not) stands where the pointer
                // pressed on the part's face, below the camera, facing the drag.
                Assert.True(MultiplayerTests.Frames(() => UnityEngine.Object.FindObjectsOfType<BeaconView>().Any(beacon =>
                    beacon.gameObject.activeInHierarchy && beacon.ShowLights && Math.Abs(beacon.transform.position.z + 0.5f) < 0.01f
                    && beacon.transform.position.y < 1 && Vector3.Angle(beacon.transform.forward, Vector3.right) < 1), () => built.Frames(1)));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(eventSystem.gameObject);
                EventSystem.current = null;
                client?.Dispose();
                ApiHelper.ApiUrl = apiUrl;
            }
        }
    }
}
