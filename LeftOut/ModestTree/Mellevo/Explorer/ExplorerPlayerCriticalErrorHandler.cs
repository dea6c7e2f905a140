/*
 * Frees memory when a critical error or low-memory notification arrives. A critical error also
 * disconnects the online explorer client and the voice client. Both paths share Cleanup, which
 * unloads unused content from the optional asset manager and from Unity's Resources, forces a
 * garbage collection and logs memory figures. Both subscriptions are tied to this object's
 * disposal through AddTo.
 */
using System;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.Profiling;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerCriticalErrorHandler : DisposableCollectorBase, IInitializable
    {
        private readonly CriticalErrorHandler _criticalErrorHandler;
        private readonly LowMemoryHandler _lowMemoryHandler;
        private readonly ExplorerClient _explorerClient;
        private readonly IAssetManager _assetManager;
        private readonly IVoipClient _voipClient;

        public ExplorerPlayerCriticalErrorHandler(CriticalErrorHandler criticalErrorHandler, LowMemoryHandler lowMemoryHandler, ExplorerClient explorerClient, [InjectOptional] IAssetManager assetManager, IVoipClient voipClient)
        {
            _criticalErrorHandler = criticalErrorHandler;
            _lowMemoryHandler = lowMemoryHandler;
            _assetManager = assetManager;
            _explorerClient = explorerClient;
            _voipClient = voipClient;
        }

        public void Initialize()
        {
            _criticalErrorHandler.CriticalErrorTriggeredStream.Subscribe(OnCriticalErrorTriggered).AddTo(this);
            _lowMemoryHandler.LowMemoryWarningTriggeredStream.Subscribe(OnLowMemoryWarningTriggered).AddTo(this);
        }

        private void OnCriticalErrorTriggered()
        {
            Cleanup();

            // Disconnecting happens only while online. An offline critical error gets the memory
            // cleanup alone.
            if (_explorerClient.IsOnline)
            {
                _explorerClient.Disconnect("Disconnecting");
                _voipClient.Disconnect();
            }
        }

        private void OnLowMemoryWarningTriggered()
        {
            Cleanup();
        }

        private void Cleanup()
        {
            // The asset manager is optional, so when it was not injected this step is skipped and
            // only Resources and the GC are used.
            _assetManager?.UnloadUnused();
            Resources.UnloadUnusedAssets();
            GC.Collect();
            // Each figure is formatted with the "n" format, which groups digits. For example,
            // 1234567 logs as "1,234,567.00" under a culture that uses commas and two decimals.
            Log.Warn("Memory After basic cleanup: '{0}' B of '{1}' B used. '{2}' B Remaining.", $"{Profiler.GetTotalAllocatedMemoryLong():n}", $"{Profiler.GetTotalReservedMemoryLong():n}", $"{Profiler.GetTotalUnusedReservedMemoryLong():n}");
            // Passing false reads the managed heap size without forcing another collection.
            Log.Warn("System.GC Memory Values After Collect: '{0}' B", $"{GC.GetTotalMemory(false):n}");
        }
    }
}
