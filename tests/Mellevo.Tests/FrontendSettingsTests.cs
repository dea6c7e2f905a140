/*
 * UI tests of the frontend screens around settings: the avatar choice, the VR, language and server
 * settings, proxy verification, the update popup with its installer download, and the Ctrl+L
 * hotkey. Most tests start a host on a free port and a frontend against it, build a screen's view
 * from FrontendTests' view container, then press or type into controls. Until pumps engine frames
 * until a condition holds or the controller's task faults. Tests that touch the saved settings
 * file record its text first, and in the finally they cancel the controller, dispose the view,
 * stop the frontend and Restore the file, so later tests find it as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using UserProfile = ModestTree.Common.PortalHelper.UserProfile;

namespace Mellevo.Tests
{
    public class FrontendSettingsTests
    {
        [Fact]
        public void TheAvatarScreenSavesThePickedAvatarToTheUsersProfile()
        {
            // Disposed by using when the test ends.
            using var run = new FrontendRun();
            // The user record on the server: its Profile dictionary is what the portal stored, so
            // the assertions read it directly.
            var alice = run.Servers.Data.Users.Single(user => user.Username == "alice");
            run.SignIn("alice", "alice-pass");
            FrontendRun.Click(run.Find<MgButton>("AvatarSettingsButton", "EntryPointOverlay"));

            // The user picks the human and leaves for the projects screen; the choice goes to the portal.
            FrontendRun.Click(run.Find<MgButton>("SelectHumanButton", "AvatarSettingsScreen"));
            // Finding the colour panel confirms the human's options are shown before the screen is
            // left.
            run.Find<RectTransform>("Color5Panel", "AvatarSettingsScreen");
            FrontendRun.Click(run.Find<MgButton>("ProjectsButton", "EntryPointOverlay"));

            // The profile on the server changes some frames after the screen is left, so the check
            // is polled rather than made once.
            Assert.True(FrontendRun.Until(() => (string)alice.Profile["avatarName"] == UserProfile.AvatarNames.HumanMale.ToString()));
            // The avatar screen must be gone after moving to the projects screen.
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgButton>("SelectHumanButton", "AvatarSettingsScreen") == null));

            // Back on the avatar screen, its preview shown, the droid picked and at once the profile menu's Sign out:
            // the log-in screen again, and the pick on the portal.
            FrontendRun.Click(run.Find<MgButton>("AvatarSettingsButton", "EntryPointOverlay"));
            run.Find<RectTransform>("Color5Panel", "AvatarSettingsScreen");
            FrontendRun.Click(run.Find<MgButton>("SelectDroidButton", "AvatarSettingsScreen"));
            // Signing out right after the pick, without leaving by another button, must still get
            // the pick to the portal.
            FrontendRun.Click(run.Find<MgButton>("ProfileOptionsButton", "EntryPointOverlay"));
            FrontendRun.Click(run.Find<MgButton>("SignOutButton", "EntryPointOverlay"));
            run.Find<MgButton>("LoginButton", "LoginScreen");
            // Polled because the save may land after the log-in screen appears.
            Assert.True(FrontendRun.Until(() => (string)alice.Profile["avatarName"] == UserProfile.AvatarNames.DefaultDroid.ToString()));
        }

        [Fact]
        public void TheSettingsScreenSavesVrAndLanguageAndConnectsToTheTypedServer()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            // The view is built on the RectTransform named SettingsScreen, using the factory from
            // the views container.
            var views = Views(frontend);
            var view = views.Resolve<SettingsView.Factory>().Create(Screen("SettingsScreen"));
            var savedSettings = frontend.Resolve<SavedSettingsHelper>();
            // Read before anything is saved. A null value means no file existed, and Restore then
            // deletes the one the test writes.
            var savedBefore = File.Exists(savedSettings.FilePath) ? File.ReadAllText(savedSettings.FilePath) : null;
            FrontendToastMessageSignal toast = null;
            // Each toast overwrites the previous one, so only the last toast is checked.
            frontend.Resolve<SignalBus>().Subscribe<FrontendToastMessageSignal>(signal => toast = signal);
            using var stop = new CancellationTokenSource();

            try
            {
                var settings = frontend.Resolve<SettingsController>().StartSettings(stop.Token);
                // Until also fails the test at once if the settings task faults while the panel
                // opens.
                Until(() => view.Panel.Root.gameObject.activeInHierarchy, settings);
                // The VR check starts hidden, so its being shown later proves the press took
                // effect.
                Assert.False(view.Panel.VrToggleCheck.gameObject.activeSelf);

                // VR on, a language picked from the opened list, then a server typed and connected to.
                FrontendTests.Press(view.Panel.VrToggleButton);
                // Certificate pinning ticked, then unticked again.
                FrontendTests.Press(view.Panel.CertificatePinToggle);
                // Pinning is toggled on and back off, so it ends as it began before the save.
                Assert.True(view.Panel.CertificatePinToggle.IsOn);
                FrontendTests.Press(view.Panel.CertificatePinToggle);
                Assert.False(view.Panel.CertificatePinToggle.IsOn);
                // The list and its parent are captured before opening, so the assertion after
                // picking can show the list was put back.
                var list = ((Component)view.Panel.LanguageDropdown.ListControl).transform;
                var listParent = list.parent;
                FrontendTests.Press(view.Panel.LanguageDropdown);
                var rows = view.Panel.LanguageDropdown.ListControl.Rows;
                // Rows get views only after some frames, so the test waits for the first one.
                Assert.True(FrontendRun.Until(() => rows.Any(r => r.View != null)));
                var row = (Component)rows.First(r => r.View != null).View.Root;
                var picked = row.GetComponentInChildren<MgText>().Text;
                FrontendTests.Press(row);
                Assert.Equal(picked, view.Panel.LanguageDropdown.SelectedOption.Text);
                // The closed list is back under its own parent, not left on the canvas.
                Assert.Same(listParent, list.parent);
                // The option's Tag is a CultureInfo, and its Name (for example "en-US") is the
                // form the saved preference is compared in.
                var language = ((System.Globalization.CultureInfo)view.Panel.LanguageDropdown.SelectedOption.Tag).Name;
                // Typed with a trailing slash; the saved URL compared below has none.
                FrontendTests.Type(view.Panel.ServerUrlField, servers.ApiUrl + "/");
                FrontendTests.Press(view.Panel.ConnectToServerButton);
                // Connecting ends the settings task, and Frames returns its result.
                Assert.True(FrontendTests.Frames(settings));

                Assert.True(view.Panel.VrToggleCheck.gameObject.activeSelf);
                // A new helper reads the file again, so these checks are on what reached the disk.
                var saved = new SavedSettingsHelper(savedSettings.FilePath).GetSettings();
                Assert.True(saved.Vr.VrPreference);
                Assert.Equal(language, saved.LanguageInfo.UserPreferredLanguage);
                // The language is also applied to the running ProductSceneSettings, not only
                // saved.
                Assert.Equal(language, frontend.Resolve<ProductSceneSettings>().LanguageInfo.UserPreferredLanguage);
                Assert.Equal(servers.ApiUrl, saved.Login.ApiUrl);
                // The last toast raised is the connect one.
                Assert.Equal("Connect to Server", toast.Title);
            }
            finally
            {
                // Cancelling first stops the settings task before its view is disposed.
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
                Restore(savedSettings.FilePath, savedBefore);
            }
        }

        [Fact]
        public void AProxyThatFailsItsCheckIsNotLeftSaved()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var view = Views(frontend).Resolve<SettingsView.Factory>().Create(Screen("SettingsScreen"));
            var savedSettings = frontend.Resolve<SavedSettingsHelper>();
            var savedBefore = File.Exists(savedSettings.FilePath) ? File.ReadAllText(savedSettings.FilePath) : null;
            // The in-memory proxy URL before the check; the saved one must still equal it
            // afterwards.
            var proxyBefore = frontend.Resolve<ProductSceneSettings>().Proxy.Url;
            FrontendToastMessageSignal toast = null;
            frontend.Resolve<SignalBus>().Subscribe<FrontendToastMessageSignal>(signal => toast = signal);
            using var stop = new CancellationTokenSource();
            // The portal is reached through a proxy, typed with a port that nothing listens on.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            try
            {
                var settings = frontend.Resolve<SettingsController>().StartSettings(stop.Token);
                Until(() => view.Panel.Root.gameObject.activeInHierarchy, settings);
                // The server is reached only through the proxy at the closed port, so the check
                // cannot succeed.
                FrontendTests.Type(view.Panel.ServerUrlField, "http://portal.invalid/api/v1");
                FrontendTests.Type(view.Panel.ProxyDomainField, "127.0.0.1");
                FrontendTests.Type(view.Panel.ProxyPortField, port.ToString());
                FrontendTests.Press(view.Panel.VerifyProxyButton);
                // Until does not fail on a timeout, so the title is asserted again below.
                Until(() => toast?.Title == "Failed to Update Proxy Settings", settings);

                Assert.Equal("Failed to Update Proxy Settings", toast.Title);
                // The failed proxy must not have replaced the saved proxy URL.
                Assert.Equal(proxyBefore, new SavedSettingsHelper(savedSettings.FilePath).GetSettings().Proxy.Url);
            }
            finally
            {
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
                Restore(savedSettings.FilePath, savedBefore);
            }
        }

        [Fact]
        public void TheUpdatePopupTakenDownloadsTheInstallerOfTheRelease()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            FrontendAccountTests.StartViews(frontend);
            // Includes inactive buttons (true), so Except below leaves only the buttons the popup
            // creates.
            var before = UnityEngine.Object.FindObjectsOfType<MgButton>(true);
            string installer = null;

            try
            {
                // As ProductVersionController asks when the server's release is newer than the app.
                var update = frontend.Resolve<PopupController>().ShowUpdatePopup(false, "Would you like to update?", "1.0.0", "1.1.0");
                // Single fails if the popup made no UpdateButton, or more than one.
                var updateButton = UnityEngine.Object.FindObjectsOfType<MgButton>().Except(before).Single(button => button.name == "UpdateButton");
                // The popup shows the newer version that was passed in.
                Assert.Contains(updateButton.transform.parent.GetComponentsInChildren<MgText>(), text => text.Text == "1.1.0");
                FrontendAccountTests.PressOnPopup(frontend, updateButton);
                // The popup's task completes once Update is pressed.
                Assert.True(FrontendTests.Frames(update));

                // The host serves the installer, and the call returns the path of the saved file.
                installer = FrontendTests.Frames(frontend.Resolve<InstallerDownloadController>().StartDownload(
                    servers.ApiUrl + "/release/xplorerplayerpc/installer", CancellationToken.None));

                // The saved file keeps an .exe extension and the host's text.
                Assert.Equal(".exe", Path.GetExtension(installer));
                Assert.Equal("installer of xplorerplayerpc", File.ReadAllText(installer));
            }
            finally
            {
                FrontendTests.Stop();
                // Null when the download threw before returning a path.
                if (installer != null)
                {
                    File.Delete(installer);
                }
            }
        }

        [Fact]
        public void CtrlLInTheFrontendRaisesTheCriticalErrorTestUnlessAPopupHoldsTheKeys()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            // Resolved but not run by the container's managers here; the test calls Initialize and
            // Tick itself.
            var input = frontend.Resolve<MgInputManager>();
            var hotkeys = frontend.Resolve<ExplorerPlayerFrontendHotkeyHandler>();
            var events = frontend.Resolve<UnityEventManager>();
            var errors = 0;
            // Counts each critical-error signal raised.
            frontend.Resolve<SignalBus>().Subscribe<LoadCriticalErrorSignal>(_ => errors++);

            try
            {
                // As the frontend container's initializable and tickable managers run them.
                input.Initialize();
                hotkeys.Initialize();
                // While a lock is held, Ctrl+L must raise nothing.
                hotkeys.AddLock();
                PressCtrlL(input, events);
                Assert.Equal(0, errors);

                // With the lock released, the same keys raise exactly one signal.
                hotkeys.RemoveLock();
                PressCtrlL(input, events);
                Assert.Equal(1, errors);
            }
            finally
            {
                // Disposed in the finally so the handler's subscriptions do not outlive the test.
                hotkeys.Dispose();
                FrontendTests.Stop();
            }
        }

        // As the engine reports Ctrl held (its GUI event, given here between the input manager's ticks) and L pressed.
        static void PressCtrlL(MgInputManager input, UnityEventManager events)
        {
            // Each change of key state is followed by a tick. The manager therefore sees L go down
            // while Ctrl is held, then both released, and no key is left held for the next call.
            input.Tick();
            // Event.current is set before OnGUI is sent so the handler reads control as held.
            Event.current = new Event { control = true };
            events.SendMessage("OnGUI");
            UnityEngine.Input.SetKey(KeyCode.L, true);
            input.Tick();
            UnityEngine.Input.SetKey(KeyCode.L, false);
            // A blank event reports Ctrl released.
            Event.current = new Event();
            events.SendMessage("OnGUI");
            input.Tick();
        }

        // Puts back the saved settings file as the test found it.
        static void Restore(string path, string before)
        {
            // A null before means the file did not exist before the test.
            if (before == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, before);
            }
        }

        /// <summary>
        /// Passes through to FrontendTests.Views; Screen below does the same for
        /// FrontendTests.Screen.
        /// </summary>
        static DiContainer Views(DiContainer frontend) => FrontendTests.Views(frontend);

        static RectTransform Screen(string name) => FrontendTests.Screen(name);

        // Runs frames until the condition holds or the task fails.
        internal static void Until(Func<bool> condition, Task task)
        {
            // Stops on the condition, a faulted task, or 20 seconds. A timeout alone returns
            // without failing, so callers assert the condition afterwards.
            var clock = Stopwatch.StartNew();
            while (!condition() && !task.IsFaulted && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoop.RunFrame();
                // Sleeps briefly between frames so the loop does not spin the CPU.
                Thread.Sleep(1);
            }
            // A faulted task fails the test with its exception text as the message.
            Assert.False(task.IsFaulted, task.Exception?.ToString());
        }
    }
}
