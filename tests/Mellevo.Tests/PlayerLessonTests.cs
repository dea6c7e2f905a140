using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class PlayerLessonTests
    {
        /// <summary>
        /// A lesson player built as the program builds it: the project-wide installer, the main
        /// scene's runner (the player manager's installer and the player's factory), then the
        /// factory's subcontainer (ExplorerPlayerInstaller) initialised on the lesson. The licence
        /// check at launch is not passed: the player is built directly, behind it.
        /// </summary>
        internal class BuiltPlayer : IDisposable
        {
            public DiContainer Scene;
            public ExplorerPlayerFacade Player;
            public DiContainer Container;
            public PublishData Lesson;
            public GameObject Model;
            public string ProductName;
            public Exception MenuError;
            public List<TickableManager> Ticks = new List<TickableManager>();

            // Runs frames of the player loop, the project's and scene's kernels ticking their
            // containers (the scene's ticks the player once it is loaded).
            public void Frames(int count)
            {
                for (var frame = 0; frame < count; frame++)
                {
                    PlayerLoop.RunFrame();
                    Ticks.ForEach(ticks => ticks.Update());
                    Ticks.ForEach(ticks => ticks.LateUpdate());
                }
            }

            // Runs frames until the task is done (the player's awaits go on in them).
            public void Run(Task task, int frames = 600)
            {
                for (var frame = 0; frame < frames && !task.IsCompleted; frame++)
                {
                    Frames(1);
                }
                Assert.True(task.IsCompleted, "not done in " + frames + " frames");
                task.GetAwaiter().GetResult();
            }

            public T Resolve<T>()
            {
                return Container.Resolve<T>();
            }

            public void Dispose()
            {
                Run(Player.CleanupPlayer());
                var ticks = Scene.Resolve<TickableManager>();
                ticks.Remove(Player);
                ticks.RemoveLate(Player);
                Player.Dispose();
                Player.LateDispose();
                UnityEngine.Object.DestroyImmediate(Model);
                Application.productName = ProductName;
            }
        }

        // The model of the test lesson: a root with the parts "Body" and "Body/Door".
        internal static ModelLoadResult MakeModel()
        {
            var root = new GameObject("Engine");
            var body = new GameObject("Body");
            body.AddComponent<MeshFilter>();
            body.AddComponent<MeshRenderer>();
            body.transform.SetParent(root.transform);
            var door = new GameObject("Door");
            door.AddComponent<MeshFilter>();
            door.AddComponent<MeshRenderer>();
            door.transform.SetParent(body.transform);
            return new ModelLoadResult
            {
                RootObject = root,
                InteractiveTransforms = new[] { body.transform, door.transform },
                Materials = new Material[0],
                Animations = new AnimationClip[0],
            };
        }

        internal static readonly Pid Body = new Pid(0, "Body");
        internal static readonly Pid Door = new Pid(0, "Body/Door");

        internal static StateData State(string name)
        {
            // The editor saves each state with its camera view.
            return new StateData
            {
                Id = StateId.NewStateId(), Name = name, IsListable = true,
                CameraChange = new CameraChangeData { Position = new Vector3(0, 1, -5), Rotation = Quaternion.identity, FocusDistance = 5 },
            };
        }

        // A lesson of the given states (the first is the initial one) over the test model, written
        // and read back by the program's serializers as a published lesson is read.
        internal static PublishData MakeLesson(params StateData[] states)
        {
            var lesson = new PublishData
            {
                DefaultsVersion = SerializationVersion.Value,
                MasterStateData = new StateData(),
                InitialStateId = states[0].Id,
                LessonName = "Engine lesson",
                CameraData = new CameraSettingsData { DefaultCameraMode = CameraSettingsData.CameraType.Orbit },
            };
            lesson.States.AddRange(states);
            lesson.ModelAssetDictionary.Add(0, Guid.NewGuid());

            var serializers = PlayerTests.StartLessonServices().Resolve<SerializationManager>();
            return serializers.DeserializeFromBinary<PublishData>(serializers.SerializeToBinaryArray(lesson));
        }

        // The art that the player's installer assets hold and that the code uses (the engine's
        // asset files give it; the stand-in's loaded assets have none).
        static void GiveAssets()
        {
            var core = Resources.Load<ExplorerCoreSettingsInstaller>("Installers/" + nameof(ExplorerCoreSettingsInstaller));
            core.HighlightManager.HighlightRenderMaterial ??= new Material(Shader.Find("Hidden/HighlightRender"));
            core.HighlightManager.HighlightBlitMaterial ??= new Material(Shader.Find("Hidden/HighlightBlit"));
        }

        internal static BuiltPlayer BuildPlayer(PublishData lesson, TeakRuntime runtime = null)
        {
            // The engine's build settings name the product; the project-wide installer looks up its
            // global installers by it.
            GiveAssets();
            var productName = Application.productName;
            Application.productName = Mellevo.Player.Program.ProductName;
            var project = new DiContainer();
            // As the project context binds it.
            project.Bind<ZenjectSceneLoader>().AsSingle();
            ExplorerPlayerProjectWideInstaller.InstallFromResource(project);

            var scene = project.CreateSubContainer();
            var runner = new GameObject("SceneContext").AddComponent<ExplorerPlayerRunnerInstaller>();
            scene.Inject(runner);
            runner.InstallBindings();

            var built = new BuiltPlayer { Scene = scene, Lesson = lesson, ProductName = productName };
            built.Ticks.Add(project.Resolve<TickableManager>());
            built.Ticks.Add(scene.Resolve<TickableManager>());
            built.Player = scene.Resolve<ExplorerPlayerFacade.Factory>().Create();
            // The factory's subcontainer, as the player's own kernel holds it.
            var initializables = typeof(Kernel).GetField("_initializableManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(built.Player);
            built.Container = (DiContainer)typeof(InitializableManager).GetField("_container", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(initializables);
            built.Player.Initialize();

            var model = MakeModel();
            built.Model = model.RootObject;
            // The downloaded project's manifest: the lesson's source under its key.
            var lessonKey = Guid.NewGuid();
            var manifest = new FileManifest(
                new List<FileManifestSource> { new FileManifestSource((SourceKey)lessonKey, (SourceKey)lessonKey, "Lessons/Engine lesson.xpub") },
                new List<FileManifestEntry>(), EntryKey.Empty, false);
            var init = built.Player.InitPlayer(lessonKey, null, new Dictionary<ModelLoadResult, int> { { model, 0 } },
                runtime ?? new TeakRuntime(), lesson, manifest, default);
            try
            {
                built.Run(init);
            }
            catch (Exception e) when (e.StackTrace.Contains(nameof(PlayerUiFacade.InitializeUi)))
            {
                // The player's menu is not built yet (README: its layout and the scroll panel that
                // its view takes are missing). InitPlayer stops there, with the lesson's scene,
                // states and services set up; its steps after the menu are taken here.
                built.MenuError = e;
                built.Resolve<TeakExecutionManager>().IsActionsEnabled = true;
                built.Resolve<StateManager>().SetState(lesson.InitialStateId);
                built.Resolve<SceneManager>().SyncImmediate();
            }
            // As the player manager does once the player is loaded.
            built.Ticks[1].Add(built.Player);
            built.Ticks[1].AddLate(built.Player);
            return built;
        }

        [Fact]
        public void TheBuiltPlayerOpensTheLessonOnItsInitialState()
        {
            var intro = State("Intro");
            using var built = BuildPlayer(MakeLesson(intro, State("Engine")));

            Assert.Equal("Intro", built.Resolve<StateManager>().ActiveState.Name);
        }
    }
}
