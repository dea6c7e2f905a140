/*
 * Times the span between constructing a TimedBlock and disposing it, with a Stopwatch borrowed
 * from a shared pool, and logs the elapsed milliseconds through Log.Info. Start and stop only run
 * in DEBUG builds.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Debug=UnityEngine.Debug;

namespace ModestTree
{
    public class TimedBlock : System.IDisposable
    {
        /// <summary>
        /// Milliseconds; the test is strict, so 100 ms is not logged unless logAlways is set, but
        /// 101 ms is.
        /// </summary>
        private const int MinimumSpentTimeToLog = 100;

        private readonly string _tag;

        private readonly bool _logAlways;

        private Stopwatch _stopwatch;

        /// <summary>
        /// Shared by every instance; releasing resets the stopwatch, so the next Get starts from
        /// zero.
        /// </summary>
        private static readonly UnityEngine.Pool.IObjectPool<Stopwatch> _stopwatchPool = new UnityEngine.Pool.ObjectPool<Stopwatch>(
                    createFunc: () => new Stopwatch(),
                    actionOnRelease: (stopwatch) => stopwatch.Reset(),
                    collectionCheck: false
                );

        public TimedBlock(string tag, bool logAlways = false)
        {
            _tag = tag;
            _logAlways = logAlways;
            this.StartInternal();
        }

        public void Dispose()
        {
            this.StopInternal();
        }

        /// <summary>
        /// Without the DEBUG symbol the compiler drops calls to this method, so no stopwatch is
        /// taken.
        /// </summary>
        [Conditional("DEBUG")]
        private void StartInternal()
        {
            _stopwatch = _stopwatchPool.Get();
            _stopwatch.Start();
        }

        [Conditional("DEBUG")]
        private void StopInternal()
        {
            _stopwatch.Stop();
            var timeSpent = _stopwatch.ElapsedMilliseconds;

            if (_logAlways || timeSpent > MinimumSpentTimeToLog)
            {
                Log.Info($"[Timings]: '{_tag}' completed in {_stopwatch.ElapsedMilliseconds}ms");
            }

            _stopwatchPool.Release(_stopwatch);
            // This instance then no longer refers to a stopwatch that another block may take from
            // the pool.
            _stopwatch = null;
        }
    }
}
