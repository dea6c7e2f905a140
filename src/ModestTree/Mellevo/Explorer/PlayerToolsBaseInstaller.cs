/*
 * Registers the icon UI factory and each player tool handler as single instances in the given
 * container. Both the PC installer and any other tool installer that calls this one get the same
 * base set.
 */
using Zenject;
using ModestTree.Util;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Common;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Binds all tool handlers
    /// </summary>
    public class PlayerToolsBaseInstaller : Installer<PlayerToolsBaseInstaller>
    {
        public override void InstallBindings()
        {
            // This is bound by the `ToolListIconFactory` id with no `WhenInjectedInto`, so any
            // class asking for that id gets the `PlayerToolList@Icons` prefab factory.
            Container.BindUiFactory("ToolListIconFactory", "PlayerToolList@Icons");

            // Every handler is bound to itself and its interfaces as one shared instance. Code
            // that injects a list of a common handler interface therefore receives all of them.
            Container.BindInterfacesAndSelfTo<ScreenshotToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<LaserPointerToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<DrawToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<HighlightToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<XRayToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<GlowToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ColorToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<VisibilityToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<BeaconToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<GroupTeleportToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<InteractToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ClearEffectToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<StateActionToolHandler>().AsSingle();
        }
    }
}
