/*
 * Defines an asynchronously started compass source. Its latest heading is published through a
 * reactive property whose nullable value allows for no reading yet, and it can be stopped again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UniRx;

namespace ModestTree.NativeUtils
{
    public struct CompassInfo
    {
        public double HeadingMagneticNorthDegrees;
        public double HeadingTrueNorthDegrees;
        public DateTime UtcTimestamp;
    }

    public interface ICompassProvider
    {
        bool IsRunning { get; }
        IReadOnlyReactiveProperty<CompassInfo?> LastData { get; }
        /// <summary>
        /// The bool result reports whether the source actually started, so callers can fall back
        /// when it is false.
        /// </summary>
        Task<bool> TryStart(CancellationToken token = default(CancellationToken));
        Task Stop();
    }
}
