using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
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
    }
}
