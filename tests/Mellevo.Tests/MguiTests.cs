/*
 * Tests drive the program's UI controls with simulated mouse and keyboard input and check what
 * each control reports, then check list layout, the UI importer's builders, a row factory's
 * measurements and MtInput's reading of engine input. MouseScreen carries an installed container
 * and a canvas screen, and each test adds controls to it. MouseInput and KeyboardInput get
 * MouseScreen.Frame as their step, so each simulated input stage is processed by the player loop
 * and the tickables before the next one. The list, importer and row factory tests build their own
 * containers. The MtInput test writes directly to the current keyboard and mouse, and resets them
 * afterwards.
 */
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
        /// <summary>
        /// Every call builds a new container, so no test shares bindings with another.
        /// </summary>
        static DiContainer InstallMgui()
        {
            var container = new DiContainer();
            MguiInstaller.InstallFromResource(container);
            return container;
        }

        // The program's input over a blank canvas that spans the screen (as its canvas prefab
        // makes it), the canvas raycaster beside it; the input manager reads the mouse in the
        // frames. Each control added is drawn by an image unless it is a graphic.
        sealed class MouseScreen : System.IDisposable
        {
            /// <summary>
            /// A field initializer runs before the constructor body, so the program's installer has
            /// run before the constructor adds its bindings.
            /// </summary>
            public readonly DiContainer Container = InstallMgui();
            readonly Transform _screen;
            readonly TickableManager _ticks;

            public MouseScreen()
            {
                // The settings are bound before the util installer runs and before anything is
                // resolved, the same order ImporterBuilder uses.
                Container.BindInstance(new ColorSchemeManager.Settings());
                UnityUtilInstaller.InstallFromResource(Container);
                // Resolved once and kept, so that Frame ticks the same manager the screen's input
                // goes through.
                _ticks = Container.Resolve<TickableManager>();
                // Dispose destroys the parent of the returned transform, which takes every control
                // added under the screen with it.
                _screen = MouseInput.OnCanvas(Container, "Screen");
            }

            /// <summary>
            /// Without a parent, a control goes straight onto the screen. Passing false keeps its
            /// local layout values instead of its world position. Every control gets 100x40, and
            /// ScrollPanel's arithmetic depends on that for its viewport.
            /// </summary>
            public T Add<T>(string name, Transform parent = null) where T : Component
            {
                var control = Container.InstantiateComponentOnNewGameObject<T>(name);
                control.transform.SetParent(parent ?? _screen, false);
                ((RectTransform)control.transform).sizeDelta = new Vector2(100, 40);
                // The check stops a control that already is a graphic from getting a second
                // graphic.
                if (control.GetComponent<UnityEngine.UI.Graphic>() == null)
                {
                    control.gameObject.AddComponent<MgImage>();
                }
                return control;
            }

            public void Frame()
            {
                // The player loop runs first and the tickables second, so one Frame call is one
                // complete simulated frame.
                PlayerLoop.RunFrame();
                _ticks.Update();
            }

            public void Dispose()
            {
                // Destroying the canvas rather than the screen also removes the raycaster, so
                // nothing is left behind for later tests.
                Object.Destroy(_screen.parent.gameObject);
            }
        }

        [Fact]
        public void AMouseClickOnAButtonReachesItsClickAndItsPressWhenLeftAndInteractable()
        {
            using var screen = new MouseScreen();
            var button = screen.Add<MgButton>("OkButton");
            var clicks = 0;
            var presses = 0;
            var mouseClicks = new List<MouseButtons>();
            button.onClick.AddListener(() => clicks++);
            button.Events.ControlPress.Subscribe(_ => presses++);
            button.MouseClickStream.Subscribe(args => mouseClicks.Add(args.Button));

            // A left click counts toward all three listeners. A right click reaches only
            // MouseClickStream. The click made after interactable is cleared reaches none of them,
            // so the lists end at 1, 1 and [Left, Right].
            MouseInput.Click(button, screen.Frame);
            MouseInput.Click(button, MouseButtons.Right, screen.Frame);
            button.interactable = false;
            MouseInput.Click(button, screen.Frame);

            Assert.Equal(1, clicks);
            Assert.Equal(1, presses);
            Assert.Equal(new[] { MouseButtons.Left, MouseButtons.Right }, mouseClicks);
        }

        [Fact]
        public void APressUsedOnThePreviewEventsReachesNoControl()
        {
            using var screen = new MouseScreen();
            var button = screen.Add<MgButton>("OkButton");
            var clicks = 0;
            var previewed = new List<GameObject>();
            button.onClick.AddListener(() => clicks++);
            // The preview handler sees the click before the control does. The first entry of its
            // bubble chain is the clicked button, and Use stops the event there, so onClick stays
            // at 0.
            screen.Container.Resolve<IMgInputManager>().PreviewEvents.PointerClick.Subscribe(args =>
            {
                previewed.Add(args.EventBubbleChain.First().gameObject);
                args.Use();
            });

            MouseInput.Click(button, screen.Frame);

            Assert.Equal(new[] { button.gameObject }, previewed);
            Assert.Equal(0, clicks);
        }

        [Fact]
        public void AMouseClickOnAToggleFlipsItAndRaisesItsChangeAsTheUsers()
        {
            using var screen = new MouseScreen();
            IMgToggle toggle = screen.Add<MgToggle>("Mute");
            var changes = new List<ToggleValueChange>();
            toggle.ValueChangeStream.Subscribe(changes.Add);
            // The toggle starts unchecked, so one click should leave it Checked. Only the last
            // change is inspected, so a change raised by this assignment cannot affect the result.
            toggle.IsOn = false;

            MouseInput.Click((Component)toggle, screen.Frame);

            Assert.Equal(MgToggleStates.Checked, toggle.State);
            Assert.Equal(MgToggleStates.Checked, changes.Last().State);
            Assert.True(changes.Last().UserModified);
        }

        [Fact]
        public void ThePointerOverAToggleReachesItsMouseEnterOnceAndItsExitWhenItLeaves()
        {
            using var screen = new MouseScreen();
            var toggle = screen.Add<MgToggle>("Expand");
            var heard = new List<string>();
            toggle.MouseEnterStream.Subscribe(args => heard.Add("enter"));
            toggle.Events.PointerExit.Subscribe(args => heard.Add("exit"));

            // Hovering twice still yields a single "enter", so staying over the toggle does not
            // raise enter again. The exact list also proves that "exit" is heard only once.
            MouseInput.Hover(toggle, screen.Frame);
            MouseInput.Hover(toggle, screen.Frame);
            screen.Frame();

            Assert.Equal(new[] { "enter", "exit" }, heard);
        }

        // A panel of 100x40 showing a column of 100x100 through its viewport (an image), a
        // scrollbar beside it.
        static MgScrollPanel ScrollPanel(MouseScreen screen)
        {
            var panel = screen.Add<MgScrollPanel>("Panel");
            panel.Horizontal = false;
            panel.Viewport = screen.Add<MgViewport>("Viewport", panel.transform).RectTransform;
            var content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(panel.Viewport, false);
            content.sizeDelta = new Vector2(100, 100);
            panel.Content = content;
            panel.VerticalScrollbar = screen.Add<MgScrollbar>("Scrollbar", panel.transform);
            return panel;
        }

        [Fact]
        public void TheWheelOverAScrollPanelMovesItsContentNoFurtherThanItsEndsAndItsScrollbarFollows()
        {
            using var screen = new MouseScreen();
            var panel = ScrollPanel(screen);

            // A wheel delta of -20 moves the content up by 20, so y becomes 20. The scrollbar
            // counts 1 as the top, so it reads 1 - 20/60 ≈ 0.667.
            MouseInput.Scroll(panel.Viewport, -20, screen.Frame);
            Assert.Equal(20, panel.Content.anchoredPosition.y, 3);
            Assert.Equal(1 - 20 / 60f, panel.VerticalScrollbar.Value, 3);

            // Another -100 would take y to 120, but the content stops at 60. That is the bottom
            // end, where the normalized position is 0.
            MouseInput.Scroll(panel.Viewport, -100, screen.Frame);
            Assert.Equal(60, panel.Content.anchoredPosition.y, 3);
            Assert.Equal(0, panel.VerticalNormalizedPosition);

            // A normalized position of 2 is held to the top end, which puts y back at 0.
            panel.VerticalNormalizedPosition = 2;
            Assert.Equal(0, panel.Content.anchoredPosition.y, 3);
        }

        [Fact]
        public void MovingAScrollPanelsScrollbarMovesItsContent()
        {
            using var screen = new MouseScreen();
            var panel = ScrollPanel(screen);

            // The scrollbar value is measured from the top, so 0.5 gives y = (1 - 0.5) * 60 = 30.
            panel.VerticalScrollbar.Value = 0.5f;

            Assert.Equal(30, panel.Content.anchoredPosition.y, 3);
        }

        [Fact]
        public void TypingInATextFieldRaisesItsChangeAsAnEdit()
        {
            using var screen = new MouseScreen();
            var field = screen.Add<MgInputField>("Name");
            var changes = new List<string>();
            var edits = new List<bool>();
            field.ValueChangeStream.Subscribe(changes.Add);
            field.onValueChanged.AddListener(_ => edits.Add(field.IsModified));

            MouseInput.Click(field, screen.Frame);
            // Typing "h", "i" and a backspace gives three user edits: "h", "hi" and "h". Each one
            // has IsModified true when onValueChanged fires.
            KeyboardInput.Type("hi\b", screen.Frame);
            // Assigning Text in code still raises a change, "set", but with IsModified false, and
            // the field stays unmodified afterwards.
            field.Text = "set";

            Assert.Equal(new[] { "h", "hi", "h", "set" }, changes);
            Assert.Equal(new[] { true, true, true, false }, edits);
            Assert.False(field.IsModified);
        }

        [Fact]
        public void ATextFieldKeepsToItsValidationAndLimit()
        {
            using var screen = new MouseScreen();
            var field = screen.Add<MgInputField>("Age");
            IMgInputField mgField = field;
            // The interface is used to set validation and limit. The assertion reads Text from the
            // concrete field.
            mgField.CharacterValidation = MgInputFieldTypes.CharacterValidation.Integer;
            mgField.CharacterLimit = 2;

            MouseInput.Click(field, screen.Frame);
            // Integer validation drops "x", and the limit of 2 drops "5" once "42" is in place.
            KeyboardInput.Type("4x25", screen.Frame);

            Assert.Equal("42", field.Text);
        }

        [Fact]
        public void ASingleLineFieldSubmitsOnEnter()
        {
            using var screen = new MouseScreen();
            var field = screen.Add<MgInputField>("Search");
            var submits = 0;
            field.SubmitStream.Subscribe(_ => submits++);

            MouseInput.Click(field, screen.Frame);
            // The newline submits exactly once and is not added to a single-line field's text.
            KeyboardInput.Type("a\n", screen.Frame);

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
                // The row view component is wrapped in the list's own RowView type, the form
                // IMgListRowViewFactory returns.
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
            // Three rows of 20 take up 60 of the content's 100 height.
            list.AddRows(new[] { "first", "second", "third" });

            // A single player loop frame, with no tickables run, is enough for the rows to be
            // spawned and laid out.
            PlayerLoop.RunFrame();

            Assert.Equal(3, content.transform.childCount);
            // Each row's model keeps its item as the main tag, in the order the items were added.
            Assert.Equal(new object[] { "first", "second", "third" }, list.Rows.Select(x => x.View.Model.Tags.MainTag));
        }

        // The UI importer's builder of one kind of item, as the program installs the importer.
        static IUiObjectBuilder ImporterBuilder(string kind)
        {
            // Each builder gets a container of its own, separate from InstallMgui's.
            var container = new DiContainer();
            // The program's global settings give the colour schemes.
            container.BindInstance(new ColorSchemeManager.Settings());
            UnityUtilInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            UiImporterMguiInstaller.Install(container);
            return container.Resolve<UiObjectBuilderFactory>().GetBuilder(kind);
        }

        [Fact]
        public void TheImporterBuildsAButtonFromItsDescription()
        {
            var builder = ImporterBuilder("button");
            // The description gives the name, the kind "button", an 80x20 size, no children and
            // one property, the tooltip. Every other argument is left null or empty.
            var item = new UiItemSavedInfo("QuitButton", null, null, null, "button", new Vector2(80, 20), Vector2.zero,
                new List<UiItemSavedInfo>(), new Dictionary<string, string> { { "tooltip", "Quit the program" } }, "", null, null);

            var registry = new UiObjectRegistry(null, "QuitButton", null);

            // The same registry is passed in the object info and as the build argument. The cast
            // shows that a "button" description builds an MgButton.
            var button = (MgButton)builder.BuildObject(new UiObjectInfo(builder, item, registry), null, registry);

            Assert.Equal("QuitButton", button.name);
            Assert.Equal("Quit the program", button.GetTooltip());
            // The built button has navigation turned off, even though the description does not
            // mention it.
            Assert.Equal(UnityEngine.UI.Navigation.Mode.None, button.navigation.mode);
        }

        [Fact]
        public void TheImporterGivesALayoutGroupItsPadding()
        {
            var builder = ImporterBuilder("layoutgroup");
            var item = new UiItemSavedInfo("Rows", null, null, null, "layoutgroup", new Vector2(200, 100), Vector2.zero,
                new List<UiItemSavedInfo>(), new Dictionary<string, string> { { "layouttype", "Vertical" }, { "paddingtop", "5" }, { "paddingleft", "3" } }, "", null, null);
            var registry = new UiObjectRegistry(null, "Rows", null);

            // A layout group is built as an MgImage, with the layout handler on the same
            // GameObject.
            var panel = (MgImage)builder.BuildObject(new UiObjectInfo(builder, item, registry), null, registry);

            var layout = panel.GetComponent<MgVerticalLayoutHandler>();
            Assert.Equal(5, layout.PaddingTop);
            Assert.Equal(3, layout.Indent);
        }

        [Fact]
        public void ARowFactoryMeasuresItsRowsUnderTheListsContent()
        {
            var container = InstallMgui();
            var content = new GameObject("Content", typeof(RectTransform));
            ((RectTransform)content.transform).sizeDelta = new Vector2(300, 100);
            var template = new GameObject("Row", typeof(RectTransform));
            template.AddComponent<MgViewport>();
            var rect = (RectTransform)template.transform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            // The template stretches across the full width and is pinned to the top. With a
            // sizeDelta x of -20, its width under the 300-wide content is 300 - 20 = 280. Its top
            // and bottom anchors are equal, so its height is the sizeDelta y of 30.
            rect.sizeDelta = new Vector2(-20, 30);

            // The factory measures the template under the content transform it is given. The using
            // statement disposes the factory when the test ends.
            using var rows = container.Resolve<UiPrefabListRowFactory.Factory>().Create(content.transform, template.AddComponent<MgListRowView>());

            Assert.Equal(280, rows.GetRowViewWidth());
            Assert.Equal(30, rows.GetRowViewHeight());
        }

        [Fact]
        public void MtInputReadsKeysAndPointerFromTheEngineInput()
        {
            // The current keyboard and mouse are changed directly, without a player loop frame, so
            // MtInput must read their live state.
            InputState.Change(Keyboard.current[Key.LeftShift], 1f);
            InputState.Change(Mouse.current.leftButton, 1f);
            InputState.Change(Mouse.current.position, new Vector2(10, 20));
            try
            {
                Assert.True(MtInput.IsShiftDown);
                Assert.True(MtInput.IsKeyDown(KeyCode.LeftShift));
                // An unpressed key and KeyCode.None both read as up.
                Assert.False(MtInput.IsKeyDown(KeyCode.A));
                Assert.False(MtInput.IsKeyDown(KeyCode.None));
                Assert.True(MtInput.LeftMouseButtonDown);
                Assert.False(MtInput.RightMouseButtonDown);
                // The 2D mouse position comes back as a Vector3 with z set to 0.
                Assert.Equal(new Vector3(10, 20, 0), MtInput.MousePosition);
            }
            finally
            {
                // Putting the shared current devices back to rest stops held keys and buttons from
                // leaking into later tests, even when an assertion fails.
                InputState.Change(Keyboard.current[Key.LeftShift], 0f);
                InputState.Change(Mouse.current.leftButton, 0f);
                InputState.Change(Mouse.current.position, Vector2.zero);
            }
        }
    }
}
