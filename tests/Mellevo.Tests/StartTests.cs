/*
 * Starts the player program in-process and drives its frames by hand with PlayerLoop.RunFrame. It
 * checks that start-up goes from the entry scene through the loading scene to the main scene, and
 * that settings, deep links, the frontend's first screen, the projects screen and the critical
 * error scene come out right. Most tests start Servers.Host on a local port and pass its ApiUrl to
 * the program, and every test ends with FrontendTests.Stop in a finally block. StartToTheMainScene
 * is the shared start: it launches the program, then runs frames until the main scene is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using UnityEngine;
using Xunit;
using Zenject;
using Program = Mellevo.Player.Program;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Mellevo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartRunsFromTheEntrySceneThroughTheLoadingSceneToTheMainScene()
        {
            // Port 0 lets the system choose a free port, so the real address is read back from
            // servers.ApiUrl.
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var loaded = new List<string>();
            var popupShown = false;
            void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
            {
                loaded.Add(scene.name);
                // The popup is checked inside the event, at the moment the loading scene loads,
                // rather than after start-up finishes.
                popupShown |= scene.name == "LoadingScene" && ProjectContext.Instance.Container.Resolve<LoadingPopupController>().Root.activeSelf;
            }
            // The handler is attached before the start so the entry scene's own load is recorded
            // too. It is removed in finally so later tests don't record into this list.
            SceneManager.sceneLoaded += Loaded;
            try
            {
                StartToTheMainScene(servers.ApiUrl);

                // The product configuration ran with the program's own API URL option and the licence required.
                Assert.Equal(new[] { Program.EntryScene, "LoadingScene", Program.MainScene }, loaded);
                Assert.True(popupShown);
                var settings = ProjectContext.Instance.Container.Resolve<ProductSceneSettings>();
                Assert.Equal(servers.ApiUrl, settings.Server.ApiUrl);
                Assert.True(settings.Licenses.IsLicenseRequired);
                Assert.False(settings.Licenses.IsLicenseValid);
            }
            finally
            {
                SceneManager.sceneLoaded -= Loaded;
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void ADeepLinkGivenAsTheProgramsArgumentReachesTheSceneSettings()
        {
            // ApiHelper.ApiUrl is static and outlives the test, so it is saved here and put back
            // in finally.
            var apiUrl = ApiHelper.ApiUrl;
            try
            {
                // As the system starts the program for a link, the host's frame count beside it.
                Program.Start("xplorerplayer://127.0.0.1/?sharedlink=SAMPLELINK", "--frames", "600");
                // At most 200 frames are run, and the loop stops early once the main scene is
                // active. A start that never gets there is reported by the assertions.
                for (var frame = 0; frame < 200 && SceneManager.GetActiveScene().name != Program.MainScene; frame++)
                {
                    PlayerLoop.RunFrame();
                }

                // The entry scene read the link: its options, and the portal at the link's host.
                var settings = ProjectContext.Instance.Container.Resolve<ProductSceneSettings>();
                Assert.True(settings.DeepLink.IsDeepLink);
                Assert.Equal("SAMPLELINK", settings.DeepLink.Options["sharedlink"]);
                Assert.Equal("https://127.0.0.1/api/v1", settings.Server.ApiUrl);
            }
            finally
            {
                // The global installer asset's field held the link for the parser.
                ProjectContext.Instance.Container.Resolve<EditorCommandLineParser.Settings>().Arguments = string.Empty;
                ApiHelper.ApiUrl = apiUrl;
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void TheFrontendAsksThePortalGivenAtLaunchForItsFeaturesAndShowsTheLogInScreenFirst()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                StartToTheMainScene(servers.ApiUrl);
                var mainScene = Array.Find(UnityEngine.Object.FindObjectsOfType<SceneContext>(), c => c.gameObject.scene.name == Program.MainScene);
                var manager = mainScene.Container.Resolve<ExplorerPlayerManager>();
                // The controllers are private fields reached through Field, so renaming any of
                // these fields makes the test throw.
                var controller = (ExplorerPlayerFrontendController)Field(Field(manager, "_frontendFacade"), "_controller");
                var logIn = (LoginController)Field(controller, "_loginController");
                // The log-in screen counts as shown when any active view's panel root is active in
                // the hierarchy.
                bool LogInShown() => ((List<LoginView>)Field(logIn, "_activeViews")).Any(v => v.Panel.Root.gameObject.activeInHierarchy);
                var settings = ProjectContext.Instance.Container.Resolve<ProductSceneSettings>();
                var waited = System.Diagnostics.Stopwatch.StartNew();
                // Waits by wall-clock time, sleeping 10 ms after each frame, for up to 60 seconds.
                // On timeout the loop ends and the assertions below fail.
                while (!LogInShown() && waited.Elapsed < TimeSpan.FromSeconds(60))
                {
                    PlayerLoop.RunFrame();
                    System.Threading.Thread.Sleep(10);
                }

                // The multiplayer feature is the stand-in's answer; with no saved log-in the first screen is the log-in screen.
                Assert.True(settings.Features.Multiplayer);
                Assert.True(LogInShown());
            }
            finally
            {
                FrontendTests.Stop();
            }
        }

        /// <summary>
        /// Reads a private instance field by name. GetField returns null for a missing name, so
        /// GetValue is then called on null and throws.
        /// </summary>
        static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void TheFrontendViewBuildsTheProjectsScreenFromItsPrefab()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                StartToTheMainScene(servers.ApiUrl);
                // Twenty further frames give the main scene's views time to be built after the
                // scene becomes active.
                for (var frame = 0; frame < 20; frame++)
                {
                    PlayerLoop.RunFrame();
                }

                // The projects screen is a prefab (art not here): its view builds from the placeholder, which carries
                // the controls the view takes.
                Assert.Contains(Resources.FindObjectsOfTypeAll<ProjectsScreenView>(), v => v.gameObject.scene.IsValid() && v.ProjectList != null && v.FilterDropdown != null);
            }
            finally
            {
                FrontendTests.Stop();
            }
        }

        [Fact]
        public void ACriticalErrorLoadsTheErrorSceneWithItsRunner()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                StartToTheMainScene(servers.ApiUrl);

                // As the player's critical error handler loads it: the scene binder adds the error to the scene's container.
                var project = ProjectContext.Instance.Container;
                SceneContext errorScene = null;
                // Records the context of the first CriticalErrorScene to load. The ??= keeps it
                // once set, and other scenes leave it null.
                SceneManager.sceneLoaded += (scene, mode) => errorScene ??= scene.name == "CriticalErrorScene"
                    ? Array.Find(UnityEngine.Object.FindObjectsOfType<SceneContext>(), c => c.gameObject.scene == scene) : null;
                // The loader gets a callback that binds the error text "Disk full" into the new
                // scene's container through the critical scene binder.
                project.Resolve<LoadingSceneLoader>().LoadScene("CriticalErrorScene",
                    container => project.Resolve<ICriticalSceneBinder>().ApplyBindings(container, "Disk full", true, false, false), false, false, null);
                // A fixed 100 frames are run so the scene load can finish.
                for (var frame = 0; frame < 100; frame++)
                {
                    PlayerLoop.RunFrame();
                }

                // The runner takes the error settings that only the binder gives it, and the scene's kernel runs it.
                Assert.NotNull(errorScene);
                Assert.Contains(errorScene.Container.Resolve<CriticalErrorRunner>(), errorScene.Container.ResolveAll<IInitializable>());
            }
            finally
            {
                FrontendTests.Stop();
            }
        }

        /// <summary>
        /// Launches with --apiUrl and runs at most 200 frames until the main scene is active. It
        /// asserts nothing and leaves that to the caller.
        /// </summary>
        static void StartToTheMainScene(string apiUrl)
        {
            Program.Start("--apiUrl", apiUrl);
            for (var frame = 0; frame < 200 && SceneManager.GetActiveScene().name != Program.MainScene; frame++)
            {
                PlayerLoop.RunFrame();
            }
        }
    }
}
