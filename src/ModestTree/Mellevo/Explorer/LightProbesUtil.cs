/*
 * Clears the global light probe data. It creates an empty temporary scene and makes it active,
 * sets LightmapSettings.lightProbes to null, restores the previous active scene and then unloads
 * the temporary one. A one-slot semaphore makes concurrent calls run one after another.
 */
using ModestTree;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModestTree.Mellevo.Explorer
{
	public class LightProbesUtil
	{
		// guards LightmapSettings.lightProbes usage
		static readonly SemaphoreSlim _lightCleaningSemaphore = new SemaphoreSlim(1, 1);

		public static async Task ClearLightProbes()
		{
			// Only one caller at a time gets past this point, so two cleanups never overlap their
			// scene switches.
			await _lightCleaningSemaphore.WaitAsync();

			try
			{
				Log.Warn("Cleaning up all the light probes in the scenes.\nThis requires asset manager to invalidate scenes caches that use real time lighting information");

				var originalScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();

				var tmpScene = UnityEngine.SceneManagement.SceneManager.CreateScene("LightProbeCleanup");
				UnityEngine.SceneManagement.SceneManager.SetActiveScene(tmpScene);

				LightmapSettings.lightProbes = null;

				UnityEngine.SceneManagement.SceneManager.SetActiveScene(originalScene);

				// unload the tmp scene
				await UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(tmpScene, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
			}
			finally
			{
				// Released in finally, so a cleanup that throws does not block later callers.
				_lightCleaningSemaphore.Release();
			}
		}
	}
}
