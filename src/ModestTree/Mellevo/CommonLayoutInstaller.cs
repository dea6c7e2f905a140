/*
 * Binds the status bar and ribbon windows as view and controller pairs, each view building its UI
 * from a fixed key, together with the initializer for the common window layout.
 */
using ModestTree;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonLayoutInstaller : Installer<CommonLayoutInstaller>
    {
        public override void InstallBindings()
        {
            // The view is bound both as itself and as IInitializable, so the container calls its
            // Initialize.
            Container.Bind(typeof(StatusBarWindowView), typeof(IInitializable)).To<StatusBarWindowView>().AsSingle();
            Container.BindInterfacesAndSelfTo<StatusBarWindowController>().AsSingle();
            Container.BindUiFactory("TitleBarAndStatusBar@Status_Bar").WhenInjectedInto<StatusBarWindowView>();

            Container.Bind(typeof(RibbonWindowView), typeof(IInitializable)).To<RibbonWindowView>().AsSingle();
            Container.BindInterfacesAndSelfTo<RibbonWindowController>().AsSingle();
            Container.BindUiFactory("ModestRibbon@Ribbon_Root").WhenInjectedInto<RibbonWindowView>();

            // An order of -2 runs the ribbon view's Initialize before initializables at the
            // default order of 0.
            Container.BindExecutionOrder<RibbonWindowView>(-2);

            Container.BindInterfacesAndSelfTo<CommonWindowLayoutInitializer>().AsSingle();
        }
    }
}
