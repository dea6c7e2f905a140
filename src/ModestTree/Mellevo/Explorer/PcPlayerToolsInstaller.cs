/*
 * Builds the PC tool set. It installs the shared tool handlers first, then adds free grab and the
 * standalone group-teleport and beacon handlers.
 */
using Zenject;
using ModestTree;
using UnityEngine;
using ModestTree.DorriZa;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
	public class PcPlayerToolsInstaller : Installer<PcPlayerToolsInstaller>
	{
		public override void InstallBindings()
		{
            // The base handlers go into the same container, so the three handlers below sit beside
            // them rather than replacing them.
            Installer<PlayerToolsBaseInstaller>.Install(Container);

			Container.BindInterfacesAndSelfTo<FreeGrabToolHandler>().AsSingle();
			Container.BindInterfacesAndSelfTo<StandaloneGroupTeleportToolHandler>().AsSingle();
			Container.BindInterfacesAndSelfTo<StandaloneBeaconToolHandler>().AsSingle();
        }
    }
}
