using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ModestTree.JitsiWebrtcFacade;
using ModestTree.Mellevo;
using ModestTree.Util;
using ModestTree.VoipClient;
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
    }
}
