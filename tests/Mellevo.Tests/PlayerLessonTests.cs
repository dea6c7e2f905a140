using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Dalrelor;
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
            public DiContainer Project;
            public DiContainer Scene;
            public ExplorerPlayerFacade Player;
            public DiContainer Container;
            public PublishData Lesson;
            public GameObject Model;
            public GameObject Events;
            public string ProductName;
            public Guid LessonKey;
            public Guid LessonSourceKey;
            public string ProjectPath;
            public System.Threading.SynchronizationContext Context;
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
                // A frame makes the player loop's context current (a test may have run none), so
                // the cleanup's awaits come back in the frames, not on another thread beside them.
                Frames(1);
                Run(Player.CleanupPlayer());
                var ticks = Scene.Resolve<TickableManager>();
                ticks.Remove(Player);
                ticks.RemoveLate(Player);
                Player.Dispose();
                Player.LateDispose();
                // As the project context's kernel does when it is destroyed (its hub client stops
                // following the access token).
                Project.Resolve<DisposableManager>().Dispose();
                UnityEngine.Object.DestroyImmediate(Model);
                UnityEngine.Object.DestroyImmediate(Events);
                if (System.IO.Directory.Exists(ProjectPath))
                {
                    System.IO.Directory.Delete(ProjectPath, true);
                }
                Application.productName = ProductName;
                // The player loop took this thread's synchronization context for its frames.
                System.Threading.SynchronizationContext.SetSynchronizationContext(Context);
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
            // The body's animation slides its door a metre out in a second.
            var open = new AnimationClip();
            open.SetCurve("Door", typeof(Transform), "localPosition.x", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
            body.AddComponent<Animation>().AddClip(open, "Open");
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

        internal static BuiltPlayer BuildPlayer(PublishData lesson, TeakRuntime runtime = null, params (Guid Key, string Path, byte[] Content)[] files)
        {
            // The art of the player's assets, as the program gives it.
            Mellevo.Player.Program.GiveAssets();
            // The engine's build settings name the product; the project-wide installer looks up its
            // global installers by it.
            var productName = Application.productName;
            Application.productName = Mellevo.Player.Program.ProductName;
            var project = new DiContainer();
            // As the project context binds it.
            project.Bind<ZenjectSceneLoader>().AsSingle();
            ExplorerPlayerProjectWideInstaller.InstallFromResource(project);
            // The project context's kernel starts its services.
            project.Resolve<InitializableManager>().Initialize();

            var scene = project.CreateSubContainer();
            var runner = new GameObject("SceneContext").AddComponent<ExplorerPlayerRunnerInstaller>();
            // The scene's event system, as the program gives each scene.
            var events = Mellevo.Player.Program.GiveEventSystem();
            scene.Inject(runner);
            runner.InstallBindings();

            var built = new BuiltPlayer { Scene = scene, Lesson = lesson, ProductName = productName, Context = System.Threading.SynchronizationContext.Current, Events = events };
            built.Project = project;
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
            // Each file is a source (the project's file) and the entry built from it, under keys of
            // their own.
            built.LessonSourceKey = Guid.NewGuid();
            var sources = new List<FileManifestSource> { new FileManifestSource((SourceKey)built.LessonSourceKey, (SourceKey)built.LessonSourceKey, "Lessons/Engine lesson.xpub") };
            var entries = new List<FileManifestEntry> { FileManifestEntry.CreateAssetEntry((EntryKey)lessonKey, (SourceKey)built.LessonSourceKey,
                "Engine lesson.xpub", "Engine lesson.xpub", new Guid[0], DateTime.UtcNow, 1, "Engine lesson", "en") };
            // The lesson's files in its downloaded project folder, added to the asset provider as
            // the player manager adds a launched project.
            var projectPath = built.ProjectPath = System.IO.Path.Combine(Application.persistentDataPath, "PlayerLessonTests", lessonKey.ToString());
            foreach (var file in files)
            {
                var path = System.IO.Path.Combine(projectPath, file.Path);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, file.Content);
                var source = Guid.NewGuid();
                sources.Add(new FileManifestSource((SourceKey)source, (SourceKey)source, file.Path));
                entries.Add(FileManifestEntry.CreateAssetEntry((EntryKey)file.Key, (SourceKey)source,
                    file.Path, file.Path, new Guid[0], DateTime.UtcNow, file.Content.Length, System.IO.Path.GetFileName(file.Path), "en"));
            }
            var manifest = new FileManifest(sources, entries, EntryKey.Empty, false);
            scene.Resolve<HttpAssetProvider>().AddProject(null, "file://" + projectPath, null, manifest);
            built.Run(scene.Resolve<IAssetManager>().RefreshFileSystem());
            built.LessonKey = lessonKey;
            var init = built.Player.InitPlayer(lessonKey, null, new Dictionary<ModelLoadResult, int> { { model, 0 } },
                runtime ?? new TeakRuntime(), lesson, manifest, default);
            built.Run(init);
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

        [Fact]
        public void SiblingPartsNamedAlikeBesideOneWithTheSuffixTheyWouldGetEachGetAViewOfTheirOwn()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            // A model with two parts named "Arm" beside one named "Arm1", loaded as the player's
            // init handler loads a lesson's model.
            var model = MakeModel();
            var arms = new[] { "Arm", "Arm", "Arm1" }.Select(name => new GameObject(name).transform).ToArray();
            foreach (var arm in arms)
            {
                arm.gameObject.AddComponent<MeshRenderer>();
                arm.SetParent(model.RootObject.transform);
            }
            model.InteractiveTransforms = model.InteractiveTransforms.Concat(arms).ToArray();
            built.Resolve<ModelManager>().Reinitialize(new Dictionary<ModelLoadResult, int> { { model, 0 } });
            var scene = built.Resolve<SceneManager>();
            scene.Reinitialize();

            var views = new[] { "Arm", "Arm1", "Arm2" }.Select(name => scene.GetSceneObjectView(new Pid(0, name)));
            Assert.Equal(3, views.Where(view => view != null).Distinct().Count());
        }

        [Fact]
        public void AStateHidesAndOverlaysItsSceneObjects()
        {
            var engine = State("Engine");
            engine.GetSceneObjectChangeData(Door, true).IsVisible = false;
            engine.GetSceneObjectChangeData(Body, true).OverlayType = SceneObjectChangeData.OverlayTypes.Xray;
            using var built = BuildPlayer(MakeLesson(State("Intro"), engine));
            var scene = built.Resolve<SceneManager>();
            var door = scene.GetSceneObjectView(Door);
            Assert.True(door.IsVisible);

            built.Resolve<StateManager>().NextState();
            built.Frames(2);

            Assert.False(door.IsVisible);
            Assert.False(built.Model.transform.Find("Body/Door").GetComponent<MeshRenderer>().enabled);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Xray, scene.GetSceneObjectView(Body).OverlayType);
        }

        [Fact]
        public void AutoplayGoesThroughTheStatesAndStopsAtTheLastWhereExpandModeExpandsFromTheTypedPoint()
        {
            var outro = State("Outro");
            outro.ExpandRoot = Body;
            outro.GetSceneObjectChangeData(Body, true).ExpandData = new ExpandData { ExpandEnabled = true, ExpandPercent = 1 };
            using var built = BuildPlayer(MakeLesson(State("Intro"), State("Engine"), outro));
            var autoplay = built.Resolve<AutoplayStateController>();
            var states = built.Resolve<StateManager>();
            var view = built.Resolve<PlayerUiFacade>().PlayerUi.View;
            built.Frames(1);

            // Modes pressed twice opens its expanded list; Autoplay's row shows its panel, whose
            // play button starts it at its first delay, a second.
            var modes = view.MenuBar.View.List.Rows
                .Single(row => ((MenuBar.MenuOptionModel)row.Tags.MainTag).Option == MenuBar.MenuOption.Modes).View.Root;
            PlayerToolsTests.Press(built, modes);
            PlayerToolsTests.Press(built, modes);
            PlayerToolsTests.Press(built, view.LeftContentList.Rows.Single(row => row.Tags.MainTag == view.FreePlayModeAutoPlayOption).View.Root);
            PlayerToolsTests.Press(built, view.AutoplayStateToggle);
            // The delay is counted on the clock; each state waits it out before the next.
            for (var frame = 0; frame < 2000 && autoplay.IsAutoplayActive.Value; frame++)
            {
                built.Frames(1);
                System.Threading.Thread.Sleep(5);
            }

            Assert.Equal("Outro", states.ActiveState?.Name);
            Assert.False(autoplay.IsAutoplayActive.Value);

            // Expand Mode's row, its method "Pivot to World Point", then a point typed field by field.
            PlayerToolsTests.Press(built, view.LeftContentList.Rows.Single(row => row.Tags.MainTag == view.FreePlayModeExpandOption).View.Root);
            PlayerToolsTests.Press(built, view.ExpansionMethodDropdown);
            MouseInput.Scroll((Component)view.ExpansionMethodDropdown.ListControl, -6, () => built.Frames(2));
            PlayerToolsTests.Press(built, view.ExpansionMethodDropdown.ListControl.Rows.Select(row => (Component)row.View?.Root)
                .Single(root => root != null && root.GetComponentsInChildren<MgText>().Any(text => text.Text == "Pivot to World Point")));
            var door = built.Model.transform.Find("Body/Door");
            built.Frames(60);
            var first = door.position;
            foreach (var (field, value) in new[] { (view.ExpandPointX, "1"), (view.ExpandPointY, "2"), (view.ExpandPointZ, "3") })
            {
                PlayerToolsTests.Press(built, field);
                KeyboardInput.Type(value + "\n", () => built.Frames(1));
            }
            built.Frames(60);

            var scene = built.Resolve<SceneManager>();
            Assert.Equal(StateData.ModelStates.Expand, scene.ModelState.Value);
            Assert.Equal(new Vector3(1, 2, 3), scene.ExpandRootView.Value.ExpandPoint.Value);
            Assert.NotEqual(first, door.position);
        }

        [Fact]
        public void AHighlightedSceneObjectIsDrawnInTheHighlightLayer()
        {
            var engine = State("Engine");
            engine.GetSceneObjectChangeData(Door, true).IsHighlighted = true;
            using var built = BuildPlayer(MakeLesson(State("Intro"), engine));
            var highlighted = (System.Collections.IDictionary)typeof(HighlightManager)
                .GetField("_highlightedSceneObjects", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(built.Resolve<HighlightManager>());

            built.Resolve<StateManager>().NextState();
            built.Frames(2);

            Assert.True(highlighted.Contains(Door));
        }

        [Fact]
        public void AnExpandedStateMovesThePartsApart()
        {
            var engine = State("Engine");
            engine.ModelState = StateData.ModelStates.Expand;
            engine.ExpandRoot = Body;
            engine.GetSceneObjectChangeData(Body, true).ExpandData = new ExpandData { ExpandEnabled = true, ExpandPercent = 1 };
            using var built = BuildPlayer(MakeLesson(State("Intro"), engine));
            var door = built.Model.transform.Find("Body/Door");
            door.localPosition = new Vector3(1, 0, 0);
            var before = door.position;

            built.Resolve<StateManager>().NextState();
            built.Frames(120);

            Assert.Equal(StateData.ModelStates.Expand, built.Resolve<SceneManager>().ModelState.Value);
            Assert.NotEqual(before, door.position);
        }

        [Fact]
        public void TheCameraMovesToEachStatesView()
        {
            var engine = State("Engine");
            engine.CameraChange.Position = new Vector3(3, 2, -4);
            using var built = BuildPlayer(MakeLesson(State("Intro"), engine));
            var camera = built.Resolve<PlayerCamera>();

            built.Resolve<StateManager>().NextState();
            built.Frames(180);

            Assert.Equal(new Vector3(3, 2, -4), camera.Position);
            Assert.True(Vector3.Distance(new Vector3(3, 2, -4), camera.UnityCamera.transform.position) < 0.01f);
        }
    }
}
