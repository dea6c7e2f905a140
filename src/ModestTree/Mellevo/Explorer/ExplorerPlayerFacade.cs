/*
 * Wraps one explorer player instance. Loading and cleanup are passed straight to the init handler,
 * whose reactive IsLoaded and IsCleanedUp flags are exposed unchanged. RunBenchmark drives a timed
 * pass over the lesson's states using the scene's benchmark settings, then fires a QuitSignal once
 * that pass is done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ModestTree.Common;
using System.Threading.Tasks;
using ModestTree.Profiling;
using ModestTree.Teak.Engine;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFacade : Kernel
    {
        private readonly IExplorerPlayerInitHander _explorerPlayerInitHandler;
        private readonly ExplorerPlayerBenchmarkRunner _benchmarkRunner;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SignalBus _signalBus;

        public ExplorerPlayerFacade(IExplorerPlayerInitHander explorerPlayerInitHandler,
            ExplorerPlayerBenchmarkRunner benchmarkRunner, ProductSceneSettings sceneSettings, SignalBus signalBus)
        {
            _explorerPlayerInitHandler = explorerPlayerInitHandler;
            _benchmarkRunner = benchmarkRunner;
            _sceneSettings = sceneSettings;
            _signalBus = signalBus;
        }

        public IReadOnlyReactiveProperty<bool> IsLoaded => _explorerPlayerInitHandler.IsLoaded;
        public IReadOnlyReactiveProperty<bool> IsCleanedUp => _explorerPlayerInitHandler.IsCleanedUp;

        public Task InitPlayer(Guid lessonAssetKey, StateId? initialStateIdOverride,
            Dictionary<ModelLoadResult, int> modelLoadResults, TeakRuntime runtime, PublishData publishData,
            FileManifest projectManifest, CancellationToken token)
        {
            return _explorerPlayerInitHandler.InitPlayer(lessonAssetKey, initialStateIdOverride, modelLoadResults,
                runtime, publishData, projectManifest, token);
        }

        public async Task RunBenchmark()
        {
            // A non-empty output name renames the profiler and metrics application, so benchmark
            // results are recorded under it instead of the name set by the project-wide installer.
            if (!string.IsNullOrEmpty(_sceneSettings.Benchmark.OutputName))
            {
                MtProfiler.SetApplicationName(_sceneSettings.Benchmark.OutputName);
                MtMetricsRecorder.SetApplicationName(_sceneSettings.Benchmark.OutputName);
            }

            // The per-state delay doubles as the on switch: zero or a negative value skips the
            // benchmark entirely, and no QuitSignal is fired.
            var benchmarkDuration = Math.Max(0f, _sceneSettings.Benchmark.StateDelaySeconds);

            if (benchmarkDuration > float.Epsilon)
            {
                if (_sceneSettings.Benchmark.UnityProfiler)
                    UnityProfilerController.StartProfiling(_sceneSettings.Benchmark.OutputName, true);

                // StateCount is passed as the change limit, where 0 means run until a state
                // repeats.
                await _benchmarkRunner.RunBenchmark(benchmarkDuration,
                    _sceneSettings.Benchmark.StateCount);
                
                // The check covers runs where the Unity profiler was never started because the
                // setting was off.
                if(UnityProfilerController.IsCapturing)
                    UnityProfilerController.StopProfiling();

                _signalBus.Fire(new QuitSignal(false));
            }
        }

        public async Task CleanupPlayer()
        {
            await _explorerPlayerInitHandler.CleanupPlayer();
        }

        /// <summary>
        /// Bound in ExplorerPlayerRunnerInstaller, so each Create resolves the facade from a fresh
        /// subcontainer built by ExplorerPlayerSubInstaller.
        /// </summary>
        public class Factory : PlaceholderFactory<ExplorerPlayerFacade>
        {
        }
    }
}
