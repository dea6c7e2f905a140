using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;
using Program = Mellevo.Player.Program;
using static Mellevo.Tests.PlayerLessonTests;

namespace Mellevo.Tests
{
    /// <summary>
    /// A lesson launched in the program started to its main scene, as the launch controller
    /// launches it once the licence check has let it through: the player manager preloads the
    /// downloaded project's lesson, the loading screen shows and the lesson is loaded by signal.
    /// </summary>
    public class PlayerLaunchTests
    {
        static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        static void Frames(Func<bool> done, int seconds = 20)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(1);
            }
        }

        internal class Launched : IDisposable
        {
            public Servers.Host Servers;
            public DiContainer Scene;
            public ExplorerPlayerManager Manager;
            public string ProjectPath;

            // The loaded player's container (its kernel holds it), or null before it is loaded.
            public DiContainer Player
            {
                get
                {
                    var facade = Field(Manager, "_playerFacade");
                    return facade == null ? null : (DiContainer)Field(typeof(Kernel).GetField("_initializableManager",
                        BindingFlags.Instance | BindingFlags.NonPublic).GetValue(facade), "_container");
                }
            }

            public void Dispose()
            {
                // The player unloaded as on the way back to the menu, and the launched project
                // taken from the asset provider (it asserts that none is left when the scene goes).
                if (Player != null)
                {
                    Scene.Resolve<SignalBus>().Fire(new LoadFrontendSignal(false, false));
                    Frames(() => false, 1);
                }
                Scene.Resolve<HttpAssetProvider>().RemoveProject((FileManifest)Field(Manager, "_projectManifest"));
                FrontendTests.Stop();
                Servers.Dispose();
                Directory.Delete(ProjectPath, true);
            }
        }

        // The program started to its main scene, and the lesson (and another, when given) written
        // into a downloaded project's folder (its manifest lists the lessons; the model's file is not
        // there, so the player shows the missing model's placeholder).
        internal static Launched Launch(PublishData lesson, StateId? state, Action<ProductSceneSettings> started = null, PublishData other = null)
        {
            var launched = new Launched { Servers = global::Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data")) };
            Program.Start("--apiUrl", launched.Servers.ApiUrl);
            SceneContext main = null;
            Frames(() => (main = Array.Find(UnityEngine.Object.FindObjectsOfType<SceneContext>(), c => c.gameObject.scene.name == Program.MainScene)) != null);
            launched.Scene = main.Container;
            started?.Invoke(launched.Scene.Resolve<ProductSceneSettings>());
            launched.Manager = launched.Scene.Resolve<ExplorerPlayerManager>();

            var dir = launched.ProjectPath = Directory.CreateTempSubdirectory().FullName;
            var serializers = launched.Scene.Resolve<SerializationManager>();
            var sources = new List<FileManifestSource>();
            var files = new List<FileManifestEntry>();
            // A published lesson's entry as the publishing pipeline lists it (its type is written
            // in the manifest; the lesson file's name gives none), and the project's listed lesson
            // that refers to it.
            FileManifestSource Write(string name, PublishData data)
            {
                var sourceKey = (SourceKey)Guid.NewGuid();
                var file = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), sourceKey, name + ".xpub", name + ".xpub",
                    new Guid[0], DateTime.UtcNow, 1, name, "en");
                File.WriteAllBytes(Path.Combine(dir, name + ".xpub"), serializers.SerializeToBinaryArray(data));
                files.Add(file);
                files.Add(FileManifestEntry.CreateReferenceEntry(EntryKey.NewAssetKey(), sourceKey, file.Key, MtFileTypes.Lesson, true));
                sources.Add(new FileManifestSource(sourceKey, (SourceKey)(Guid)file.Key, "Lessons/" + name + ".xpub"));
                return sources.Last();
            }
            var source = Write("Engine lesson", lesson);
            if (other != null)
            {
                Write("Other lesson", other);
            }
            File.WriteAllText(Path.Combine(dir, "filemanifest.xml"), serializers.SerializeToXml("FileManifest",
                new FileManifest(sources, files, files[0].Key, false)).ToString()
                .Replace(">" + MtFileTypes.Unknown + "<", ">" + MtFileTypes.XlfmPublishData + "<"));

            // As the launch controller loads it once the licence is granted.
            var preload = launched.Manager.PreloadManifestAndLesson(dir, source.AssetKey);
            Frames(() => preload.IsCompleted);
            preload.GetAwaiter().GetResult();
            var signals = launched.Scene.Resolve<SignalBus>();
            signals.Fire(ShowLoadingScreenSignal.ShowLoading);
            signals.Fire(new LoadLessonSignal(source.AssetKey, state, dir));
            // The manager records the lesson once its player is loaded, then ticks it.
            Frames(() => (Guid)Field(launched.Manager, "_lessonAssetKey") != Guid.Empty);
            Frames(() => false, 1);
            return launched;
        }

        [Fact]
        public void ALessonLaunchedAtAStateOpensThereWithTheLoadingScreenDown()
        {
            var engine = State("Engine");
            using var launched = Launch(MakeLesson(State("Intro"), engine), engine.Id);

            Assert.Equal("Engine", launched.Player.Resolve<StateManager>().ActiveState.Name);
            Assert.False(ProjectContext.Instance.Container.Resolve<LoadingPopupController>().Root.activeSelf);
        }

        [Fact]
        public void TheFrontEndHotspotOfALinkedLessonOpensTheMenuWithTheLinkCleared()
        {
            var intro = State("Intro");
            var id = new Pid(0, "Hotspot");
            intro.GetHitPointChangeData(id, true).LayerChanges.Add(new HitPointTextLayerChangeData
            {
                LayerId = HitPointUpgradeDefaults.TextLayer.LayerId, TextInteractable = true,
                TextActionData = new ActionData { ActionType = ActionData.ActionTypes.FrontEnd },
            });
            ProductSceneSettings.DeepLinkSettings deepLink = null;
            // The player was opened from a shared link.
            using var launched = Launch(MakeLesson(intro), null, settings =>
            {
                deepLink = settings.DeepLink;
                deepLink.IsDeepLink = deepLink.Valid = true;
                deepLink.Options = new Dictionary<string, string> { { "sharedlink", "SAMPLELINK" } };
            });
            try
            {
                var text = launched.Player.Resolve<SceneManager>().GetHitPointView(id).GameObject.GetComponentsInChildren<MgButton>()
                    .Single(button => button.name.StartsWith("Text layer"));

                // The hotspot's text stands in the scene at its 3-D place (its text layer has its own
                // box collider): the mouse clicks where the camera shows it, in the view that the
                // player's canvas shows over the screen.
                Frames(() => false, 1);
                var shown = launched.Player.Resolve<PlayerCamera>().UnityCamera.WorldToScreenPoint(text.transform.position);
                MouseInput.Click(new Vector2(shown.x, shown.y), MouseButtons.Left);
                bool LogInShown()
                {
                    var frontend = Field(launched.Manager, "_frontendFacade");
                    return frontend != null && ((List<LoginView>)Field(Field(Field(frontend, "_controller"), "_loginController"), "_activeViews"))
                        .Any(view => view.Panel.Root.gameObject.activeInHierarchy);
                }
                Frames(LogInShown);

                Assert.Null(launched.Player);
                Assert.True(LogInShown());
                Assert.False(deepLink.IsDeepLink);
            }
            finally
            {
                deepLink.IsDeepLink = deepLink.Valid = deepLink.IsReviewLink = false;
                deepLink.Options = null;
                launched.Scene.Resolve<ProductSceneSettings>().Frontend.ClearDeepLink = false;
            }
        }
    }
}
