using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using Zenject;
using Xunit;
using Application = UnityEngine.Application;
using PlayerLoop = UnityEngine.PlayerLoop;
using ScriptableObject = UnityEngine.ScriptableObject;

namespace Mellevo.Tests
{
    public class EditorTests
    {
        // The editor product's document: it has unsaved changes and no file yet.
        class UnsavedLesson : IFileDialogImpl
        {
            public readonly List<string> SavedAs = new List<string>();

            public bool CheckIsChanged() => SavedAs.Count == 0;
            public List<string> AllowedOpenExtensions => new List<string> { ".lesson" };
            public Guid? MainFileId => null;
            public string MainFileExtension => ".lesson";
            public Task NewAsync() => Task.CompletedTask;
            public Task SaveAsync() => Task.CompletedTask;
            public Task SaveAsAsync(string projectPath) { SavedAs.Add(projectPath); return Task.CompletedTask; }
            public Task OpenAsync(string fileKey) => Task.CompletedTask;
            public Task<string> SelectOpenAsync() => Task.FromResult<string>(null);
            public Task<string> SelectSaveAsync() => Task.FromResult("Lessons/First");
        }

        // The user: answers the first choice ("Save") to every question.
        class UserWhoSaves : DispatchProxy
        {
            public static readonly List<string> Asked = new List<string>();

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                Asked.Add((string)args[1]);
                return Task.FromResult(0);
            }
        }

        class ProjectWideServices : ScriptableObjectInstaller
        {
            public override void InstallBindings()
            {
                CommonGlobalInstaller.InstallFromResource(Container);
                AsyncProcessorInstaller.Install(Container);
                SignalBusInstaller.Install(Container);
            }
        }

        [Fact]
        public void QuittingWithUnsavedChangesAsksSavesThroughTheSaveDialogAndThenQuits()
        {
            ProjectContext.DefaultScriptableObjectInstallers.Clear();
            ProjectContext.DefaultScriptableObjectInstallers.Add(ScriptableObject.CreateInstance<ProjectWideServices>());
            var quits = 0;
            Action quitting = () => quits++;
            Application.quitting += quitting;
            var context = SynchronizationContext.Current;
            try
            {
                var editor = ProjectContext.Instance.Container.CreateSubContainer();
                SignalBusInstaller.Install(editor);
                var lesson = new UnsavedLesson();
                editor.Bind<IFileDialogImpl>().FromInstance(lesson);
                editor.BindInstance(DispatchProxy.Create<ICommonPopupHandler, UserWhoSaves>());
                CommonFileMenuInstaller.Install(editor, "FileMenu");
                editor.ResolveRoots();

                // The user quits in a frame, as on the engine's main thread: the prompt's steps go on
                // in the later frames (else on any thread, beside this one's frames).
                PlayerLoop.RunFrame();
                Application.Quit();
                for (var frame = 0; frame < 2000 && quits == 0; frame++)
                {
                    PlayerLoop.RunFrame();
                    Thread.Sleep(1);
                }

                Assert.Equal(new[] { "Do you want to save changes?" }, UserWhoSaves.Asked);
                Assert.Equal(new[] { "Lessons/First.lesson" }, lesson.SavedAs);
                Assert.Equal(1, quits);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
                Application.quitting -= quitting;
                if (ProjectContext.HasInstance)
                {
                    UnityEngine.Object.DestroyImmediate(ProjectContext.Instance.gameObject);
                }
                ProjectContext.DefaultScriptableObjectInstallers.Clear();
            }
        }

