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
            try
            {
                var field = container.InstantiateComponentOnNewGameObject<MgInputField>("NameField");
                inputManager.SetFocus(field);
                var debugger = new GameObject("Debugger").AddComponent<MguiDebugger>();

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
        public void AStrokeOnTheAnnotationLayerPaintsItsPixelsAndUndoTakesItAway()
        {
            var container = new DiContainer();
            UndoInstaller.Install(container);
            ImageAnnotationsInstaller.Install(container);
            var layer = container.Resolve<ImageLayer.Factory>().Create();
            layer.Initialize(new GameObject("Drawing", typeof(RectTransform)).AddComponent<MgRawImage>(), 16, 16);
            layer.Color = new Color32(255, 0, 0, 255);
            var brush = LineDraw.LineDrawBrush.Create(2);

            layer.StartDrawing(new Vector2(0.1f, 0.5f), ImageLayer.DrawTool.Brush, brush);
            layer.Draw(new Vector2(0.9f, 0.5f));
            layer.AddTransaction();
            layer.EndDrawing();

            var pixels = new Color32[16 * 16];
            layer.ApplyTo(pixels);
            Assert.True(layer.IsModified);
            Assert.Contains(pixels, x => x.r == 255 && x.a == 255);

            container.Resolve<UndoManager>().Undo();

            pixels = new Color32[16 * 16];
            layer.ApplyTo(pixels);
            Assert.False(layer.IsModified);
            Assert.DoesNotContain(pixels, x => x.a > 0);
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
    }
}
