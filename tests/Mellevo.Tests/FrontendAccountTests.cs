/*
 * Drives the frontend's account and server screens end to end against a local test server started
 * for each test from the data folder next to the test binaries. Most tests start the frontend,
 * create a view from its screen layout with the views container's factory, start the matching
 * controller with a cancellation token, then click and type and run player frames until the
 * controller's task ends or the panel's visibility changes. Others go through FrontendRun, which
 * runs the whole frontend and finds controls by name under a screen. ApiHelper's static values,
 * saved settings and saved account details outlive a test, so each finally block clears them,
 * cancels the token, disposes the view and stops the frontend.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.Util;
using ModestTree.Mellevo.Explorer;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    // The account and server screens, each built from its shipped layout (or its prefab's
    // placeholder) in the frontend's own container and driven through its controls.
    public class FrontendAccountTests
    {
        [Fact]
        public void TheChosenServerIsTakenForThePortalAndKeptForTheNextStart()
        {
            // Port 0 lets the operating system pick a free port; servers.ApiUrl and servers.Url
            // carry the port actually bound, which the test reads back below.
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var view = Views(frontend).Resolve<ServerSelectView.Factory>().Create(Screen("ServerSelectScreen"));
            var portal = frontend.Resolve<PortalHelper>();
            // The port is typed into its own field in the advanced mode, so it is taken as text
            // from the server's base address.
            var port = new Uri(servers.Url).Port.ToString();
            using var stop = new CancellationTokenSource();

            try
            {
                // Continue in the basic mode keeps the address the screen opened with, its scheme
                // and port too.
                var kept = frontend.Resolve<ServerSelectController>().StartServerSelect(servers.ApiUrl, null, stop.Token);
                PlayerLoop.RunFrame();
                Press(view.Panel.ContinueButton);
                // RunUntil asserts at its end, so a screen that never finishes fails the test
                // after twenty seconds instead of hanging it.
                RunUntil(() => kept.IsCompleted);
                Assert.Equal(servers.ApiUrl, ApiHelper.ApiUrl);

                // A different address is set first, so the equality checks further down can only
                // pass if the typed advanced fields replaced it.
                ApiHelper.ApiUrl = "https://127.0.0.1:1/api/v1";
                var select = frontend.Resolve<ServerSelectController>().StartServerSelect(ApiHelper.ApiUrl, null, stop.Token);
                PlayerLoop.RunFrame();
                Assert.True(view.Panel.Root.gameObject.activeInHierarchy);
                // The basic mode shows no port field, as it reads none.
                Assert.False(view.Panel.ServerPortField.gameObject.activeInHierarchy);

                // The user opens the advanced fields and types the stand-in's address in parts.
                Press(view.Panel.AdvancedFieldButton);
                // The three fields must recombine into exactly servers.ApiUrl, scheme and host,
                // then API path, then port, because the last assertions compare the whole string.
                Type(view.Panel.ServerUrlField, "http://127.0.0.1");
                Type(view.Panel.ServerApiField, "api/v1");
                Type(view.Panel.ServerPortField, port);
                Press(view.Panel.ContinueButton);
                RunUntil(() => select.IsCompleted);

                Assert.False(view.Panel.Root.gameObject.activeInHierarchy);
                Assert.Equal(servers.ApiUrl, ApiHelper.ApiUrl);
                // Three places must agree: the live ApiHelper value, the address the portal saved
                // for the next start, and the scene settings.
                Assert.Equal(servers.ApiUrl, portal.GetSavedApiUrl());
                Assert.Equal(servers.ApiUrl, frontend.Resolve<ProductSceneSettings>().Server.ApiUrl);
            }
            finally
            {
                // Forgetting the saved address and restoring ApiHelper.ApiUrl keep this test's
                // choice out of the next test's start.
                portal.ForgetSavedApiUrl();
                ApiHelper.ApiUrl = servers.ApiUrl;
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void TheProxyIsSetFromTheServerScreenAndSaved()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var views = Views(frontend);
            var serverView = views.Resolve<ServerSelectView.Factory>().Create(Screen("ServerSelectScreen"));
            var view = views.Resolve<ProxySettingsView.Factory>().Create(Screen("ProxySettingsScreen"));
            var webService = frontend.Resolve<JsonWebServiceProxy>();
            using var stop = new CancellationTokenSource();

            try
            {
                // The proxy screen is reached here only through the server screen, so server
                // select is started but its task is not awaited; the stop token ends it in the
                // finally block.
                frontend.Resolve<ServerSelectController>().StartServerSelect(servers.ApiUrl, null, stop.Token);
                PlayerLoop.RunFrame();
                Press(serverView.Panel.ProxyButton);
                RunUntil(() => view.Panel.Root.gameObject.activeInHierarchy);

                Type(view.Panel.ProxyDomain, "127.0.0.1");
                Type(view.Panel.ProxyPort, "3128");
                Type(view.Panel.ProxyUsername, "carol");
                Type(view.Panel.ProxyPassword, "carol-pass");
                // Pressing the toggle disables certificate pinning, which the last two assertions
                // read from the live settings and from the settings file.
                Press(view.Panel.CertificatePinToggle);
                Press(view.Panel.ContinueButton);
                RunUntil(() => !view.Panel.Root.gameObject.activeInHierarchy);

                // The saved proxy URL is the domain and port joined by a colon, with no scheme.
                Assert.Equal("127.0.0.1:3128", frontend.Resolve<ProductSceneSettings>().Proxy.Url);
                Assert.Equal("127.0.0.1:3128", webService.GetSavedProxyUrl());
                Assert.Equal("carol", webService.GetSavedProxyUsername());
                Assert.Equal("carol-pass", webService.GetSavedProxyPassword());
                Assert.True(frontend.Resolve<ProductSceneSettings>().Proxy.DisableCertPinning);
                // A new SavedSettingsHelper over the same file path reads from disk, showing the
                // flag was written out and not only held in memory.
                Assert.True(new SavedSettingsHelper(frontend.Resolve<SavedSettingsHelper>().FilePath).GetSettings().Proxy.DisableCertPinning);
            }
            finally
            {
                // Saving nulls and false clears the proxy details, so later tests start with no
                // saved proxy.
                webService.SaveProxyDetails(null, null, null, false);
                stop.Cancel();
                view.Dispose();
                serverView.Dispose();
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void ARememberedLogInSignsInAgainWithItsTokenAtTheNextStart()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var view = Views(frontend).Resolve<LoginView.Factory>().Create(Screen("LoginScreen"));
            var portal = frontend.Resolve<PortalHelper>();
            using var stop = new CancellationTokenSource();

            try
            {
                frontend.Resolve<LoginController>().StartLogin(false, stop.Token);
                PlayerLoop.RunFrame();
                Type(view.Panel.UsernameField, "alice");
                Type(view.Panel.PasswordField, "alice-pass");
                // Remember me makes the log-in save a refresh token, which is read back once the
                // panel has closed.
                Press(view.Panel.RememberMeButton);
                Press(view.Panel.LoginButton);
                RunUntil(() => !view.Panel.Root.gameObject.activeInHierarchy);
                var remembered = portal.GetSavedRefeshToken();
                Assert.False(string.IsNullOrEmpty(remembered));
                // The frontend is stopped and the access token cleared, so the next start can only
                // sign in with the saved refresh token.
                FrontendTests.Stop();
                ApiHelper.AccessToken = string.Empty;

                // The next start: the program's own frontend signs in with the saved token.
                FrontendTests.StartFrontend(servers.ApiUrl);
                // No input is given: the wait ends only when the new frontend has signed in by
                // itself.
                RunUntil(() => !string.IsNullOrEmpty(ApiHelper.AccessToken));

                // The server's session for the new access token must carry the remembered refresh
                // token and belong to the user who signed in before.
                Assert.True(servers.Data.SessionsByAccess.TryGetValue(ApiHelper.AccessToken, out var session));
                Assert.Equal(remembered, session.RefreshToken);
                Assert.Equal("alice", servers.Data.FindUser(session.UserId).Username);
            }
            finally
            {
                portal.ForgetSavedAccountDetails();
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.RefreshToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void APasswordResetIsAskedForByEMail()
        {
            using var run = new FrontendRun();
            FrontendRun.Click(run.Find<MgButton>("ForgotPasswordButton", "LoginScreen"));
            // Reset with the field empty: the server's message, the field stays and no mail goes.
            FrontendRun.Click(run.Find<MgButton>("ResetPasswordButton", "PasswordResetScreen"));
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgText>("Status", "PasswordResetScreen").Text == "The Email field is not a valid e-mail address."));
            Assert.NotNull(FrontendRun.Shown<MgInputField>("EmailField", "PasswordResetScreen"));
            Assert.Empty(run.Servers.Data.Mail);
            FrontendRun.Click(run.Find<MgInputField>("EmailField", "PasswordResetScreen"));
            KeyboardInput.Type("alice@example.com");
            FrontendRun.Click(run.Find<MgButton>("ResetPasswordButton", "PasswordResetScreen"));

            Assert.StartsWith("Request sent to alice@example.com.", run.Find<MgText>("EmailSentText", "PasswordResetScreen").Text);
            Assert.Null(FrontendRun.Shown<MgInputField>("EmailField", "PasswordResetScreen"));
            Assert.Contains(run.Servers.MailTo("alice@example.com"), mail => mail.Contains("password reset"));
            FrontendRun.Click(run.Find<MgButton>("ReturnButton", "PasswordResetScreen"));
            // Finding the log-in button confirms that the return button brought the log-in screen
            // back.
            run.Find<MgButton>("LoginButton", "LoginScreen");
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgButton>("ResetPasswordButton", "PasswordResetScreen") == null));

            // The screen opened again and her address typed, the user closes the program (its quit
            // ends the frontend): no reset goes out in the frames after.
            FrontendRun.Click(run.Find<MgButton>("ForgotPasswordButton", "LoginScreen"));
            FrontendRun.Click(run.Find<MgInputField>("EmailField", "PasswordResetScreen"));
            KeyboardInput.Type("alice@example.com");
            Application.Quit();
            Assert.True(FrontendRun.Until(() => PlayerLoop.QuitRequested));
            // The quit flag is cleared through reflection so the frames that follow keep running.
            typeof(PlayerLoop).GetProperty(nameof(PlayerLoop.QuitRequested)).SetValue(null, false);
            var closed = Stopwatch.StartNew();
            // Until serves only as a one-second loop of frames here; its result is ignored.
            FrontendRun.Until(() => closed.Elapsed > TimeSpan.FromSeconds(1));
            // A single mail: the one from the first request, with none from the screen left open
            // at quit.
            Assert.Single(run.Servers.MailTo("alice@example.com"));
        }

        [Fact]
        public void AGuestFromASharedLinkGivesADisplayName()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var view = Views(frontend).Resolve<AnonymousLoginView.Factory>().Create(Screen("AnonymousLoginScreen"));
            var portal = frontend.Resolve<PortalHelper>();
            using var stop = new CancellationTokenSource();

            try
            {
                // As the frontend's deep-link step signs the guest in with the link's code.
                ApiHelper.AccessToken = FrontendTests.Frames(portal.Login(null, null, "SAMPLELINK")).AccessToken;
                ApiHelper.UserId = FrontendTests.Frames(portal.GetCurrentUser(ApiHelper.AccessToken)).Id;
                // With the guest already signed in, the anonymous login only asks for a display
                // name, and its task's result tells whether it succeeded.
                var login = frontend.Resolve<AnonymousLoginController>().StartAnonymousLogin(stop.Token);
                PlayerLoop.RunFrame();
                Assert.True(view.Panel.Root.gameObject.activeInHierarchy);

                Type(view.Panel.UsernameField, "Gina");
                Press(view.Panel.LoginButton);
                RunUntil(() => login.IsCompleted);

                Assert.True(login.Result);
                Assert.Equal("Gina", frontend.Resolve<ProductSceneSettings>().Server.Username);
                // The name must land both in the scene settings and in the profile the server
                // keeps for the guest user.
                var guest = servers.Data.FindUser(ApiHelper.UserId);
                Assert.True(guest.IsGuest);
                Assert.Equal("Gina", guest.Profile["name"].ToString());
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void ARegisteredAccountIsValidatedWithTheCodeSentToItsEMail()
        {
            using var run = new FrontendRun();
            FrontendRun.Click(run.Find<MgButton>("RegisterButton", "LoginScreen"));
            // The privacy policy, opened from the registration screen and closed.
            FrontendRun.Click(run.Find<MgButton>("PrivacyPolicyButton", "AccountRegisterScreen"));
            // The privacy policy is shown in the TextLineList popup, whose close button must
            // disappear before the form is filled.
            FrontendRun.Click(run.Find<MgButton>("CloseButton", "TextLineList"));
            Assert.True(FrontendRun.Until(() => FrontendRun.Shown<MgButton>("CloseButton", "TextLineList") == null));

            // Tab goes from each field to the next.
            FrontendRun.Click(run.Find<MgInputField>("FullName", "AccountRegisterScreen"));
            // Each tab moves the focus on, so one typed string fills full name, e-mail, username
            // and password in that order.
            KeyboardInput.Type("Carol Jones\tcarol@example.com\tcarol\tcarol-pass");
            FrontendRun.Click(run.Find<MgButton>("RegisterButton", "AccountRegisterScreen"));
            // The validation popup is found by its message ending with the address, as Shown does.
            Assert.True(FrontendRun.Until(() => Shown<MgText>("carol@example.com", "Message") != null));

            var carol = run.Servers.Data.FindUser("carol");
            Assert.Equal("carol@example.com", carol.Email);
            Assert.False(carol.EmailConfirmed);
            // The expected code is read from the server's user record and must appear in a mail
            // sent to the new address.
            Assert.Contains(run.Servers.MailTo("carol@example.com"), mail => mail.Contains(carol.ConfirmationCode));
            Assert.Equal("Enter the validation code that was sent to carol@example.com", Shown<MgText>("carol@example.com", "Message").Text);

            // A wrong code is refused; the code from the e-mail validates the account.
            FrontendRun.Click(Shown<MgInputField>("carol@example.com", "ValidationCodeField"));
            KeyboardInput.Type("000000");
            FrontendRun.Click(Shown<MgButton>("carol@example.com", "ConfirmButton"));
            Assert.True(FrontendRun.Until(() => Shown<MgText>("carol@example.com", "Status").Text == "Failed to validate account"));
            // The field is clicked again to give it focus before the code from the e-mail is
            // typed.
            FrontendRun.Click(Shown<MgInputField>("carol@example.com", "ValidationCodeField"));
            KeyboardInput.Type(carol.ConfirmationCode);
            FrontendRun.Click(Shown<MgButton>("carol@example.com", "ConfirmButton"));
            Assert.True(FrontendRun.Until(() => carol.EmailConfirmed));
        }

        // A control of the validation popup shown for the address, found by its layout name.
        static T Shown<T>(string email, string name) where T : Component
        {
            // Finds the one Message text whose parent's name starts with accountvalidationpopup
            // and whose text ends with the address. SingleOrDefault throws if two such popups are
            // up, and null comes back while none is, so callers can poll with Until.
            var popup = UnityEngine.Object.FindObjectsOfType<MgText>().SingleOrDefault(message => message.name == "Message"
                && message.transform.parent.name.StartsWith("accountvalidationpopup") && message.Text.EndsWith(email))?.transform.parent;
            // Single then needs exactly one control of that name inside the popup.
            return popup?.GetComponentsInChildren<T>().Single(control => control.name == name);
        }

        [Fact]
        public void AGuestPicksALessonOfTheLocalProjectAndItsLaunchMeetsTheLicenceCheck()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            // As the player manager's installer binds the file serializers and the toasts for the runner.
            FileSystemSerializersInstaller.Install(frontend.ParentContainer);
            var views = Views(frontend);
            ToastInstaller.InstallFromResource(views);
            var view = views.Resolve<AnonymousLessonView.Factory>().Create(Screen("AnonymousLessonsScreen"));
            var dir = Directory.CreateTempSubdirectory().FullName;
            // A downloaded project's manifest that lists one lesson.
            var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), "Lessons/Engine.xpub");
            var lesson = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, "engine.xpub", "engine.xpub",
                new Guid[0], DateTime.UtcNow, 1, "Engine", "en");
            var listed = FileManifestEntry.CreateReferenceEntry(EntryKey.NewAssetKey(), lesson.Source, lesson.Key, MtFileTypes.Lesson, true);
            // It is written with the frontend's own serializer under the root name FileManifest,
            // in the folder the temporary local project is made from.
            File.WriteAllText(Path.Combine(dir, "filemanifest.xml"), frontend.Resolve<SerializationManager>().SerializeToXml("FileManifest",
                new FileManifest(new List<FileManifestSource> { source }, new List<FileManifestEntry> { lesson, listed }, lesson.Key, false)).ToString());
            // The subscription keeps the last toast raised, read after the launch fails; if none
            // came, toast stays null and reading its Title throws.
            FrontendToastMessageSignal toast = null;
            frontend.Resolve<SignalBus>().Subscribe<FrontendToastMessageSignal>(signal => toast = signal);
            using var stop = new CancellationTokenSource();

            try
            {
                var project = frontend.Resolve<ProjectsHelper>().CreateTempLocalProject(dir);
                var launch = frontend.Resolve<AnonymousLessonController>().StartAnonymousLesson(project, stop.Token);
                // Rows appear only once the controller has read the manifest, so the test waits
                // for a row labelled with the lesson's name.
                RunUntil(() => LessonRow(view, "Engine") != null);

                Press(LessonRow(view, "Engine"));
                RunUntil(() => launch.IsCompleted);

                // The launch ends with false and an Invalid License toast, as the licence check
                // refuses it.
                Assert.False(launch.Result);
                Assert.Equal("Invalid License", toast.Title);
            }
            finally
            {
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
                Directory.Delete(dir, true);
            }
        }

        // The list row that shows the lesson's name.
        static IMgControl LessonRow(AnonymousLessonView view, string name)
        {
            // Finds a txt_label text showing the name and returns the control on its parent, or
            // null while the list holds no such row.
            var label = view.Panel.Root.gameObject.GetComponentsInChildren<MgText>().FirstOrDefault(text => text.name == "txt_label" && text.Text == name);
            return label?.transform.parent.GetComponent<IMgControl>();
        }

        [Fact]
        public void AScannedSignInCodeSignsInTheUserItNames()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var views = Views(frontend);
            StartViews(frontend);
            var view = views.Resolve<LoginView.Factory>().Create(Screen("LoginScreen"));
            // The code that the portal shows for a sign-in alice approved, held up to the camera.
            var code = frontend.Resolve<IQrScanner>().Encode("{\"sessionCode\":\"QR-ALICE-1\",\"apiUrl\":\"" + servers.ApiUrl + "\"}", out var width, out var height);
            // The frame is stored under the name Camera, and each module is drawn as a 4-by-4
            // block of pixels.
            WebCamTexture.Cameras["Camera"] = Frame(code, width, height, 4);
            using var stop = new CancellationTokenSource();

            try
            {
                // As the frontend's kernel initializes them.
                frontend.Resolve<LoginController>().Initialize();
                frontend.Resolve<QrController>().Initialize();
                frontend.Resolve<LoginController>().StartLogin(false, stop.Token);
                PlayerLoop.RunFrame();
                Press(view.Panel.ScanQrButton);
                RunUntil(() => !view.Panel.Root.gameObject.activeInHierarchy);

                // The session the server holds for the new access token must have the revokable
                // session id the client stored, and belong to the user the code names.
                Assert.True(servers.Data.SessionsByAccess.TryGetValue(ApiHelper.AccessToken, out var session));
                Assert.Equal(ApiHelper.RevokableSessionId, session.Id);
                Assert.Equal("alice", servers.Data.FindUser(session.UserId).Username);
                Assert.Equal("alice", frontend.Resolve<ProductSceneSettings>().Server.Username);
            }
            finally
            {
                // The fake camera, tokens and session id are static, so they are cleared for the
                // next test.
                WebCamTexture.Cameras.Clear();
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.RefreshToken = string.Empty;
                ApiHelper.RevokableSessionId = string.Empty;
                ApiHelper.UserId = string.Empty;
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
            }
        }

        // The camera's frame: the code drawn at a scale, as a camera sees more than its few pixels.
        static Texture2D Frame(Color32[] code, int width, int height, int scale)
        {
            // Upscales by repeating pixels: each output pixel takes the code pixel at its row
            // divided by scale and its column divided by scale.
            var frame = new Texture2D(width * scale, height * scale);
            var pixels = new Color32[frame.width * frame.height];
            for (var pixel = 0; pixel < pixels.Length; pixel++)
            {
                // Integer division runs left to right: with width 21 and scale 4 the frame is 84
                // wide, and pixel 340 is row 4, column 4, so it reads code[340 / 84 / 4 * 21 + 340
                // % 84 / 4] = code[1 * 21 + 1] = code[22].
                pixels[pixel] = code[pixel / frame.width / scale * width + pixel % frame.width / scale];
            }
            frame.SetPixels32(pixels);
            return frame;
        }

        /// <summary>
        /// These forward to the FrontendTests helpers, so both test classes build and drive screens
        /// the same way.
        /// </summary>
        static DiContainer Views(DiContainer frontend) => FrontendTests.Views(frontend);

        static RectTransform Screen(string name) => FrontendTests.Screen(name);

        static void Press(object control) => FrontendTests.Press(control);

        // The frontend's views as its controller starts them: a view facade made, initialized and
        // ticked with the frontend (a popup is laid out on the program's popup canvas). The
        // frontend's toasts, as the player manager's installer binds them for the runner.
        internal static void StartViews(DiContainer frontend)
        {
            ToastInstaller.InstallFromResource(frontend.ParentContainer);
            // The facade goes into the TickableManager, which PressOnPopup ticks each frame
            // alongside the player loop.
            var facade = frontend.Resolve<ExplorerPlayerFrontendViewFacade.Factory>().Create();
            facade.Initialize();
            frontend.Resolve<TickableManager>().Add(facade);
        }

        // The user clicks a popup's control with the mouse: the popup canvas's prefab carries the
        // raycaster and the scene lays it over the screen (the art, which is not here).
        internal static void PressOnPopup(DiContainer frontend, Component control)
        {
            // A frame here is one player-loop frame plus a tick of the frontend's tickables, which
            // the popups rely on.
            Action frame = () =>
            {
                PlayerLoop.RunFrame();
                frontend.Resolve<TickableManager>().Update();
            };
            // A frame lays the popup out on its canvas.
            frame();
            var canvas = control.GetComponentsInParent<MgCanvas>().Last();
            // A canvas that already has a raycaster is left as it is; otherwise MouseInput lays it
            // over the screen and one more frame applies that before the click.
            if (!canvas.TryGetComponent<MgCanvasRaycaster>(out _))
            {
                MouseInput.OverScreen(frontend, canvas);
                frame();
            }
            // The click gets the same frame action, so the frontend keeps being ticked while the
            // control is pressed.
            FrontendRun.Click(control, frame);
        }

        static void Type(IMgInputField field, string text) => FrontendTests.Type(field, text);

        /// <summary>
        /// Polls for up to twenty seconds, one player frame and a 1 ms sleep per pass, then asserts
        /// the condition so a timeout fails the test.
        /// </summary>
        static void RunUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            Assert.True(condition());
        }
    }
}
