using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class MguiTests
    {
        static DiContainer InstallMgui()
        {
            var container = new DiContainer();
            MguiInstaller.InstallFromResource(container);
            return container;
        }

        static MgPointerClickArgs Click(MouseButtons button)
        {
            return new MgPointerClickArgs { Button = button, RawEventData = new ExtendedPointerEventData(null) };
        }

        [Fact]
        public void ALeftClickOnAButtonRaisesItsPressToTheSubscriber()
        {
            var button = InstallMgui().InstantiateComponentOnNewGameObject<MgButton>("OkButton");
            var presses = 0;
            button.Events.ControlPress.Subscribe(_ => presses++);

            MgInputDispatcherUtil.Execute(button, MgControlEventsEnum.PointerClick, Click(MouseButtons.Left));
            MgInputDispatcherUtil.Execute(button, MgControlEventsEnum.PointerClick, Click(MouseButtons.Right));

            Assert.Equal(1, presses);
        }

        // A blank canvas over the screen as the program's canvas prefab makes it, its raycaster
        // beside it, with a button drawn by an image.
        static MgButton ButtonOnACanvas(DiContainer container)
        {
            var canvas = container.InstantiateComponentOnNewGameObject<MgCanvas>("Canvas");
            canvas.RectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
            container.InstantiateComponent<MgCanvasRaycaster>(canvas.gameObject);
            var button = container.InstantiateComponentOnNewGameObject<MgButton>("OkButton");
            button.transform.SetParent(canvas.transform, false);
            ((RectTransform)button.transform).sizeDelta = new Vector2(100, 40);
            button.targetGraphic = button.gameObject.AddComponent<MgImage>();
            return button;
        }

        [Fact]
        public void AMouseClickOnAButtonReachesItsClick()
        {
            var container = InstallMgui();
            container.BindInstance(new ColorSchemeManager.Settings());
            UnityUtilInstaller.InstallFromResource(container);
            var ticks = container.Resolve<TickableManager>();
            var button = ButtonOnACanvas(container);
            var clicks = 0;
            button.onClick.AddListener(() => clicks++);
            try
            {
                MouseInput.Click(button, () => { PlayerLoop.RunFrame(); ticks.Update(); });
            }
            finally
            {
                Object.Destroy(button.transform.parent.gameObject);
            }

            Assert.Equal(1, clicks);
        }

        [Fact]
        public void AClickOnAButtonComesToItsMouseClickSubscriberWithItsButtonAndCanBeUsed()
        {
            var button = InstallMgui().InstantiateComponentOnNewGameObject<MgButton>("OkButton");
            var clicks = new List<MgMouseClickArgs>();
            button.MouseClickStream.Subscribe(args =>
            {
                clicks.Add(args);
                args.Use();
            });
            var click = Click(MouseButtons.Right);

            MgInputDispatcherUtil.Execute(button, MgControlEventsEnum.PointerClick, click);

            Assert.Equal(MouseButtons.Right, clicks.Single().Button);
            Assert.True(click.IsUsed);
        }

        [Fact]
        public void ALeftClickOnAToggleFlipsItAndRaisesItsChangeAsTheUsers()
        {
            IMgToggle toggle = InstallMgui().InstantiateComponentOnNewGameObject<MgToggle>("Mute");
            var changes = new List<ToggleValueChange>();
            toggle.ValueChangeStream.Subscribe(changes.Add);
            toggle.IsOn = false;
            PlayerLoop.RunFrame();

            MgInputDispatcherUtil.Execute((Component)toggle, MgControlEventsEnum.PointerClick, Click(MouseButtons.Left));

            Assert.Equal(MgToggleStates.Checked, toggle.State);
            Assert.Equal(MgToggleStates.Checked, changes.Last().State);
            Assert.True(changes.Last().UserModified);
        }

        [Fact]
        public void APointerEnteringAToggleReachesItsMouseEnterSubscriberWhoMayUseIt()
        {
            var toggle = InstallMgui().InstantiateComponentOnNewGameObject<MgToggle>("Expand");
            var enters = new List<MgMouseEnterArgs>();
            toggle.MouseEnterStream.Subscribe(args =>
            {
                enters.Add(args);
                args.Use();
            });

            MgInputDispatcherUtil.Execute(toggle, MgControlEventsEnum.PointerEnter,
                new MgPointerEnterArgs { RawEventData = new ExtendedPointerEventData(null) });

            Assert.True(enters.Single().IsUsed);
        }

        [Fact]
        public void AButtonThatIsNotInteractableTakesNoPress()
        {
            var button = InstallMgui().InstantiateComponentOnNewGameObject<MgButton>("OkButton");
            var presses = 0;
            button.Events.ControlPress.Subscribe(_ => presses++);
            button.interactable = false;

            MgInputDispatcherUtil.Execute(button, MgControlEventsEnum.PointerClick, Click(MouseButtons.Left));

            Assert.Equal(0, presses);
        }

        [Fact]
        public void TypingInATextFieldRaisesItsChangeAsAnEdit()
        {
            var field = InstallMgui().InstantiateComponentOnNewGameObject<MgInputField>("Name");
            var changes = new List<string>();
            var edits = new List<bool>();
            field.ValueChangeStream.Subscribe(changes.Add);
            field.onValueChanged.AddListener(_ => edits.Add(field.IsModified));

            field.DoAppendChar('h');
            field.DoAppendChar('i');
            field.DoBackspace();
            field.Text = "set";

            Assert.Equal(new[] { "h", "hi", "h", "set" }, changes);
            Assert.Equal(new[] { true, true, true, false }, edits);
            Assert.False(field.IsModified);
        }

        [Fact]
        public void ATextFieldKeepsToItsValidationAndLimit()
        {
            var field = InstallMgui().InstantiateComponentOnNewGameObject<MgInputField>("Age");
            IMgInputField mgField = field;
            mgField.CharacterValidation = MgInputFieldTypes.CharacterValidation.Integer;
            mgField.CharacterLimit = 2;

            foreach (var c in "4x25")
                field.DoAppendChar(c);

            Assert.Equal("42", field.Text);
        }

        [Fact]
        public void ASingleLineFieldSubmitsOnEnter()
        {
            var field = InstallMgui().InstantiateComponentOnNewGameObject<MgInputField>("Search");
            var submits = 0;
            field.SubmitStream.Subscribe(_ => submits++);

            field.DoAppendChar('a');
            field.DoAppendChar('\n');

            Assert.Equal(1, submits);
            Assert.Equal("a", field.Text);
        }

        // Makes each row as a screen's row prefab does: a panel control with the row view on it.
        sealed class PanelRows : IMgListRowViewFactory
        {
            readonly Transform _parent;

            public PanelRows(Transform parent)
            {
                _parent = parent;
            }

            public IMgListRowView SpawnRowView()
            {
                var row = new GameObject("Row", typeof(RectTransform));
                row.transform.SetParent(_parent, false);
                row.AddComponent<MgViewport>();
                return new MgList.RowView(row.AddComponent<MgListRowView>());
            }

            public void DespawnRowView(IMgListRowView view) => Object.Destroy(view.Root.gameObject);
            public float GetRowViewWidth() => 100;
            public float GetRowViewHeight() => 20;
            public void Dispose() { }
        }

        [Fact]
        public void AListGivesEachOfItsItemsARowView()
        {
            // The installer hooks the canvas update registry onto canvas rendering, which lays
            // the list out.
            InstallMgui();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var list = new GameObject("List", typeof(RectTransform)).AddComponent<MgList>();
            list.transform.SetParent(canvas.transform, false);
            list.RectTransform.sizeDelta = new Vector2(100, 100);
            var content = new GameObject("Content", typeof(RectTransform)).AddComponent<MgViewport>();
            content.transform.SetParent(list.transform, false);
            content.RectTransform.sizeDelta = new Vector2(100, 100);
            list.ContentPanel = content;
            list.RowViewFactory = new PanelRows(content.transform);
            list.AddRows(new[] { "first", "second", "third" });

            PlayerLoop.RunFrame();

            Assert.Equal(3, content.transform.childCount);
            Assert.Equal(new object[] { "first", "second", "third" }, list.Rows.Select(x => x.View.Model.Tags.MainTag));
        }

        [Fact]
        public void TheImporterBuildsAButtonFromItsDescription()
        {
            var container = new DiContainer();
            // The program's global settings give the colour schemes.
            container.BindInstance(new ColorSchemeManager.Settings());
            UnityUtilInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            UiImporterMguiInstaller.Install(container);
            var builder = container.Resolve<UiObjectBuilderFactory>().GetBuilder("button");
            var item = new UiItemSavedInfo("QuitButton", null, null, null, "button", new Vector2(80, 20), Vector2.zero,
                new List<UiItemSavedInfo>(), new Dictionary<string, string> { { "tooltip", "Quit the program" } }, "", null, null);

            var registry = new UiObjectRegistry(null, "QuitButton", null);

            var button = (MgButton)builder.BuildObject(new UiObjectInfo(builder, item, registry), null, registry);

            Assert.Equal("QuitButton", button.name);
            Assert.Equal("Quit the program", button.GetTooltip());
            Assert.Equal(UnityEngine.UI.Navigation.Mode.None, button.navigation.mode);
        }

        [Fact]
        public void MtInputReadsKeysAndPointerFromTheEngineInput()
        {
            InputState.Change(Keyboard.current[Key.LeftShift], 1f);
            InputState.Change(Mouse.current.leftButton, 1f);
            InputState.Change(Mouse.current.position, new Vector2(10, 20));
            try
            {
                Assert.True(MtInput.IsShiftDown);
                Assert.True(MtInput.IsKeyDown(KeyCode.LeftShift));
                Assert.False(MtInput.IsKeyDown(KeyCode.A));
                Assert.False(MtInput.IsKeyDown(KeyCode.None));
                Assert.True(MtInput.LeftMouseButtonDown);
                Assert.False(MtInput.RightMouseButtonDown);
                Assert.Equal(new Vector3(10, 20, 0), MtInput.MousePosition);
            }
            finally
            {
                InputState.Change(Keyboard.current[Key.LeftShift], 0f);
                InputState.Change(Mouse.current.leftButton, 0f);
                InputState.Change(Mouse.current.position, Vector2.zero);
            }
        }
    }
}
