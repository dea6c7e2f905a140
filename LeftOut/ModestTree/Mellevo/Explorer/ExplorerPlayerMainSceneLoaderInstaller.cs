/*
 * Zenject installer that binds one shared ExplorerPlayerMainSceneLoader as itself and under all
 * its interfaces, including ISceneLoader.
 */
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerMainSceneLoaderInstaller : Installer<ExplorerPlayerMainSceneLoaderInstaller>
	{
		public override void InstallBindings()
		{
			Container.BindInterfacesAndSelfTo<ExplorerPlayerMainSceneLoader>().AsSingle();
		}
	}
}
