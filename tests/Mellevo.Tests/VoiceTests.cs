/*
 * Exercises the voice client end to end against a local server. Two containers connect to the same
 * room, and the first test checks that each client hears the other, then how muting, push to talk
 * and deafening set the audio sources' mute flags. The second test resolves the client from the
 * player's project-wide installer and waits for it to connect. The third test checks how the
 * player's settings drive push to talk. Each connection test steps frames and tickers by hand in a
 * polling loop, bounded at ten seconds, until the awaited event arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        public void TwoUsersInARoomGetEachOthersAudioWhichMutingAUserAndDeafeningSilence()
        {
            // Port 0 lets the system pick a free port, and servers.Url reports the one actually
            // bound.
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var server = new Uri(servers.Url);
            var alice = new DiContainer();
            var bob = new DiContainer();
            // Each client's list records the remote audio sources its handler reports, so each
            // list shows what that user hears.
            var voices = new Dictionary<DiContainer, List<AudioSource>>();
            foreach (var container in new[] { alice, bob })
            {
                AsyncProcessorInstaller.Install(container);
                VoipInstaller.InstallFromResource(container);
                var heard = voices[container] = new List<AudioSource>();
                container.Resolve<WebrtcHandlerBase>().DoEndpointAudioSourceAdded += (endpoint, source) => heard.Add(source);
            }
            // The two clients share the process's one FMOD system, which the first one's kernel runs.
            alice.Bind<Kernel>().AsSingle();
            // Only Alice's kernel is initialized and ticked; Bob's client is driven through its
            // AsyncProcessor alone.
            var aliceKernel = alice.Resolve<Kernel>();
            aliceKernel.Initialize();
            var aliceVoip = alice.Resolve<IVoipClient>();
            var bobVoip = bob.Resolve<IVoipClient>();
            var aliceRoom = alice.Resolve<JitsiFacade>();
            // Either client's failure is stored here and ends the wait loop early.
            string error = null;
            aliceVoip.ConnectionError += e => error = e;
            bobVoip.ConnectionError += e => error = e;
            try
            {
                // As the player's loop runs them: the voice traffic is handled in its frames.
                PlayerLoop.RunFrame();
                aliceVoip.Connect(server.Host, server.Port, "alice", null, "lesson-room");
                bobVoip.Connect(server.Host, server.Port, "bob", null, "lesson-room");
                var clock = Stopwatch.StartNew();
                // The loop stops when both users hear someone, when an error arrives, or after ten
                // seconds, whichever comes first.
                while ((voices[alice].Count == 0 || voices[bob].Count == 0) && error == null && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    PlayerLoop.RunFrame();
                    aliceKernel.Tick();
                    bob.Resolve<AsyncProcessor>().Tick();
                    Thread.Sleep(10);
                }

                Assert.Null(error);
                // Each side must hear exactly one source, and Alice's list holds Bob's voice.
                var bobsVoice = Assert.Single(voices[alice]);
                var alicesVoice = Assert.Single(voices[bob]);
                Assert.True(alice.Resolve<WebrtcHandlerBase>().HasAudioStream);

                // The microphone goes out while talking and not muted.
                Assert.True(aliceRoom.AudioMuted);
                // Holding push to talk unmutes the outgoing audio, but an explicit Mute overrides
                // it.
                aliceVoip.PushToTalkPressed = true;
                Assert.False(aliceRoom.AudioMuted);
                aliceVoip.Mute(true);
                Assert.True(aliceVoip.IsMuted);
                Assert.True(aliceRoom.AudioMuted);

                // Muting one's own name leaves Bob's source alone; only muting "bob" silences his
                // voice on Alice's side and leaves Alice's voice to Bob untouched.
                aliceVoip.MuteUser("alice", true);
                Assert.False(bobsVoice.mute);
                aliceVoip.MuteUser("bob", true);
                Assert.True(bobsVoice.mute);
                Assert.False(alicesVoice.mute);
                aliceVoip.MuteUser("bob", false);
                Assert.False(bobsVoice.mute);
                // Deafening mutes every source Bob hears, and undeafening restores it.
                bobVoip.Deafen();
                Assert.True(alicesVoice.mute);
                bobVoip.Undeafen();
                Assert.False(alicesVoice.mute);
            }
            finally
            {
                // Both clients disconnect and a frame runs so their teardown is processed before
                // Alice's kernel is disposed.
                aliceVoip.Disconnect();
                bobVoip.Disconnect();
                PlayerLoop.RunFrame();
                aliceKernel.Dispose();
                // Clears whatever synchronization context the run left on this thread, so later
                // tests on it do not post there.
                SynchronizationContext.SetSynchronizationContext(null);
            }
            Assert.Null(aliceRoom.XmppClient);
            // Disconnecting tears the sessions down: the users' audio sources are gone.
            Assert.All(voices.Values.SelectMany(heard => heard), source => Assert.True(source == null));
        }

        [Fact]
        public void ThePlayersVoiceInstallerAssetGivesTheProgramTheVoiceClientThatJoinsTheRoom()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            // Kept so the finally block can put the process-wide product name back.
            var productName = Application.productName;
            // As the player's start gives the assets and ships this one.
            Mellevo.Player.Program.GiveAssets();
            // Registering the asset under this path is what lets the project installer's resource
            // lookup find a voice installer.
            Resources.RegisterAsset("Installers/VoipInstaller", ScriptableObject.CreateInstance<VoipInstaller>());
            DiContainer project = null;
            try
            {
                // The player's product name is set before the project installer runs.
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
                // Only the project's AsyncProcessor is ticked; connection is signalled by the
                // Connected event.
                while (!connected && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    project.Resolve<AsyncProcessor>().Tick();
                    Thread.Sleep(10);
                }

                // The player's installers must bind the WebRTC client as the voice client.
                Assert.IsType<UnityWebrtcVoipClient>(voip);
                Assert.True(connected);
                voip.Disconnect();
            }
            finally
            {
                // As the project context's kernel does when it is destroyed: its services (the hub
                // client among them) stop following the sign-in of later tests.
                project?.Resolve<DisposableManager>().Dispose();
                // Registering null under the path removes the asset so later tests do not pick it
                // up.
                Resources.RegisterAsset("Installers/VoipInstaller", null);
                Application.productName = productName;
            }
        }

        [Fact]
        public void TheInLessonVoiceModeDecidesWhenTheMicrophoneGoesOut()
        {
            // The built player is disposed at the end of the test by the using declaration.
            using var built = PlayerLessonTests.BuildPlayer(PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro")));
            var settings = built.Resolve<PlayerSettingsModel>();
            var voip = built.Resolve<IVoipClient>();

            // Push to talk at first: the microphone goes out while any talk key is held.
            Assert.False(voip.PushToTalkPressed);
            // Each talk key is tracked on its own: releasing the keyboard leaves the controller
            // held, so push to talk stays pressed.
            settings.SetPushToTalkPressed(true, "keyboard");
            settings.SetPushToTalkPressed(true, "controller");
            settings.SetPushToTalkPressed(false, "keyboard");
            Assert.True(voip.PushToTalkPressed);

            // AlwaysOff forces the microphone off even while the controller key is held.
            settings.SetVoipMethod(PlayerSettingsModel.Method.AlwaysOff);
            Assert.False(voip.PushToTalkPressed);
            // AlwaysOn keeps it on even with every talk key released.
            settings.SetVoipMethod(PlayerSettingsModel.Method.AlwaysOn);
            settings.SetPushToTalkPressed(false, "controller");
            Assert.True(voip.PushToTalkPressed);
        }
    }
}
