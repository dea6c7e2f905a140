/*
 * Defines a GPS source that follows the compass pattern: it is started asynchronously with an
 * accuracy and a movement threshold, publishes its latest coordinate through a nullable reactive
 * property, and can be stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UniRx;

namespace ModestTree.NativeUtils
{
    public struct GpsCoordinateInfo
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public DateTime UtcTimestamp;
    }

    public interface IGpsProvider
    {
        bool IsRunning { get; }
        IReadOnlyReactiveProperty<GpsCoordinateInfo?> LastData { get; }
        Task<bool> TryStart(double desiredAccuracyInMeters, double movementUpdateThreshold, CancellationToken token = default(CancellationToken));
        Task Stop();
    }
}
