using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ModestTree.JitsiWebrtcFacade;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using ModestTree.VoipClient;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void JoiningAVoiceRoomAndTheMicrophoneFollowsMuteAndPushToTalk()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = new DiContainer();
            AsyncProcessorInstaller.Install(container);
            VoipInstaller.InstallFromResource(container);
            var voip = container.Resolve<IVoipClient>();
            var room = container.Resolve<JitsiFacade>();
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            string error = null;
            var connected = false;
            voip.Connected += () => connected = true;
            voip.ConnectionError += e => error = e;

            var server = new Uri(servers.Url);
            voip.Connect(server.Host, server.Port, "alice", null, "lesson-room");
            var clock = Stopwatch.StartNew();
            while (!connected && error == null && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                asyncProcessor.Tick();
                Thread.Sleep(10);
            }

            Assert.Null(error);
            Assert.True(connected);
            Assert.Equal("lesson-room", room.RoomName);
            Assert.True(room.AudioMuted);

            voip.PushToTalkPressed = true;
            Assert.False(room.AudioMuted);
            voip.Mute(true);
            Assert.True(voip.IsMuted);
            Assert.True(room.AudioMuted);

            voip.Disconnect();
            Assert.Null(room.XmppClient);
        }
    

        [Fact]
        public void ThePlayersVoiceInstallerAssetGivesTheProgramTheVoiceClientThatJoinsTheRoom()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var productName = Application.productName;
            // As the player's start gives the assets and ships this one.
            Mellevo.Player.Program.GiveAssets();
            Resources.RegisterAsset("Installers/VoipInstaller", ScriptableObject.CreateInstance<VoipInstaller>());
            DiContainer project = null;
            try
            {
                Application.productName = Mellevo.Player.Program.ProductName;
                project = new DiContainer();
                project.Bind<ZenjectSceneLoader>().AsSingle();
                ExplorerPlayerProjectWideInstaller.InstallFromResource(project);
                project.Resolve<InitializableManager>().Initialize();
                var voip = project.Resolve<IVoipClient>();
                var connected = false;
                voip.Connected += () => connected = true;

                var server = new Uri(servers.Url);
                voip.Connect(server.Host, server.Port, "alice", null, "lesson-room");
                var clock = Stopwatch.StartNew();
                while (!connected && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    project.Resolve<AsyncProcessor>().Tick();
                    Thread.Sleep(10);
                }

                Assert.IsType<UnityWebrtcVoipClient>(voip);
                Assert.True(connected);
                voip.Disconnect();
            }
            finally
            {
                // As the project context's kernel does when it is destroyed: its services (the hub
                // client among them) stop following the sign-in of later tests.
                project?.Resolve<DisposableManager>().Dispose();
                Resources.RegisterAsset("Installers/VoipInstaller", null);
                Application.productName = productName;
            }
        }

        [Fact]
        public void TheInLessonVoiceModeDecidesWhenTheMicrophoneGoesOut()
        {
            using var built = PlayerLessonTests.BuildPlayer(PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro")));
            var settings = built.Resolve<PlayerSettingsModel>();
            var voip = built.Resolve<IVoipClient>();

            // Push to talk at first: the microphone goes out while any talk key is held.
            Assert.False(voip.PushToTalkPressed);
            settings.SetPushToTalkPressed(true, "keyboard");
            settings.SetPushToTalkPressed(true, "controller");
            settings.SetPushToTalkPressed(false, "keyboard");
            Assert.True(voip.PushToTalkPressed);

            settings.SetVoipMethod(PlayerSettingsModel.Method.AlwaysOff);
            Assert.False(voip.PushToTalkPressed);
            settings.SetVoipMethod(PlayerSettingsModel.Method.AlwaysOn);
            settings.SetPushToTalkPressed(false, "controller");
            Assert.True(voip.PushToTalkPressed);
        }
    }
}
