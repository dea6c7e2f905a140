/*
 * Responds to each critical error from the critical error handler by freeing memory, disconnecting
 * from the explorer and voice chat when connected, and loading the critical error scene. Cleanup
 * runs first: it unloads unused assets through the optional asset manager and Unity's Resources,
 * forces a garbage collection and logs profiler memory figures. The scene is loaded without the
 * logo screen and without automatic load completion. Its container gets bindings from the scene
 * binder set up for the explorer, with app quit and the settings popup disabled.
 */
using System;
using UniRx;
using Zenject;
using ModestTree.Common;
using UnityEngine.Profiling;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerCriticalErrorHandler : DisposableCollectorBase, IInitializable
    {
        CriticalErrorHandler _criticalErrorHandler;
        ICriticalSceneBinder _criticalSceneBinder;
        LoadingSceneLoader _loadingSceneLoader;
        LowMemoryHandler _lowMemoryHandler;
        ExplorerClient _explorerClient;
        IAssetManager _assetManager;
        IVoipClient _voipClient;

        public ExplorerPlayerCriticalErrorHandler(
            CriticalErrorHandler criticalErrorHandler,
            ICriticalSceneBinder criticalSceneBinder,
            LoadingSceneLoader loadingSceneLoader,
            LowMemoryHandler lowMemoryHandler,
            ExplorerClient explorerClient,
            [InjectOptional] IAssetManager assetManager,
            IVoipClient voipClient)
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
            // No error is handled until Initialize has run, and the subscription is registered
            // with this object through AddTo.
            _criticalErrorHandler.CriticalErrorTriggeredStream.Subscribe(OnCriticalErrorTriggered).AddTo(this);
        }

        private void OnCriticalErrorTriggered(string error)
        {
            Cleanup();
            // Disconnection happens only while connected, and the explorer client and the voip
            // client are disconnected together.
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.Disconnect("Disconnecting");
                _voipClient.Disconnect();
            }
            LoadCriticalErrorScene(error);
        }

        private void Cleanup()
        {
            // The asset manager is injected optionally, so it may be null.
            if (_assetManager != null)
            {
                _assetManager.UnloadUnused();
            }
            Resources.UnloadUnusedAssets();
            // The collection runs before the logging so the figures show memory after cleanup.
            GC.Collect();
            Log.Warn(
                "Memory After basic cleanup: '{0}' B of '{1}' B used. '{2}' B Remaining.",
                $"{Profiler.GetTotalAllocatedMemoryLong():n}",
                $"{Profiler.GetTotalReservedMemoryLong():n}",
                $"{Profiler.GetTotalUnusedReservedMemoryLong():n}");
            // GetTotalMemory(false) reads the managed heap size without forcing another
            // collection.
            Log.Warn("System.GC Memory Values After Collect: '{0}' B", $"{GC.GetTotalMemory(false):n}");
        }

        private void LoadCriticalErrorScene(string error)
        {
            _loadingSceneLoader.LoadScene("CriticalErrorScene", container =>
            {
                AddErrorBindings(error, container);
                return;
            },
            useLogoLoadScreen: false,
            autoCompleteLoading: false);
        }

        private void AddErrorBindings(string error, DiContainer container)
        {
            _criticalSceneBinder.ApplyBindings(container, error, isExplorer: true, allowAppQuit: false, showSettingsPopup: false);
        }
    }
}
