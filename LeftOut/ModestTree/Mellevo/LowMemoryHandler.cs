/*
 * Listens for Unity's low-memory callback between Initialize and Dispose, logs allocator, GC and
 * device memory figures, and then pushes a Unit onto LowMemoryWarningTriggeredStream. The handler
 * itself only logs and emits, and any reaction belongs to the stream's subscribers.
 */
using System;
using ModestTree;
using UnityEngine;
using UniRx;
using Zenject;
using UnityEngine.Profiling;

namespace ModestTree.Mellevo
{
    public class LowMemoryHandler : IInitializable, IDisposable
    {
        public LowMemoryHandler()
        {
        }

        public IObservableRx<Unit> LowMemoryWarningTriggeredStream
        {
            get
            {
                return _lowMemoryWarningTriggeredStream;
            }
        }

        public void Initialize()
        {
            Application.lowMemory += OnLowMemory;
        }

        public void Dispose()
        {
            // Application.lowMemory is a static event, so unsubscribing here stops it from keeping
            // this handler alive and calling it after disposal.
            Application.lowMemory -= OnLowMemory;
        }

        void OnLowMemory()
        {
            // "{0:n}" formats the byte counts with group separators and the culture's default
            // decimal places.
            Log.Warn(
                "Memory Low! Aborting current scene and switching to critical error scene. '{0}' B of '{1}' B used. '{2}' B Remaining.",
                string.Format("{0:n}", Profiler.GetTotalAllocatedMemoryLong()),
                string.Format("{0:n}", Profiler.GetTotalReservedMemoryLong()),
                string.Format("{0:n}", Profiler.GetTotalUnusedReservedMemoryLong()));
            Log.Warn("System.GC Memory: '{0}' B", string.Format("{0:n}", System.GC.GetTotalMemory(false)));
            Log.Warn("Device memory: '{0}' BS", SystemInfo.systemMemorySize);

            _lowMemoryWarningTriggeredStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// A plain Subject keeps no history, so subscribers only see warnings raised after they
        /// subscribe.
        /// </summary>
        Subject<Unit> _lowMemoryWarningTriggeredStream = new Subject<Unit>();
    }
}