        [Fact]
        public void TheGizmoSettingsTheUserChoseAreKeptForTheNextSession()
        {
            UnityEngine.PlayerPrefs.DeleteKey("GizmoHandlerModel");
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            UnitySerializationInstaller.Install(container);
            container.BindInstance(new Gizmo3dSystemInstaller.Settings());
            Gizmo3dSystemInstaller.Install(container);

            var session = container.Instantiate<Gizmo3dUserSettingsSaveAndLoader>();
            session.Model.Mode = Gizmo3dModes.Rotate;
            session.Model.AngleSnap = true;
            session.Model.AngleSnapValue = 5f;
            session.Dispose();

            var next = container.Instantiate<Gizmo3dUserSettingsSaveAndLoader>().Model;
            Assert.Equal(Gizmo3dModes.Rotate, next.Mode);
            Assert.True(next.AngleSnap);
            Assert.Equal(5f, next.AngleSnapValue);
        }

        [Fact]
        public void TheEditorsCommandLineOptionsTakeTheProjectServerAndRoom()
        {
            // The switches are read as the editor's parser reads them: names in any case.
            var options = new TalsalioCommandLineOptions();
            var parser = new CommandLine.CommandLineParser(new CommandLineParserSettings { CaseSensitive = false });

            Assert.True(parser.ParseArguments(
                new[] { "-p", "Lessons", "--APIURL", "http://127.0.0.1:5000", "--room", "R1", "-u", "ada" }, options));

            Assert.Equal("Lessons", options.Project);
            Assert.Equal("http://127.0.0.1:5000", options.APIUrl);
            Assert.Equal("R1", options.Room);
            Assert.Equal("ada", options.Username);
        }

        public class Door
        {
            public int Width { get; set; }
        }

        // The property controls' layout as the exporter writes it: a background and a text field in
        // its content panel.
        sealed class PropertyControls : ModestTree.Util.IUiResourceLoader
        {
            public UnityEngine.Sprite LoadSprite(string path) =>
                UnityEngine.Sprite.Create(new UnityEngine.Texture2D(1, 1), new UnityEngine.Rect(0, 0, 1, 1), UnityEngine.Vector2.zero);
            public UnityEngine.Texture2D LoadTexture2D(string path) => null;
            public string LoadJson(string path) => path != "UiExports/propertycontrols/string/Layout" ? null
                : @"{ ""Name"": ""String"", ""GlobalId"": ""String"", ""Type"": ""panel"", ""Width"": 200, ""Height"": 20, ""Items"": [
                    { ""Name"": ""Background"", ""Id"": ""Background"", ""Type"": ""image"", ""Width"": 200, ""Height"": 20, ""Properties"": { ""resourcename"": ""white"" } },
                    { ""Name"": ""Content"", ""Id"": ""Content"", ""Type"": ""panel"", ""Width"": 200, ""Height"": 20, ""Items"": [
                        { ""Name"": ""Input"", ""Id"": ""inputfield_input"", ""Type"": ""inputfield"", ""Width"": 200, ""Height"": 20 } ] } ] }";
        }

        [Fact]
        public void ThePropertiesTabShowsAnIntPropertyOfTheObjectInAnIntEditor()
        {
            var container = new DiContainer();
            SignalBusInstaller.Install(container);
            SerializationInstaller.Install(container);
            // What the editor workspace and the program's global settings install before the tab.
            MellevoCommonInstaller.Install(container);
            container.BindInstance(new ColorSchemeManager.Settings());
            container.Bind<IUiResourceLoader>().FromInstance(new PropertyControls());
            UnityUtilInstaller.InstallFromResource(container);
            ModestTree.Dalrelor.MguiInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            UiImporterMguiInstaller.Install(container);
            PropertiesTabInstaller.Install(container);

            var door = new Door { Width = 4 };
            var context = container.Resolve<ContextSpawner>().SpawnForMember(door, "Width", false);
            var property = container.Resolve<EditPropertySpawner>().SpawnProperty("Width", "Width", context, null);
            var editor = container.Resolve<PropertyEditorSpawner>().SpawnEditor(property, null, false, false);

            Assert.IsType<IntPropertyEditor>(editor);
            Assert.Equal("4", editor.RootPanel.GetComponentInChildren<ModestTree.Dalrelor.MgInputField>().text);
        }
    }
}
