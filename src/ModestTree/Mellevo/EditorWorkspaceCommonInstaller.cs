/*
 * Registers the editor workspace's shared services into one Zenject container from a
 * ScriptableObject asset, so its prefab fields are filled in the asset itself. It declares six
 * gizmo command signals, hands common, gizmo, dock and undo setup to other installers, and binds
 * its own singles, memory pools and cached scene objects. Status bar text can travel through
 * StatusBarMessageSignal, which is routed to the one StatusBar.
 */
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.DorriZa;
using ModestTree.Common;
using Zenject;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UniRx;
using static ModestTree.Mellevo.EditorCommonCommands.Gizmos;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Editor workspace bindings: gizmo command signals, shared installers, pools, window canvas,
    /// docking, undo, status bar and popups.
    /// </summary>
    public class EditorWorkspaceCommonInstaller : ScriptableObjectInstaller<EditorWorkspaceCommonInstaller>
    {
        /// <summary>
        /// Assigned in the serialized asset; the WindowCanvas binding instantiates this prefab.
        /// </summary>
        [SerializeField]
        MgCanvas _canvasPrefab = null;

        [SerializeField]
        GameObject _gizmoDecoratorViewPrefab = null;

        public override void InstallBindings()
        {
            // These types come from the static import of EditorCommonCommands.Gizmos, so each
            // gizmo command gets its own signal.
            Container.DeclareSignalOld<Scale>();
            Container.DeclareSignalOld<Rotate>();
            Container.DeclareSignalOld<Translate>();
            Container.DeclareSignalOld<Pivot>();
            Container.DeclareSignalOld<Local>();
            Container.DeclareSignalOld<Focus>();

            MellevoCommonInstaller.Install(Container);
            Gizmo3dSystemInstaller.Install(Container);

            Container.Bind<SelectionManager>().AsSingle();

            //
            // Pools
            //
            Container.BindMemoryPool<UiTreeListSelectableRowController, UiTreeListSelectableRowController.Pool>();
            Container.BindMemoryPool<UiTreeListSelectableController, UiTreeListSelectableController.Pool>();

            // AsCached gives one cache root object per container.
            Container.Bind<Transform>().WithId("MemoryPoolCacheRoot").FromNewComponentOnNewGameObject()
                .WithGameObjectName("MemoryPoolCache").AsCached();

            // AsCached with an id gives one canvas per container, built from the prefab when first
            // resolved.
            Container.Bind<MgCanvas>().WithId("WindowCanvas")
                .FromComponentInNewPrefab(_canvasPrefab).AsCached();

            // Window Dock root
            DockRootInstaller.Install(Container);

            // Bound only by its interfaces, so code reaches this handler through those interfaces
            // and not by its class.
            Container.BindInterfacesTo<StatusBarUndoRedoMessageHandler>().AsSingle();
            UndoInstaller.Install(Container);

            Container.Bind<StatusBar>().AsSingle();
            Container.DeclareSignal<StatusBarMessageSignal>();
            // Status bar messages can be sent as signals with no direct reference to StatusBar.
            Container.BindSignal<StatusBarMessageSignal>().ToMethod<StatusBar>((o, x) => o.Post(x.Message)).FromResolve();
            Container.Bind<ICommonPopupHandler>().To<CommonPopupHandler>().AsSingle();

            Container.Bind<WindowLayoutSerializationHelper>().AsSingle();
        }
    }
}
