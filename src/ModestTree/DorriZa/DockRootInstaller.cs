/*
 * Registers the docking system's handlers, registries, node and tab factories, and serializers
 * with the Zenject container. Many factories are limited with WhenInjectedInto, so only the one
 * consumer named in the binding can resolve them. InstallBindings finishes by calling the
 * placeholder-window and serializer helpers. The static BindWindowFactory is for other installers
 * that add a window type.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.DorriZa
{
    public class DockRootInstaller : Installer<DockRootInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesTo<DragCursorHandler>().AsSingle();
            Container.BindInterfacesTo<TabClickHandler>().AsSingle();
            // One shared DockRoot instance is resolved both as itself and as an IInitializable, so
            // Zenject initializes the same object that others inject.
            Container.Bind(typeof(IInitializable), typeof(DockRoot)).To<DockRoot>().AsSingle();
            // Only DockRoot can receive the PinnWindowManager; any other class that asks for one
            // will not get this binding.
            Container.Bind<PinnWindowManager>().AsSingle().WhenInjectedInto<DockRoot>();
            Container.Bind<DockSplitterFactory>().AsSingle();
            Container.Bind<DockSplitterHelper>().AsSingle();
            Container.BindInterfacesTo<TabDragHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<TabButtonRegistry>().AsSingle();
            // TabButtonRegistry gets int.MinValue, the extreme end of the disposable ordering,
            // which fixes where it is disposed relative to every other disposable.
            // TabGroupRegistry below gets the same value.
            Container.BindDisposableExecutionOrder<TabButtonRegistry>(int.MinValue);
            Container.Bind<ContextMenuHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<TabGroupRegistry>().AsSingle();
            Container.BindDisposableExecutionOrder<TabGroupRegistry>(int.MinValue);
            // Only TabGroupRegistry can create TabGroups, so its Alloc is the one route that also
            // tracks them. Likewise, only TabGroup can create its TabGroupView.
            Container.BindFactory<TabGroupTypes, TabGroup, TabGroup.Factory>().WhenInjectedInto<TabGroupRegistry>();
            Container.BindFactory<TabGroupTypes, TabGroupView, TabGroupView.Factory>().WhenInjectedInto<TabGroup>();
            Container.Bind<WindowMenu>().AsSingle();
            Container.Bind<WindowMenuBuilderFromPath>().AsSingle();
            Container.Bind<WindowMenuBuilder>().AsSingle();
            Container.Bind<DockNodeFactory>().AsSingle();
            Container.Bind<TabAddMenuHandler>().AsSingle();
            Container.Bind<DockTabFactory>().AsSingle();
            // The five dock node factories can be injected only into DockNodeFactory, so other
            // classes build nodes through it.
            Container.BindFactory<DockTabGroup, DockTabGroup.Factory>().WhenInjectedInto<DockNodeFactory>();
            // The tab group border panel UI factory is visible only to DockTabGroup.
            Container.BindUiFactory("WindowDockDecorations@TabGroupBorder_Panel").WhenInjectedInto<DockTabGroup>();
            Container.BindFactory<DockHorizontalSpan, DockHorizontalSpan.Factory>().WhenInjectedInto<DockNodeFactory>();
            Container.BindFactory<DockVerticalFlow, DockVerticalFlow.Factory>().WhenInjectedInto<DockNodeFactory>();
            Container.BindFactory<DockVerticalSpan, DockVerticalSpan.Factory>().WhenInjectedInto<DockNodeFactory>();
            Container.BindFactory<DockHorizontalFlow, DockHorizontalFlow.Factory>().WhenInjectedInto<DockNodeFactory>();
            InstallPlaceholderWindowFactory();
            InstallSerializers();
        }

        void InstallSerializers()
        {
            // Each serializer is registered under a type name and a numeric id, and each line in
            // this list uses a different number.
            Container.InstallSerializer<PlaceholderWindow, PlaceholderWindowSerializer>("PlaceholderWindow", 891533003);
            Container.InstallSerializer<DockHorizontalSpan, DockHorizontalSpanSerializer>("DockHorizontalSpan", 452121468);
            Container.InstallSerializer<DockVerticalSpan, DockVericalSpanSerializer>("DockVerticalSpan", 785407845);
            Container.InstallSerializer<DockHorizontalFlow, DockHorizontalFlowSerializer>("DockHorizontalFlow", 743640155);
            Container.InstallSerializer<DockVerticalFlow, DockVericalFlowSerializer>("DockVerticalFlow", 798502123);
            Container.InstallSerializer<DockTabGroup, DockTabGroupSerializer>("DockTabGroup", 134565750);
            Container.InstallSerializer<DockNode, DockNodeSerializer>("DockNode", 569874123);
            // The nested PinnedWindow type is named with its outer class prefix,
            // "DockRoot.PinnedWindow".
            Container.InstallSerializer<PinnWindowManager.PinnedWindow, PinnedWindowSerializer>("DockRoot.PinnedWindow",135446687);
            Container.InstallSerializer<DockRoot, DockRootSerializer>("DockRoot", 698752012);
            Container.InstallSerializer<IWindow, WindowSerializer>("IWindow", 449574177);
        }

        void InstallPlaceholderWindowFactory()
        {
            Container.BindUiFactory("PlaceholderWindow@Content").WhenInjectedInto<PlaceholderWindow>();
            // A PlaceholderWindow is created from a string and a Color; its content UI comes from
            // the factory bound just above.
            Container.BindFactory<string, UnityEngine.Color, PlaceholderWindow, PlaceholderWindow.Factory>();
        }

        /// <summary>
        /// Binds a window's id and title as a pair that only DockTabFactory can inject. It then
        /// returns an unfinished IFactory&lt;IWindow&gt; binding tagged with windowId, and the
        /// caller must complete it with a concrete window type.
        /// </summary>
        public static FactoryToChoiceBinder<IWindow> BindWindowFactory(DiContainer container, string windowId, string windowTitle)
        {
            container.BindInstance(ValuePair.New(windowId, windowTitle)).WhenInjectedInto<DockTabFactory>();
            return container.BindIFactory<IWindow>().WithId(windowId);
        }
    }
}
