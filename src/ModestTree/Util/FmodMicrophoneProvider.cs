/*
 * Provides FMOD-backed microphone capture under Zenject's lifecycle. Initialize brings
 * FmodApiHelper up, Tick pumps its update every frame, and Dispose stops the last created source
 * and shuts FMOD down. The device queries refresh the driver cache before they read names or caps,
 * and they return empty results while FMOD is not initialized. Create maps a device name to a
 * driver index and returns a new FmodMicrophoneSource that shares the injected AsyncProcessor.
 */
using System;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace ModestTree.Util
{
    using Common;

    class FmodMicrophoneProvider : IMicrophoneProvider, IDisposable, Zenject.IInitializable, Zenject.ITickable
    {
        readonly AsyncProcessor _asyncProcessor;

        // cache most recent acquired microphone for proper shutdown
        FmodMicrophoneSource _microphoneSource;

        public FmodMicrophoneProvider(AsyncProcessor asyncProcessor)
        {
            this._asyncProcessor = asyncProcessor;
        }

        public void Initialize()
        {
            // The assert fails if FMOD is already initialized, for example by a second Initialize
            // call, before FmodApiHelper.Initialize runs.
            Assert.That(!FmodApiHelper.IsInitialized());
            FmodApiHelper.Initialize();
            return;
        }

        bool _disposed;
        public void Dispose()
        {
            // Repeated calls return here, so the source is stopped and FMOD is shut down at most
            // once per provider.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            _microphoneSource?.Stop();

            // shut down the Fmod helper if it is still initialized
            if (FmodApiHelper.IsInitialized())
            {
                FmodApiHelper.Uninitialize();
            }
        }

        /// <summary>
        /// Update is triggered each frame through the Zenject ITickable.
        /// </summary>
        public void Tick()
        {
            // Skips the update pump whenever FmodApiHelper reports that it is not initialized,
            // such as before Initialize or after Dispose.
            if (FmodApiHelper.IsInitialized())
            {
                FmodApiHelper.Update();
            }
        }

        public void GetDeviceCaps(string deviceId, out int minFreq, out int maxFreq)
        {
            if (!FmodApiHelper.IsInitialized())
            {
                // With no FMOD instance no caps are known, so both out values are 0.
                minFreq = maxFreq = 0;
                return;
            }

            // Refreshes the driver list first, so the name-to-index lookup runs against the
            // current drivers.
            FmodApiHelper.UpdateDeviceDriversCache();
            FmodApiHelper.DeviceCapsResult deviceCaps = FmodApiHelper.GetDeviceCaps(FmodApiHelper.DeviceDriverNameToIndex(deviceId));

            minFreq = deviceCaps.Min;
            maxFreq = deviceCaps.Max;

        }

        public string[] GetDevices()
        {
            if (!FmodApiHelper.IsInitialized())
            {
                return new string[0]; // not yet initialized
            }
            FmodApiHelper.UpdateDeviceDriversCache();
            return FmodApiHelper.GetAllDeviceNames();
        }

        public IMicrophoneStreamSource Create(string deviceId, bool loop, int lengthSec, int frequency)
        {
            Assert.That(FmodApiHelper.IsInitialized(), "FmodMicrophoneProvider::Create cannot be called on an uninitialized Fmod instance");
            FmodApiHelper.UpdateDeviceDriversCache();
            int deviceDriverIndex = FmodApiHelper.DeviceDriverNameToIndex(deviceId);
            // Each call replaces the remembered source, and Dispose stops only the one created
            // last.
            _microphoneSource = new FmodMicrophoneSource(deviceId, deviceDriverIndex, _asyncProcessor);
            return _microphoneSource;
        }

    }
}
