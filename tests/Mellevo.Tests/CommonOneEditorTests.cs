using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Mellevo;
using ModestTree.NativeUtils;
using ModestTree.Pipeline;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneEditorTests : IDisposable
    {
        readonly Gizmo3dSystemInstaller.Settings _gizmos =
            Resources.Load<MellevoCommonSettingsInstaller>("Installers/MellevoCommonSettingsInstaller").Gizmo3dSystemInstaller;

        public CommonOneEditorTests()
        {
            // The editor product's settings asset holds a gizmo control prefab for each style.
            _gizmos.Prefabs = EnumHelper.Iterate<GizmoStyle>().Select(x => new Gizmo3dSystemInstaller.Settings.ControlInfo
                { Style = x, Prefab = new GameObject(x + "Control") }).ToList();
        }

        public void Dispose()
        {
            _gizmos.Prefabs.ForEach(x => UnityEngine.Object.DestroyImmediate(x.Prefab));
            _gizmos.Prefabs = new List<Gizmo3dSystemInstaller.Settings.ControlInfo>();
        }

        // The editor workspace as the editor product installs it: a child of its global context.
        static DiContainer InstallWorkspace()
        {
            var global = new DiContainer();
            SignalBusInstaller.Install(global);
            CommonGlobalInstaller.InstallFromResource(global);
            // The editor product's localization tables are assets this project does not hold.
            global.Bind<ILocalizer>().To<NullLocalizer>().AsSingle();
            UnityUtilInstaller.InstallFromResource(global);
            // The input manager's settings asset (its double-click interval), as the host gives it.
            Mellevo.Player.Program.GiveAssets();
            MguiInstaller.InstallFromResource(global);
            // The global settings give the builder's scheme, as the player's global installer does.
            global.BindInstance("").WithId("UiSchemeName").WhenInjectedInto<UiBuilderPrefab>();
            UiImporterInstaller.Install(global, null);
            UiImporterMguiInstaller.Install(global);
            UiGenericControlFactoryInstaller.Install(global);
            global.BindInterfacesAndSelfTo<CursorManager>().AsSingle();
            global.BindInstance(new CursorManager.Settings());
            // The global context's kernel starts its services (the input manager).
            global.Resolve<InitializableManager>().Initialize();
            var workspace = global.CreateSubContainer();
            SignalBusInstaller.Install(workspace);
            EditorWorkspaceCommonInstaller.InstallFromResource(workspace);
            workspace.ResolveRoots();
            return workspace;
        }

        // The workspace with the editor's pipeline over its scene settings' project, as the editor
        // installs it.
        static DiContainer InstallPipelineWorkspace(string project)
        {
            var workspace = InstallWorkspace();
            ProductSceneSettingsInstaller.Install(workspace);
            workspace.Bind<INativeFileBrowser>().To<MockFileBrowser>().AsSingle();
            TalsalioPipelineInstaller.Install(workspace, null, true);
            var settings = workspace.Resolve<ProductSceneSettings>();
            settings.Project.FileSystemProjectPath = project;
            settings.Pipeline.ProjectKey = "0b6f2a3c-51d4-4e1a-9a52-7d2f3c1e8a10";
            settings.Pipeline.ProjectTempPath = project + "-temp";
            return workspace;
        }

        // The window manager lays its windows out on the window canvas from the root window, as
        // the editor's layout initializer (the editor product's) gives them; the canvas has its
        // prefab's raycaster and the screen's size (art not here).
        static void OnScreen(DiContainer workspace, IWindow root)
        {
            var canvas = workspace.ResolveId<MgCanvas>("WindowCanvas");
            MouseInput.OverScreen(workspace, canvas);
            var windows = workspace.Resolve<WindowManager>();
            windows.Container = canvas.RectTransform;
            windows.RootWindow = root;
        }

        // The user clicks the control with the mouse where the layouts put it; the global
        // container's input manager and the workspace tick in each frame.
        static void Press(DiContainer workspace, Component control)
        {
            Frame(workspace);
            MouseInput.Click(control, () => Frame(workspace));
        }

        static void Frame(DiContainer workspace)
        {
            PlayerLoop.RunFrame();
            workspace.ParentContainer.Resolve<TickableManager>().Update();
            workspace.Resolve<TickableManager>().Update();
        }

        [Fact]
        public void ASignalledMessageIsToldOnTheWorkspacesStatusBar()
        {
            var workspace = InstallWorkspace();
            var posted = new List<string>();
            workspace.Resolve<StatusBar>().MessageStream.Subscribe(posted.Add);

            workspace.Resolve<SignalBus>().Fire(new StatusBarMessageSignal("Saved"));

            Assert.Equal(new[] { "Saved" }, posted);
        }

        [Serializable]
        public class Hinge
        {
        }

        public class Gate
        {
            [EditProperty]
            public int Width;

            [EditProperty]
            public string Label;

            [EditProperty]
            public UndoableList<Hinge> Hinges;

            [EditProperty]
            public Color Paint;
        }

        // The editor product's workspace with the properties tab, and its settings asset, installed,
        // its own user complexity setting (which nothing here binds), and the dock and its window menu
        // on the window canvas, in 009's own layout of them. The user adds the tab from the dock's
        // add-tab button (on the image its layout puts over it) and the menu's Properties row, and the
        // object made for it is selected; the test is given the tab's panel.
        static void WithPropertiesTab(Func<DiContainer, object> edited, Action<DiContainer, GameObject> test)
        {
            var workspace = InstallWorkspace();
            ModestTree.Mellevo.PropertiesTester.PropertiesSettingsInstaller.InstallFromResource(workspace);
            PropertiesTabInstaller.Install(workspace);
            workspace.Bind<IUserComplexityProvider>().To<DummyComplexityProvider>().AsSingle();
            workspace.BindInterfacesTo<WindowLayoutInitializerDockRootAndMenu>().AsSingle();
            var selected = edited(workspace);
            workspace.Resolve<InitializableManager>().Initialize();
            MouseInput.OverScreen(workspace, workspace.ResolveId<MgCanvas>("WindowCanvas"));
            var dock = workspace.Resolve<DockRoot>();
            dock.RootNode = workspace.Resolve<DockNodeFactory>().CreateTabGroup();
            // The scene's event system, which keeps the selection (a clicked input field).
            var events = new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            try
            {
                Frame(workspace);
                Press(workspace, dock.ContentPanel.GetComponentsInChildren<MgImage>().Single(x => x.name == "img_AddButton"));
                // The menu opens in the next frames (the add-tab handler queues the click, its menu
                // runs as a coroutine).
                Frame(workspace);
                Frame(workspace);
                var title = workspace.ParentContainer.Resolve<ILocalizer>().Localize(PropertiesTabInstaller.WindowTitle);
                Press(workspace, workspace.Resolve<WindowMenu>().MainPanel.GetComponentsInChildren<MgText>().Single(x => x.text == title));
                Frame(workspace);
                var tab = ((DockTabGroup)dock.RootNode).Windows.Single();
                Assert.Equal(PropertiesTabInstaller.WindowId, tab.Id);

                workspace.Resolve<SelectionManager>().ToggleSelected(selected);
                Frame(workspace);
                Frame(workspace);
                test(workspace, tab.TryGetFocusControl().gameObject);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(events.gameObject);
                UnityEngine.Object.Destroy(dock.ContentPanel.gameObject);
                UnityEngine.Object.Destroy(workspace.ResolveId<MgCanvas>("WindowCanvas").gameObject);
            }
        }

        [Fact]
        public void ThePropertiesTabAddedFromTheDockEditsAnObjectsPropertiesAndUndoesAnItemAddedToItsList()
        {
            Gate gate = null;
            WithPropertiesTab(workspace => gate = new Gate { Width = 4, Label = "Side", Hinges = workspace.Resolve<UndoableFactory>().CreateList<Hinge>(), Paint = new Color(0.2f, 0.4f, 0.6f) }, (workspace, panel) =>
            {
                var posted = new List<string>();
                workspace.Resolve<StatusBar>().MessageStream.Subscribe(posted.Add);
                MgText Named(string name) => panel.GetComponentsInChildren<MgText>().Single(x => x.name == name);
                Assert.Equal("Hinges", Named("txt_Title").text);
                Assert.Equal("0 Items", Named("txt_Count").text);

                // The colour's swatch shows it; a click on it opens the picker on that colour, and a
                // colour typed into the picker's hex field is the object's.
                Press(workspace, panel.GetComponentsInChildren<MgImage>().Single(x => x.color == gate.Paint));
                var picker = UnityEngine.Object.FindObjectsOfType<AdvancedColorPicker.ColorPicker>().Single();
                Assert.Equal(gate.Paint, picker.CurrentColor);
                Press(workspace, picker.GetComponentsInChildren<MgInputField>().Single(x => x.name == "ColorInput"));
                KeyboardInput.Type("FF8000", () => Frame(workspace));
                Assert.Equal(new Color32(255, 128, 0, 255), (Color32)gate.Paint);
                // The red slider, pressed at its middle and dragged on a quarter of its width, gives
                // three quarters red; a press in the middle of the gradient box, half saturation and
                // value of that hue.
                var red = picker.GetComponentsInChildren<MgSlider>().Single(x => x.name == "RSlider");
                var middle = MouseInput.ScreenPoint(red);
                MouseInput.Drag(red, middle, middle + new Vector2(red.RectTransform.rect.width / 4, 0), () => Frame(workspace));
                Assert.Equal(new Color32(191, 128, 0, 255), (Color32)gate.Paint);
                Press(workspace, picker.GetComponentsInChildren<MgSlider2D>().Single());
                Assert.Equal(new Color32(128, 106, 64, 255), (Color32)gate.Paint);
                // A click beside the picker, on its click blocker over the screen, closes it; the
                // window manager lays the dock out again.
                Press(workspace, picker.transform.root.GetComponentsInChildren<MgMonoControl>().Single(x => x.name == "Clickblocker"));
                Frame(workspace);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<AdvancedColorPicker.ColorPicker>());

                // The user types a width and a label into their fields, each taken when the field
                // loses focus: to the next field, or to a button pressed (text that is no number
                // then gives way to the value).
                MgInputField Field(string shown) => panel.GetComponentsInChildren<MgInputField>().Single(x => x.text == shown);
                var width = Field("4");
                var label = Field("Side");
                Press(workspace, width);
                KeyboardInput.Type("7", () => Frame(workspace));
                Press(workspace, label);
                Assert.Equal(7, gate.Width);
                KeyboardInput.Type("Front", () => Frame(workspace));
                Press(workspace, width);
                Assert.Equal("Front", gate.Label);
                KeyboardInput.Type("seven", () => Frame(workspace));
                var add = panel.GetComponentsInChildren<MgButton>().Single(x => x.name == "btn_Add");
                Press(workspace, add);
                Assert.Equal("7", width.text);
                Assert.IsType<Hinge>(gate.Hinges.Single());
                Assert.Equal("1 Items", Named("txt_Count").text);

                workspace.Resolve<UndoManager>().Undo();
                Frame(workspace);
                Assert.Empty(gate.Hinges);
                Assert.Equal("0 Items", Named("txt_Count").text);
                // The workspace's status bar tells the command and its undoing.
                Assert.Equal(new[] { "Changed Hinges", "Undid 'Changed Hinges'" }, posted);

                // With a second window in the tab's group, a press on either tab's button where the
                // tab well shows it switches the group to that tab's window (the right button
                // selects a tab, and opens its menu, which a press beside it closes).
                var group = (DockTabGroup)workspace.Resolve<DockRoot>().RootNode;
                var notes = workspace.Resolve<DockNodeFactory>().CreatePlaceholderWindow("Notes");
                group.AddWindow(notes);
                Frame(workspace);
                Assert.True(panel.activeInHierarchy);
                MgButton Tab(IWindow window) => workspace.Resolve<TabButtonRegistry>().AllTabs.Single(x => x.Window == window).Button;
                MouseInput.Click(Tab(notes), MouseButtons.Right, () => Frame(workspace));
                Assert.Same(notes, group.TryGetFocusedWindow());
                Assert.True(notes.MainPanel.gameObject.activeInHierarchy);
                Assert.False(panel.activeInHierarchy);
                Press(workspace, workspace.Resolve<WindowMenu>().MainPanel);
                MouseInput.Click(Tab(group.GetWindow(0)), MouseButtons.Right, () => Frame(workspace));
                Assert.Equal(0, group.SelectedWindow);
                Assert.True(panel.activeInHierarchy);
                Assert.False(notes.MainPanel.gameObject.activeInHierarchy);
            });
        }

        public enum Finish
        {
            Oak,
            Pine,
            Steel,
            Glass,
        }

        [Serializable]
        public class Latch
        {
            [EditProperty]
            public int Turns;
        }

        public class Post
        {
            [EditProperty]
            public Finish Finish;

            [EditProperty]
            public bool Open;

            [EditProperty]
            public Vector3 Place;

            [EditProperty]
            public int? Height;

            [EditProperty]
            public Latch Latch;

            [EditProperty, EditHint("MultiLine")]
            public string Notes;

            [EditProperty]
            public List<Latch> Latches;
        }

        [Fact]
        public void ThePropertiesTabEditsAnEnumABoolAVectorANullableANestedObjectAndAMultiLineText()
        {
            var post = new Post { Latch = new Latch(), Latches = new List<Latch>() };
            WithPropertiesTab(_ => post, (workspace, panel) =>
            {
                // The control in the (nth) row of the property shown under that name.
                T In<T>(string name, int nth = 0) where T : Component => panel.GetComponentsInChildren<MgText>().Where(x => x.text == name).ElementAt(nth).transform.parent.parent.parent.GetComponentInChildren<T>();
                // The control in the header of the group or list of that title.
                T Beside<T>(string title) where T : Component => panel.GetComponentsInChildren<MgText>().Single(x => x.text == title).transform.parent.GetComponentInChildren<T>();

                // The enum's list opens below it; a press on a row chooses its value.
                var finish = In<MgDropdown>("Finish");
                Press(workspace, finish);
                Frame(workspace);
                Press(workspace, ((Component)finish.ListControl).GetComponentsInChildren<MgText>().Single(x => x.name == "text" && x.text == "Steel"));
                Assert.Equal(Finish.Steel, post.Finish);
                // Its caption, its one text while the list is closed, shows the value inside its row.
                var caption = finish.GetComponentsInChildren<MgText>().Single();
                var row = finish.CalculateFlatRectTransform();
                var shown = caption.CalculateFlatRectTransform();
                Assert.Equal("Steel", caption.Text);
                Assert.True(shown.Left >= row.Left && shown.Bottom >= row.Bottom && shown.Right <= row.Right && shown.Top <= row.Top);

                // The bool's box toggles it, its check shown while it is ticked.
                float Check() => In<MgToggle>("Open").GetComponentsInChildren<MgImage>().Single(x => x.name == "check").canvasRenderer.GetAlpha();
                Press(workspace, In<MgToggle>("Open"));
                Assert.True(post.Open && Check() == 1);

                // A vector's component is typed into its own field, taken when the field loses
                // focus (to the nullable's box, whose tick gives the value its default).
                Press(workspace, In<Transform>("Place").GetComponentsInChildren<MgUiControl>().Single(x => x.name == "InputY").GetComponentInChildren<MgInputField>());
                KeyboardInput.Type("2.5", () => Frame(workspace));
                Press(workspace, In<MgToggle>("Height"));
                Assert.Equal(new Vector3(0, 2.5f, 0), post.Place);
                Assert.Equal(0, post.Height);
                Press(workspace, In<MgInputField>("Height"));
                KeyboardInput.Type("12", () => Frame(workspace));

                // The nested object opens from its title's box; its field is typed.
                Press(workspace, Beside<MgToggle>("Latch"));
                Assert.Equal(12, post.Height);
                Frame(workspace);
                Press(workspace, In<MgInputField>("Turns"));
                KeyboardInput.Type("3", () => Frame(workspace));

                // A text of two lines is typed into the multi-line field.
                Press(workspace, In<MgInputField>("Notes"));
                Assert.Equal(3, post.Latch.Turns);
                KeyboardInput.Type("Two\nlines", () => Frame(workspace));
                Press(workspace, In<MgToggle>("Open"));
                Assert.Equal("Two\nlines", post.Notes);

                // That second press unticked the bool's box and hid its check; the nullable's box
                // clears its value, and the nested object closes from its title.
                Assert.False(post.Open || In<MgToggle>("Open").isOn || Check() > 0);
                Press(workspace, In<MgToggle>("Height"));
                Assert.False(post.Height.HasValue || In<MgToggle>("Height").isOn);
                Press(workspace, Beside<MgToggle>("Latch"));
                Assert.DoesNotContain(panel.GetComponentsInChildren<MgText>(), x => x.text == "Turns");

                // Two items are added to the list, the second's field is typed (taken as the first
                // item is removed by its row's remove button, the rows standing in order from the
                // top), and the list closes from its title.
                Press(workspace, Beside<MgButton>("Latches"));
                Press(workspace, Beside<MgButton>("Latches"));
                Frame(workspace);
                Press(workspace, In<MgInputField>("Turns", 1));
                KeyboardInput.Type("5", () => Frame(workspace));
                Press(workspace, panel.GetComponentsInChildren<MgButton>().First(x => x.name == "btn_Remove"));
                Assert.Equal(new[] { 5 }, post.Latches.Select(x => x.Turns));
                Press(workspace, Beside<MgToggle>("Latches"));
                Assert.DoesNotContain(panel.GetComponentsInChildren<MgText>(), x => x.text == "Turns");
            });
        }

        // A list's item moved to the place where it stands keeps its place in the list.
        [Fact]
        public void AListItemMovedToItsOwnPlaceStaysInTheList()
        {
            var workspace = InstallWorkspace();
            ModestTree.Mellevo.PropertiesTester.PropertiesSettingsInstaller.InstallFromResource(workspace);
            PropertiesTabInstaller.Install(workspace);
            workspace.Bind<IUserComplexityProvider>().To<DummyComplexityProvider>().AsSingle();
            var hinges = new List<Hinge> { new Hinge(), new Hinge() };
            var list = workspace.Resolve<ContextSpawner>().SpawnForValue(hinges, false);
            var property = workspace.Resolve<EditPropertySpawner>().SpawnProperty("Hinges", "Hinges", list, null);
            var editor = workspace.Resolve<PropertyEditorSpawner>().SpawnEditorExplicit<ListPropertyEditor>(property, new GameObject("Properties").transform);

            editor.MoveElement(1, 1);

            Assert.Equal(hinges, (List<Hinge>)list.Value);
        }

        // An object moved by other means than the gizmo (dragged with ctrl held) is told to the
        // gizmo's listeners at its new place.
        [Fact]
        public void AnObjectMovedOutsideTheGizmoIsToldAtItsNewPlace()
        {
            var workspace = InstallWorkspace();
            ContextsInstaller.Install(workspace);
            workspace.BindMemoryPool<TransformContext, TransformContext.Pool>();
            workspace.BindMemoryPool<TransformContextData, TransformContextData.Pool>();
            var place = workspace.Resolve<ContextSpawner>().SpawnForValue(Vector3.zero, false);
            var door = workspace.Resolve<TransformContext.Pool>().Spawn(null, place, null, null);
            var gizmo = workspace.Resolve<TransformContextData.Pool>().Spawn(new[] { door });
            var told = new List<Vector3>();
            gizmo.ValueChangeStream.Subscribe(_ => told.Add(gizmo.Position));

            place.Value = new Vector3(1, 2, 3);

            Assert.Equal(new[] { new Vector3(1, 2, 3) }, told);
        }

        public class Shutter
        {
            [EditProperty, EditHint("Min", "(1, 2)"), EditHint("Max", "(8, 9)")]
            public IntVector2 Slats;
        }

        [Fact]
        public void AWholeNumberVectorsFieldsKeepTheirTypedComponentsWithinItsMinAndMax()
        {
            var shutter = new Shutter { Slats = new IntVector2(4, 4) };
            WithPropertiesTab(_ => shutter, (workspace, panel) =>
            {
                MgInputField Input(string name) => panel.GetComponentsInChildren<MgUiControl>().Single(x => x.name == name).GetComponentInChildren<MgInputField>();
                // Each component is typed into its own field, taken when the field loses focus.
                Press(workspace, Input("InputX"));
                KeyboardInput.Type("20", () => Frame(workspace));
                Press(workspace, Input("InputY"));
                KeyboardInput.Type("0", () => Frame(workspace));
                Press(workspace, Input("InputX"));
                Assert.Equal(new IntVector2(8, 2), shutter.Slats);
            });
        }

        [Fact]
        public async Task TheFileBrowserOpensFromTheWorkspaceOnTheProjectFolderAndGivesTheTypedFile()
        {
            var project = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(project, "Scripts"));
            File.WriteAllText(Path.Combine(project, "notes.txt"), "first lesson");
            File.WriteAllText(Path.Combine(project, "Scripts", "door.txt"), "opens");
            var workspace = InstallPipelineWorkspace(project);
            var pipeline = workspace.Resolve<PipelineWrapper>();
            var context = SynchronizationContext.Current;
            // The workspace's kernel starts its services before its frames.
            workspace.Resolve<InitializableManager>().Initialize();
            OnScreen(workspace, workspace.Resolve<WindowStack>());
            MgList list = null;
            try
            {
                await pipeline.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);

                // The pipeline asks for a file to open, in a frame of the player loop (whose context
                // its answer comes back in): the file browser shows the project's root. Asked
                // again, it opens again.
                for (var time = 0; time < 2; time++)
                {
                    Frame(workspace);
                    var opening = workspace.Resolve<PipelinePromptUtil>().OpenProjectFile(
                        new PipelineLog(), CancellationToken.None, "Open", null, null);
                    list = UnityEngine.Object.FindObjectsOfType<MgList>().Single(x => x.name == "FileList");
                    var rows = list.Rows;
                    FileBrowserPopup.FileBrowserEntry Entry(IMgListRowModel row) => ((FileBrowserPopup.RowController)row.Tags.MainTag).FileEntry;
                    Assert.Equal(new[] { "Scripts", "notes.txt" }, rows.Select(x => Entry(x).FileName));

                    // The window manager lays the popup out on the screen; a double click on the
                    // folder's row enters it, and the containing folder button goes back up.
                    Frame(workspace);
                    var scripts = (Component)rows.Single(x => Entry(x).FileName == "Scripts").View.Root;
                    Press(workspace, scripts);
                    MouseInput.Click(scripts, () => Frame(workspace));
                    Frame(workspace);
                    Assert.Equal(new[] { @"Scripts\door.txt" }, list.Rows.Select(x => Entry(x).ProjectPath));
                    Press(workspace, list.transform.root.GetComponentsInChildren<MgButton>().Single(x => x.name == "ContainingFolderButtonPH"));
                    Frame(workspace);
                    Press(workspace, list.transform.root.GetComponentsInChildren<MgInputField>().Single(x => x.name == "FilenameInput"));
                    // Return takes the typed name (a click elsewhere would first close the name's
                    // autocomplete list).
                    KeyboardInput.Type("notes.txt\n", () => Frame(workspace));

                    // The answer comes back in the frames.
                    MultiplayerTests.Frames(() => opening.IsCompleted, () => Frame(workspace));
                    Assert.True(opening.IsCompleted);
                    Assert.Equal("notes.txt", opening.Result.LocalPath);
                }
            }
            finally
            {
                // The popup's body goes under its window when the window manager lays it out.
                if (list != null)
                {
                    UnityEngine.Object.Destroy(list.transform.root.gameObject);
                }
                pipeline.Dispose();
                // The frames took this thread's synchronization context.
                SynchronizationContext.SetSynchronizationContext(context);
                Directory.Delete(project, true);
                Directory.Delete(project + "-temp", true);
            }
        }

        [Fact]
        public async Task AFileConvertedIntoAFolderChosenInTheFileBrowserIsWrittenThereWithItsMeta()
        {
            var project = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(project, "Converted"));
            var workspace = InstallPipelineWorkspace(project);
            var pipeline = workspace.Resolve<PipelineWrapper>();
            pipeline.Facade.MetaUtil.SerializeToXml("Value", PipelinePlatforms.Pc).Save(Path.Combine(project, "fleet.platforms"));
            var context = SynchronizationContext.Current;
            workspace.Resolve<InitializableManager>().Initialize();
            OnScreen(workspace, workspace.Resolve<WindowStack>());
            MgList list = null;
            try
            {
                await pipeline.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                var fleet = pipeline.MetaRoot.FindPath("fleet.platforms");

                // The file's Convert To command asks for its folder in the file browser, where the
                // user clicks the Converted folder's row and Select.
                Frame(workspace);
                var convert = pipeline.Facade.GetCommands(new[] { fleet }, PipelinePlatforms.Pc)
                    .Single(x => x.Binding.DisplayName == "Convert To/.platforms")
                    .RunCommand(new PipelineLog(), CancellationToken.None);
                Assert.True(MultiplayerTests.Frames(() => (list = UnityEngine.Object.FindObjectsOfType<MgList>().SingleOrDefault(x => x.name == "FileList")) != null,
                    () => Frame(workspace)));
                Frame(workspace);
                Press(workspace, (Component)list.Rows.Single(x => ((FileBrowserPopup.RowController)x.Tags.MainTag).FileEntry.FileName == "Converted").View.Root);
                Press(workspace, list.transform.root.GetComponentsInChildren<MgButton>().Single(x => x.name == "SaveButton"));
                MultiplayerTests.Frames(() => convert.IsCompleted, () => Frame(workspace));

                Assert.True(convert.IsCompletedSuccessfully);
                Assert.True(File.Exists(Path.Combine(project, "Converted", "fleet.platforms")));
                Assert.True(File.Exists(Path.Combine(project, "Converted", "fleet.platforms.mtmeta")));
            }
            finally
            {
                if (list != null)
                {
                    UnityEngine.Object.Destroy(list.transform.root.gameObject);
                }
                pipeline.Dispose();
                SynchronizationContext.SetSynchronizationContext(context);
                Directory.Delete(project, true);
                Directory.Delete(project + "-temp", true);
            }
        }

        [Fact]
        public void AnAssetIsPickedFromTheAssetSelectionPopupByClickingItsTreeRow()
        {
            var workspace = InstallWorkspace();
            workspace.Resolve<InitializableManager>().Initialize();
            OnScreen(workspace, workspace.Resolve<WindowStack>());
            var door = new object();
            var window = new object();
            var picked = new List<object>();
            try
            {
                // A caller asks for an asset through the handler, fills the popup's tree and closes
                // the popup on its answer. Asked again, it opens again.
                for (var time = 0; time < 2; time++)
                {
                    var popup = workspace.Resolve<AssetSelectionPopupHandler>().ShowTreeListSelectionPopup();
                    popup.ResultStream.Subscribe(asset => { picked.Add(asset); popup.Close(true); });
                    popup.AddAssetToTreeList(null, door, "Door");
                    popup.AddAssetToTreeList(null, window, "Window");
                    var tree = (MgTreeList)popup.PopupBody.GetComponentsInChildren<IMgTreeList>().Single();

                    // The window manager lays the popup out, and the tree shows its rows in the next frame.
                    Frame(workspace);
                    Frame(workspace);
                    // The user types a filter, which hides the window's row, and clicks the door's
                    // row, on its label.
                    Press(workspace, popup.PopupBody.GetComponentsInChildren<MgInputField>().Single(x => x.name == "inp_Input"));
                    KeyboardInput.Type("Door", () => Frame(workspace));
                    Assert.False(tree.Rows.Single(x => ((AssetSelectionPopup.AssetTreeRowModel)x.Tags.MainTag).Asset == window).IsVisible);
                    var row = tree.Rows.Single(x => ((AssetSelectionPopup.AssetTreeRowModel)x.Tags.MainTag).Asset == door);
                    Press(workspace, row.View.Registry.Get<MgText>("txt_label2"));
                    Press(workspace, popup.PopupBody.GetComponentsInChildren<MgButton>().Single(x => x.name == "SelectButton"));
                    Frame(workspace);
                }

                Assert.Equal(new[] { door, door }, picked);
            }
            finally
            {
                UnityEngine.Object.Destroy(workspace.ResolveId<MgCanvas>("WindowCanvas").gameObject);
            }
        }
    }
}
