using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using UniRx;
using UnityEngine.EventSystems;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class GuiTests
    {
        static IMgInputManager InstallInputManager(out DiContainer container)
        {
            container = new DiContainer();
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            return container.Resolve<IMgInputManager>();
        }

        sealed class FixedPointer : IMgPointerStateProvider
        {
            public MgPointerState State;
            public MgPointerState GetPointerState() => State;
        }

        [Fact]
        public void TheDebuggerDrawsFromTheBoundInputManagerWithTheSelectedFieldInFocus()
        {
            var inputManager = InstallInputManager(out var container);
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            var debugger = new GameObject("Debugger").AddComponent<MguiDebugger>();
            try
            {
                var field = container.InstantiateComponentOnNewGameObject<MgInputField>("NameField");
                inputManager.SetFocus(field);

                debugger.SendMessage("OnGUI");

                Assert.Same(inputManager, MgInputManager.Instance);
                Assert.Same(field, inputManager.FocusedControl);
                Assert.Equal("Drag Status: NotDragging", ((MgInputManager)inputManager).GenerateDragStatusText());

                inputManager.ClearFocus(field);
                Assert.Null(inputManager.FocusedControl);
            }
            finally
            {
                EventSystem.current = null;
                // The overlay draws in every later frame otherwise.
                UnityEngine.Object.DestroyImmediate(debugger.gameObject);
            }
        }

        [Fact]
        public void AnOverridingPointerIsReadAsThePointerUntilTheOriginalIsGivenBack()
        {
            var inputManager = InstallInputManager(out _);
            var mouse = ((MgInputManager)inputManager).GetMouseStateProvider();
            var original = inputManager.GetPointerProvider();
            var viewport = new FixedPointer
            {
                State = new MgPointerState(new Vector2(5, 6), Vector2.zero,
                    MgPointerButtonStates.Left | MgPointerButtonStates.Down, true)
            };

            inputManager.OverridePointerStateProvider(viewport);
            var state = ((MgInputManager)inputManager).GetMouseStateProvider().GetMouseState();

            Assert.Same(viewport, inputManager.GetPointerProvider());
            Assert.Equal(new Vector2(5, 6), state.ScreenPosition);
            Assert.Equal(MgMouseButtonState.Left, state.ButtonState);

            inputManager.OverridePointerStateProvider(original);

            Assert.Same(mouse, ((MgInputManager)inputManager).GetMouseStateProvider());
        }

        [Fact]
        public void TheDockingCursorWaitsWhileInputIsBlockedAndPointsOtherwise()
        {
            InstallInputManager(out var container);
            // As the program's common installer binds the cursor manager (its settings asset).
            container.Bind<CursorManager>().AsSingle();
            container.BindInstance(new CursorManager.Settings());
            var cursors = container.Resolve<CursorManager>();
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            container.Instantiate<DragCursorHandler>().Initialize();

            asyncProcessor.StartBlockMode(AsyncBlockModes.BlockInput);
            Assert.Equal(CursorManager.CursorTypes.Wait, cursors.ActiveCursor);

            asyncProcessor.EndBlockMode(AsyncBlockModes.BlockInput);
            Assert.Equal(CursorManager.CursorTypes.Pointer, cursors.ActiveCursor);
        }

        [Fact]
        public void InputIsFreedWhenABlockingJobFailsWithNoHandler()
        {
            InstallInputManager(out var container);
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            var job = new System.Threading.Tasks.TaskCompletionSource<bool>();
            asyncProcessor.Process((System.Threading.Tasks.Task)job.Task, AsyncBlockModes.BlockInput);
            asyncProcessor.Tick();
            Assert.Equal(AsyncBlockModes.BlockInput, asyncProcessor.BlockMode.Value);

            job.SetException(new System.InvalidOperationException("the download failed"));

            Assert.ThrowsAny<System.Exception>(() => asyncProcessor.Tick());
            Assert.Equal(AsyncBlockModes.None, asyncProcessor.BlockMode.Value);
        }

        [Fact]
        public void AKeyAndAPressThatNoControlUsesComeToTheFallbackSubscribers()
        {
            var inputManager = InstallInputManager(out _);
            var keys = new System.Collections.Generic.List<MgKeys>();
            var presses = new System.Collections.Generic.List<MouseButtons>();
            inputManager.FallbackEvents.KeyDown.Subscribe(x => keys.Add(x.KeyCode));
            inputManager.FallbackEvents.PointerDown.Subscribe(x => presses.Add(x.Button));

            // The first tick only records the state to compare with.
            ((ITickable)inputManager).Tick();
            UnityEngine.Input.SetKey(KeyCode.F, true);
            UnityEngine.Input.SetMouseButton(1, true);
            try
            {
                ((ITickable)inputManager).Tick();
            }
            finally
            {
                UnityEngine.Input.SetKey(KeyCode.F, false);
                UnityEngine.Input.SetMouseButton(1, false);
            }

            Assert.Equal(new[] { MgKeys.F }, keys);
            Assert.Equal(new[] { MouseButtons.Right }, presses);
        }

        // Layouts as the exporter writes them, by resource path.
        sealed class Layouts : IUiResourceLoader
        {
            public System.Collections.Generic.Dictionary<string, string> Files = new System.Collections.Generic.Dictionary<string, string>();
            public Sprite LoadSprite(string path) => null;
            public Texture2D LoadTexture2D(string path) => null;
            public string LoadJson(string path) => Files.TryGetValue(path, out var json) ? json : null;
        }

        static UiBuilder InstallLayoutBuilder(Layouts layouts)
        {
            var container = new DiContainer();
            // The program's global settings give the colour schemes and the builder's scheme.
            container.BindInstance(new ColorSchemeManager.Settings());
            container.BindInstance("").WithId("UiSchemeName").WhenInjectedInto<UiBuilderPrefab>();
            container.Bind<IUiResourceLoader>().FromInstance(layouts);
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            UiImporterMguiInstaller.Install(container);
            return container.Resolve<UiBuilder>();
        }

        [Fact]
        public void AListBuiltFromItsLayoutTakesItsContentPanel()
        {
            var layouts = new Layouts();
            layouts.Files["UiExports/rooms/rooms/Layout"] = @"{ ""Name"": ""Rooms"", ""GlobalId"": ""Rooms"", ""Type"": ""panel"", ""Width"": 100, ""Height"": 100,
                ""Items"": [ { ""Name"": ""RoomsList"", ""Id"": ""RoomsList"", ""Type"": ""list"", ""Width"": 100, ""Height"": 100,
                    ""Properties"": { ""content"": ""#RoomsListContent"", ""rowtemplate"": ""Rooms@RoomsRow"" },
                    ""Items"": [ { ""Name"": ""RoomsListContent"", ""Id"": ""RoomsListContent"", ""Type"": ""panel"", ""Width"": 100, ""Height"": 100 } ] } ] }";
            layouts.Files["UiExports/rooms/roomsrow/Layout"] = @"{ ""Name"": ""RoomsRow"", ""GlobalId"": ""RoomsRow"", ""Type"": ""panel"", ""Width"": 100, ""Height"": 20 }";
            var builder = InstallLayoutBuilder(layouts);
            // The list template's art gives its lists a row template.
            var template = ((GameObject)Resources.Load("UiTemplates/MgList")).GetComponent<MgList>();
            template.RowViewTemplate = new GameObject("Row", typeof(RectTransform), typeof(MgUiControl));
            // Held by the template as its art holds it, not by a scene that a later test unloads.
            template.RowViewTemplate.transform.SetParent(template.transform, false);

            var registry = builder.BuildUi("Rooms@Rooms");

            var list = registry.Root.GetComponentInChildren<MgList>();
            Assert.Equal("RoomsListContent", list.ContentPanel.name);
        }

        // As the server select screen's view takes its button colours.
        class ColorsView
        {
            [UiTag("DefaultColors")]
            public UnityEngine.UI.ColorBlock DefaultColorBlock { get; set; }
        }

        [Fact]
        public void AViewTakesAColourTransitionOfItsLayoutAsTheEngineColourBlock()
        {
            var layouts = new Layouts();
            layouts.Files["UiExports/servers/servers/Layout"] = @"{ ""Name"": ""Servers"", ""GlobalId"": ""Servers"", ""Type"": ""panel"", ""Width"": 100, ""Height"": 100,
                ""Items"": [ { ""Name"": ""DefaultColors"", ""Id"": ""DefaultColors"", ""Type"": ""colortransition"", ""Width"": 100, ""Height"": 100,
                    ""Properties"": { ""pressed"": ""F00"" } } ] }";

            var view = InstallLayoutBuilder(layouts).BuildUi("Servers@Servers").CreateView<ColorsView>();

            Assert.Equal(Color.red, view.DefaultColorBlock.pressedColor);
            Assert.Equal(Color.white, view.DefaultColorBlock.normalColor);
        }

        [Fact]
        public void ARayOnAGraphicReachesTheControlItCarries()
        {
            InstallInputManager(out var container);
            var canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvasObject.GetComponent<RectTransform>().sizeDelta = new Vector2(100, 100);
            container.InstantiateComponent<MgCanvas>(canvasObject);
            var raycaster = container.InstantiateComponent<MgCanvasRaycaster>(canvasObject);
            var graphic = new GameObject("Tab", typeof(RectTransform)).AddComponent<MgGraphic>();
            graphic.transform.SetParent(canvasObject.transform, false);
            graphic.rectTransform.sizeDelta = new Vector2(100, 100);
            var hits = new System.Collections.Generic.List<MgRaycastHit>();

            raycaster.Raycast(new Vector2(0.5f, 0.5f), null, null, new MgRaycastCameraContext(new GameObject("Camera").AddComponent<Camera>(), new Vector2(0.5f, 0.5f)), null, hits);

            Assert.Contains(hits, x => ReferenceEquals(x.Control, graphic.MonoControl));
        }

        [Fact]
        public void ARayOnAWorldCanvasKeepsTheDepthOfItsWorldPoint()
        {
            InstallInputManager(out var container);
            var canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            container.InstantiateComponent<MgCanvas>(canvasObject);
            var raycaster = container.InstantiateComponent<MgCanvasRaycaster>(canvasObject);
            var hits = new System.Collections.Generic.List<MgRaycastHit>();

            raycaster.Raycast(new Vector2(0.5f, 0.5f), new Vector3(1, 2, 3), null, new MgRaycastCameraContext(new GameObject("Camera").AddComponent<Camera>(), new Vector2(0.5f, 0.5f)), null, hits);

            Assert.Equal(new Vector3(1, 2, 3), hits[hits.Count - 1].WorldPosition);
        }

        sealed class QueuedElement : IMgCanvasElement
        {
            public bool LayoutDone, GraphicDone;
            public Transform transform { get; } = new GameObject("Element").transform;
            public void Rebuild(MgCanvasUpdate executing) { }
            public void LayoutComplete() => LayoutDone = true;
            public void GraphicUpdateComplete() => GraphicDone = true;
            public bool IsDestroyed => false;
            public int LayoutPriority => 0;
        }

        [Fact]
        public void AnElementQueuedForAGraphicRebuildIsToldItsGraphicUpdateIsComplete()
        {
            new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var element = new QueuedElement();
            MgCanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(element);

            PlayerLoop.RunFrame();

            Assert.True(element.GraphicDone);
            Assert.False(element.LayoutDone);
        }

        [Fact]
        public void AGraphicOnALayoutGroupsObjectGoesThroughEveryLayoutPassWithoutError()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            var log = MultiplayerTests.RecordExceptions(exceptions);
            Application.logMessageReceived += log;
            try
            {
                var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
                var panel = new GameObject("Panel", typeof(RectTransform), typeof(MgMaskableGraphic));
                panel.transform.SetParent(canvas.transform, false);
                // The layout group asks for its object's layout as it is enabled.
                panel.AddComponent<MgVerticalLayoutHandler>();

                PlayerLoop.RunFrame();

                Assert.Empty(exceptions);
            }
            finally
            {
                Application.logMessageReceived -= log;
            }
        }
    }
}
