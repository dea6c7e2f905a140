/*
 * Implements the GPS interface without any device. It never reports running and its coordinate
 * stays null. TryStart ignores the accuracy, threshold and token, logs a warning and completes
 * with false, so callers take their failure path.
 */
using System.Threading;
using System.Threading.Tasks;
using UniRx;

namespace ModestTree.NativeUtils
{
    public class MockGpsProvider : IGpsProvider
    {
        public bool IsRunning => false;

        private readonly ReactiveProperty<GpsCoordinateInfo?> _mockLastData = new ReactiveProperty<GpsCoordinateInfo?>();

        public IReadOnlyReactiveProperty<GpsCoordinateInfo?> LastData => _mockLastData;

        public Task<bool> TryStart(double desiredAccuracyInMeters, double movementUpdateThreshold, CancellationToken token)
        {
            Log.Warn("Attempting to start MockGpsProvider, is that intended?");
            return Task.FromResult(false);
        }

        public Task Stop()
        {
            return Task.CompletedTask;
        }
    }
}
