/*
 * Implements the compass interface without any device. It never reports running and its reading
 * stays null. TryStart ignores its token, logs a warning and completes with false.
 */
using System.Threading;
using System.Threading.Tasks;
using UniRx;

namespace ModestTree.NativeUtils
{
    public class MockCompassProvider : ICompassProvider
    {
        public bool IsRunning => false;

        private readonly ReactiveProperty<CompassInfo?> _mockLastData = new ReactiveProperty<CompassInfo?>();

        public IReadOnlyReactiveProperty<CompassInfo?> LastData => _mockLastData;

        public Task<bool> TryStart(CancellationToken token)
        {
            Log.Warn("Attempting to start MockCompassProvider, is that intended?");
            return Task.FromResult(false);
        }

        public Task Stop()
        {
            return Task.CompletedTask;
        }
    }
}
