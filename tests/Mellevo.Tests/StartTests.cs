using System;
using System.Collections.Generic;
using System.IO;
using ModestTree.Common;
using ModestTree.Mellevo;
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
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var loaded = new List<string>();
            var popupShown = false;
            void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
            {
                loaded.Add(scene.name);
                popupShown |= scene.name == "LoadingScene" && ProjectContext.Instance.Container.Resolve<LoadingPopupController>().Root.activeSelf;
            }
            SceneManager.sceneLoaded += Loaded;
            try
            {
                Program.Start("--apiUrl", servers.ApiUrl);
                for (var frame = 0; frame < 200 && SceneManager.GetActiveScene().name != Program.MainScene; frame++)
                {
                    PlayerLoop.RunFrame();
                }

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
                SceneManager.RegisterScene("Empty", null);
                SceneManager.LoadScene("Empty");
                UnityEngine.Object.DestroyImmediate(ProjectContext.Instance.gameObject);
                ProjectContext.DefaultScriptableObjectInstallers.Clear();
            }
        }
    }
}
