/*
 * Covers three editor pieces: the quit flow of the common file menu, the gizmo settings kept
 * between sessions, and the command-line options. The quit test builds a ProjectContext from a
 * test installer. It then binds a document with unsaved changes, and a popup handler that always
 * gives the first answer, into a sub-container. Finally it runs frames until the program's
 * quitting event fires after the save.
 */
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
            /// <summary>
            /// Records each path passed to SaveAsAsync, in order; its count also drives
            /// CheckIsChanged.
            /// </summary>
            public readonly List<string> SavedAs = new List<string>();

            /// <summary>
            /// The document counts as changed until the first save-as, so one save clears the
            /// unsaved state.
            /// </summary>
            public bool CheckIsChanged() => SavedAs.Count == 0;
            public List<string> AllowedOpenExtensions => new List<string> { ".lesson" };
            public Guid? MainFileId => null;
            public string MainFileExtension => ".lesson";
            public Task NewAsync() => Task.CompletedTask;
            public Task SaveAsync() => Task.CompletedTask;
            public Task SaveAsAsync(string projectPath) { SavedAs.Add(projectPath); return Task.CompletedTask; }
            public Task OpenAsync(string fileKey) => Task.CompletedTask;
            public Task<string> SelectOpenAsync() => Task.FromResult<string>(null);
            /// <summary>
            /// The path comes back without an extension, and the expected saved path shows
            /// MainFileExtension added to it.
            /// </summary>
            public Task<string> SelectSaveAsync() => Task.FromResult("Lessons/First");
        }

        // The user: answers the first choice ("Save") to every question.
        class UserWhoSaves : DispatchProxy
        {
            /// <summary>
            /// This list is static because DispatchProxy.Create makes the instance itself, leaving
            /// no object to read the answers from. The list is never cleared, so it holds every
            /// call in the process.
            /// </summary>
            public static readonly List<string> Asked = new List<string>();

            /// <summary>
            /// Every call on the handler lands here. The second argument is recorded as the
            /// question, and a finished Task&lt;int&gt; holding 0 is returned as the answer.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                Asked.Add((string)args[1]);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// These are the bindings every ProjectContext built during the test gets: the global
        /// common services, the async processor and the signal bus.
        /// </summary>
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
            // ProjectContext.Instance builds itself from the default installers, so clearing them
            // first leaves only this test's bindings.
            ProjectContext.DefaultScriptableObjectInstallers.Clear();
            ProjectContext.DefaultScriptableObjectInstallers.Add(ScriptableObject.CreateInstance<ProjectWideServices>());
            var quits = 0;
            Action quitting = () => quits++;
            Application.quitting += quitting;
            // The context is kept so it can be put back in finally, because running frames may
            // replace the current synchronization context.
            var context = SynchronizationContext.Current;
            try
            {
                // The editor's own container hangs off the project container, so it gets the
                // global services while its own bindings stay local.
                var editor = ProjectContext.Instance.Container.CreateSubContainer();
                SignalBusInstaller.Install(editor);
                var lesson = new UnsavedLesson();
                editor.Bind<IFileDialogImpl>().FromInstance(lesson);
                editor.BindInstance(DispatchProxy.Create<ICommonPopupHandler, UserWhoSaves>());
                CommonFileMenuInstaller.Install(editor, "FileMenu");
                // Resolving the roots creates the file menu's non-lazy objects, so they exist
                // before the quit is requested.
                editor.ResolveRoots();

                // The user quits in a frame, as on the engine's main thread: the prompt's steps go on
                // in the later frames (else on any thread, beside this one's frames).
                PlayerLoop.RunFrame();
                // The quit request starts the prompt. The loop below runs frames until the
                // quitting event has fired or 2000 frames have passed.
                Application.Quit();
                for (var frame = 0; frame < 2000 && quits == 0; frame++)
                {
                    PlayerLoop.RunFrame();
                    Thread.Sleep(1);
                }

                // The checks expect one question, one save to the chosen path with its extension,
                // and exactly one quit.
                Assert.Equal(new[] { "Do you want to save changes?" }, UserWhoSaves.Asked);
                Assert.Equal(new[] { "Lessons/First.lesson" }, lesson.SavedAs);
                Assert.Equal(1, quits);
            }
            finally
            {
                // Undoes every global change so later tests don't inherit it: the context, the
                // event handler, the ProjectContext object and its installer list.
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
            // Removes any model a previous run saved, so the values loaded below can only come
            // from this session.
            UnityEngine.PlayerPrefs.DeleteKey("GizmoHandlerModel");
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            UnitySerializationInstaller.Install(container);
            container.BindInstance(new Gizmo3dSystemInstaller.Settings());
            Gizmo3dSystemInstaller.Install(container);

            // The test relies on disposing a loader to save its model, and on creating a new
            // loader to load it.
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
            // With case sensitivity off, the upper-case --APIURL is still taken, as the editor's
            // parser takes it.
            var parser = new CommandLine.CommandLineParser(new CommandLineParserSettings { CaseSensitive = false });

            Assert.True(parser.ParseArguments(
                new[] { "-p", "Lessons", "--APIURL", "http://127.0.0.1:5000", "--room", "R1", "-u", "ada" }, options));

            // Short and long switches fill the same options object.
            Assert.Equal("Lessons", options.Project);
            Assert.Equal("http://127.0.0.1:5000", options.APIUrl);
            Assert.Equal("R1", options.Room);
            Assert.Equal("ada", options.Username);
        }
    }
}
