using UnityEngine.Profiling;

namespace ModestTree.Profiling
{
    /// <summary>
    /// Starts and stops a capture of the engine's profiler into a log file named after the run, as
    /// the benchmark asks for it.
    /// </summary>
    public static class UnityProfilerController
    {
        public static bool IsCapturing => Profiler.enabled;

        public static void StartProfiling(string outputName, bool binaryLog)
        {
            Profiler.logFile = string.IsNullOrEmpty(outputName) ? "profiler" : outputName;
            Profiler.enableBinaryLog = binaryLog;
            Profiler.enabled = true;
        }

        public static void StopProfiling()
        {
            Profiler.enabled = false;
            Profiler.logFile = "";
        }
    }
}
