/*
 * Relays Unity's low-memory callback. Each warning logs allocator, GC and device memory figures,
 * then emits one Unit on the stream so subscribers can free memory; Initialize and Dispose add and
 * remove the hook on Unity's static event.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.Profiling;
using Zenject;

namespace ModestTree.Mellevo
{
    public class LowMemoryHandler: IInitializable, IDisposable
    {
        public UniRx.IObservableRx<Unit> LowMemoryWarningTriggeredStream => _lowMemoryWarningTriggeredStream;

        Subject<Unit> _lowMemoryWarningTriggeredStream = new Subject<Unit>();

        public void Initialize()
        {
            Application.lowMemory += OnLowMemory;
        }

        public void Dispose()
        {
            // ReSharper disable once DelegateSubtraction
            Application.lowMemory -= OnLowMemory;
        }

        void OnLowMemory()
        {
            // The ":n" format groups digits and adds two decimals, e.g. 1048576 prints as
            // 1,048,576.00 in an English culture.
            Log.Warn("Memory Low!'{0}' B of '{1}' B used. '{2}' B Remaining.", $"{Profiler.GetTotalAllocatedMemoryLong():n}", $"{Profiler.GetTotalReservedMemoryLong():n}", $"{Profiler.GetTotalUnusedReservedMemoryLong():n}");
            Log.Warn("System.GC Memory: '{0}' B", $"{GC.GetTotalMemory(false):n}");
            Log.Warn("Device memory: '{0}' BS", SystemInfo.systemMemorySize);

            // Emitted after the logs, so the figures describe memory before any subscriber frees
            // anything.
            _lowMemoryWarningTriggeredStream.OnNext(Unit.Default);
        }
    }
}
