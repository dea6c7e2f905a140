/*
 * Loads either the frontend scene or the player scene through LoadingSceneLoader. LoadFrontend may
 * first set login and lesson prompt flags on the shared scene settings. LoadPlayer stores the
 * lesson key, then passes AddBindings as the binding callback, so the key is bound only for
 * ExplorerPlayerManager in the loaded scene's container.
 */
using System;
using ModestTree.Mellevo;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerMainSceneLoader : ISceneLoader
	{
		readonly LoadingPopupController _popupController;
		readonly LoadingSceneLoader _sceneLoader;
		Guid _lessonAssetKey;

		public ExplorerPlayerMainSceneLoader(LoadingPopupController popupController, LoadingSceneLoader sceneLoader)
		{
			_popupController = popupController;
			_sceneLoader = sceneLoader;
		}

		public void LoadFrontend(bool resetUser = false, bool resetProject = false, Action completeCallback = null)
		{
			var sceneSettings = ProductSceneSettings.GetSceneSettings();
			if (resetUser)
				sceneSettings.Frontend.PromptForLogin = true;
			if (resetProject)
				sceneSettings.Frontend.PromptForLesson = true;

			_sceneLoader.LoadScene("ExplorerPlayerFrontend", null, false, false, completeCallback);
		}

		public void LoadPlayer(SceneLoadTypes loadType, Guid lessonAssetKey, Action completeCallback = null)
		{
			// Stored before LoadScene because AddBindings reads this field rather than taking the
			// key as an argument.
			_lessonAssetKey = lessonAssetKey;
			_sceneLoader.LoadScene("ExplorerPlayer", AddBindings, true, true, completeCallback);
		}

		private void AddBindings(DiContainer container)
		{
			container.BindInstance(_lessonAssetKey).WhenInjectedInto<ExplorerPlayerManager>();
		}
	}
}
