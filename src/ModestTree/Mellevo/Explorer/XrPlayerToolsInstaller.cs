/*
 * Adds the XR free grab, beacon and group teleport tool handlers on top of the shared base player
 * tools, with one instance of each per container.
 */
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class XrPlayerToolsInstaller : Installer<XrPlayerToolsInstaller>
	{
		public override void InstallBindings()
		{
			PlayerToolsBaseInstaller.Install(Container);

			Container.BindInterfacesAndSelfTo<XrFreeGrabToolHandler>().AsSingle();
			Container.BindInterfacesAndSelfTo<XrBeaconToolHandler>().AsSingle();
			Container.BindInterfacesAndSelfTo<XrGroupTeleportHandler>().AsSingle();
		}
	}
}
