/*
 * Turns a critical error into a switch to the critical error scene. Initialize subscribes to the
 * error stream and ties the subscription to this handler through AddTo. Each error first frees
 * memory. It then disconnects the explorer and voice clients if the explorer is connected, and
 * finally loads the scene with bindings that carry the error text.
 */
using System;
using ModestTree;
using ModestTree.Common;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerCriticalErrorHandler : DisposableCollectorBase, IInitializable
	{
		readonly CriticalErrorHandler _criticalErrorHandler;
		readonly ICriticalSceneBinder _criticalSceneBinder;
		readonly LoadingSceneLoader _loadingSceneLoader;
		readonly LowMemoryHandler _lowMemoryHandler;
		readonly ExplorerClient _explorerClient;
		readonly IAssetManager _assetManager;
		readonly IVoipClient _voipClient;

		public ExplorerPlayerCriticalErrorHandler(
			CriticalErrorHandler criticalErrorHandler
			, ICriticalSceneBinder criticalSceneBinder
			, LoadingSceneLoader loadingSceneLoader
			, LowMemoryHandler lowMemoryHandler
			, ExplorerClient explorerClient
			, [InjectOptional] IAssetManager assetManager
			, IVoipClient voipClient)
		{
			_criticalErrorHandler = criticalErrorHandler;
			_criticalSceneBinder = criticalSceneBinder;
			_loadingSceneLoader = loadingSceneLoader;
			_lowMemoryHandler = lowMemoryHandler;
			_explorerClient = explorerClient;

			_assetManager = assetManager;
			_voipClient = voipClient;
		}

		public void Initialize()
		{
			// Subscribing here rather than in the constructor means errors are handled only after
			// Zenject has initialized this object.
			_criticalErrorHandler.CriticalErrorTriggeredStream.Subscribe(OnCriticalErrorTriggered).AddTo(this);
		}

		void OnCriticalErrorTriggered(string error)
		{
			Cleanup();
			
			// Voice is disconnected only when the explorer client is connected; otherwise both
			// disconnect calls are skipped.
			if (_explorerClient.IsConnected.Value)
			{
				_explorerClient.Disconnect("Disconnecting");
				_voipClient.Disconnect();
			}
			
			LoadCriticalErrorScene(error);
		}

		void Cleanup()
		{
			if (_assetManager != null)
				_assetManager.UnloadUnused();
			UnityEngine.Resources.UnloadUnusedAssets();
			System.GC.Collect();
			// Logs Unity's allocated, reserved and unused reserved memory after cleanup. The "n"
			// format adds group separators to the byte counts.
			Log.Warn("Memory After basic cleanup: '{0}' B of '{1}' B used. '{2}' B Remaining.",
					UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong().ToString("n"),
					UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong().ToString("n"),
					UnityEngine.Profiling.Profiler.GetTotalUnusedReservedMemoryLong().ToString("n"));
			Log.Warn("System.GC Memory Values After Collect: '{0}' B", System.GC.GetTotalMemory(false).ToString("n"));
		}
		
		void LoadCriticalErrorScene(string error)
		{
			// The callback receives the new scene's container and binds the error text into it.
			_loadingSceneLoader.LoadScene("CriticalErrorScene", container => 
			{
				AddErrorBindings(error, container);
			}, false, false, null);
		}

		void AddErrorBindings(string error, DiContainer container)
		{
			_criticalSceneBinder.ApplyBindings(
				container,
				error,
				true,
				false,
				false);
		}
	}
}
