/*
 * Installer that binds a single ExplorerPlayerMockSceneLoader under its interfaces and itself.
 * That loader implements ISceneLoader with empty methods, so load requests do nothing and
 * completion callbacks are never invoked.
 */
using System;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerMockSceneLoaderInstaller : Installer<ExplorerPlayerMockSceneLoaderInstaller>
	{
		public override void InstallBindings()
		{
			Container.BindInterfacesAndSelfTo<ExplorerPlayerMockSceneLoader>().AsSingle();
		}
	}

	public class ExplorerPlayerMockSceneLoader : ISceneLoader
	{
		public void LoadFrontend(bool resetUser = false, bool resetProject = false, Action completeCallback = null) { }
		public void LoadPlayer(SceneLoadTypes loadType, System.Guid lessonAssetKey, Action completeCallback = null) { }
	}
}
