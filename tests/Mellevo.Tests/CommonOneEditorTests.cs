using System.Collections.Generic;
using System.Linq;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneEditorTests
    {
        [Fact]
        public void TheEditorWorkspaceTellsUndoneCommandsAndSignalledMessagesOnItsStatusBar()
        {
            // The editor product's settings asset holds a gizmo control prefab for each style.
            var gizmos = UnityEngine.Resources.Load<MellevoCommonSettingsInstaller>("Installers/MellevoCommonSettingsInstaller").Gizmo3dSystemInstaller;
            gizmos.Prefabs = EnumHelper.Iterate<GizmoStyle>().Select(x => new Gizmo3dSystemInstaller.Settings.ControlInfo
                { Style = x, Prefab = new UnityEngine.GameObject(x + "Control") }).ToList();
            var global = new DiContainer();
            DiContainer workspace;
            try
            {
                // What the editor product's global context installs; the workspace is its child.
                SignalBusInstaller.Install(global);
                CommonGlobalInstaller.InstallFromResource(global);
                // The editor product's localization tables are assets this project does not hold.
                global.Bind<ILocalizer>().To<NullLocalizer>().AsSingle();
                UnityUtilInstaller.InstallFromResource(global);
                ModestTree.Dalrelor.MguiInstaller.InstallFromResource(global);
                UiImporterInstaller.Install(global, null);
                UiImporterMguiInstaller.Install(global);
                global.BindInterfacesAndSelfTo<CursorManager>().AsSingle();
                global.BindInstance(new CursorManager.Settings());
                workspace = global.CreateSubContainer();
                SignalBusInstaller.Install(workspace);
                EditorWorkspaceCommonInstaller.InstallFromResource(workspace);
                workspace.ResolveRoots();
                // Every start-up part the workspace binds is built; the dock root's start needs the
                // editor's exported window layouts (art this project does not hold), so only the status
                // bar's undo teller is started.
                workspace.ResolveAll<IInitializable>().OfType<StatusBarUndoRedoMessageHandler>().Single().Initialize();
            }
            finally
            {
                gizmos.Prefabs.ForEach(x => UnityEngine.Object.DestroyImmediate(x.Prefab));
                gizmos.Prefabs = new List<Gizmo3dSystemInstaller.Settings.ControlInfo>();
            }
            var posted = new List<string>();
            workspace.Resolve<StatusBar>().MessageStream.Subscribe(posted.Add);
            var name = workspace.Resolve<Undoable<string>>();

            using (workspace.Resolve<UndoWrapper>().Start("Rename"))
            {
                name.Value = "Door";
            }
            workspace.Resolve<UndoManager>().Undo();
            workspace.Resolve<SignalBus>().Fire(new StatusBarMessageSignal("Saved"));

            Assert.Equal(new[] { "Rename", "Undid 'Rename'", "Saved" }, posted);
        }
    }
}
