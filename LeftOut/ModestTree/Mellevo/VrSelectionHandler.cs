/*
 * Detects a VR device at runtime and exposes the result as a reactive state. Refresh starts one
 * detection task at a time, marks the state as processing and hands the task to the
 * AsyncProcessor. The task loads an XR device from the usable list, records its name in the scene
 * settings and sets the state to detected or none. While it runs, Unity log messages containing
 * the OpenVR init error text are captured, and that pattern is ignored by the log observer. UseVr
 * combines the detection result with a separate user selection.
 */
using System;
using System.Threading.Tasks;
using ModestTree;
using UnityEngine;
using Zenject;
using UnityEngine.XR;
using UniRx;
using System.IO;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class VrSelectionHandler
    {
        /// <summary>
        /// PlayerPrefs key under which SavedPreference is stored.
        /// </summary>
        const string VrPreferenceKey = "VrPreference";
        /// <summary>
        /// Text looked for in log messages to spot a VR init failure; also registered as a log
        /// ignore pattern while detection runs.
        /// </summary>
        const string OpenVrNoVrError = "VRInitError";
        readonly AsyncProcessor _asyncProcessor;
        bool _userSelection;
        /// <summary>
        /// Set while a detection is in progress; cleared in the finally block so a later Refresh
        /// can start a new one.
        /// </summary>
        Task _refreshTask;
        /// <summary>
        /// Last log message containing the init error text, captured during the current detection.
        /// </summary>
        string _vrInitError;

        [Inject]
        public VrSelectionHandler(AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
        }

        public ReactiveProperty<VrDeviceDetectionState> DetectionStateStream
        {
            get { return _detectionState; }
        }

        public bool IsDeviceDetected
        {
            get { return _detectionState.Value == VrDeviceDetectionState.DetectedDevice; }
        }

        public bool UserSelection
        {
            get { return _userSelection; }
            set { _userSelection = value; }
        }

        public bool SavedPreference
        {
            get
            {
                // Defaults to true when nothing has been saved yet.
                var pref = true;

                if (PlayerPrefs.HasKey(VrPreferenceKey))
                {
                    try
                    {
                        pref = PlayerPrefsSerializer.Get<bool>(VrPreferenceKey);
                    }
                    catch (Exception e)
                    {
                        Log.WarnException("Failed to retrieve user vr preference - Assuming úse vr", e);
                        pref = false;
                    }
                }

                return pref;
            }
            set
            {
                PlayerPrefsSerializer.Set(VrPreferenceKey, value);
            }
        }

        public bool UseVr
        {
            // True only when detection found a device and the user selection is also set; before
            // any detection it is false.
            get { return IsDeviceDetected && this._userSelection; }
        }

        public async Task AsyncRefresh()
        {
            // If a detection is already running, Refresh does nothing, so the await below waits on
            // that existing task.
            Refresh();
            await AwaitCurrentDetectionTask();
        }

        public void Refresh()
        {
            if (_refreshTask == null)
            {
                _refreshTask = DetectDeviceInternal();
                _detectionState.Value = VrDeviceDetectionState.DetectionProcessing;
                _asyncProcessor.Process(_refreshTask);
            }
        }

        public async Task AwaitCurrentDetectionTask()
        {
            // With no task in progress this returns at once.
            if (_refreshTask != null)
            {
                await _refreshTask;
            }
        }

        private async Task DetectDeviceInternal()
        {
            try
            {
                _vrInitError = null;
                // The log hook is attached before the device load, so an init error logged during
                // the load is captured into _vrInitError.
                UnityLogObserver.AddIgnorePattern(OpenVrNoVrError);
                Application.logMessageReceivedThreaded += LogVrInitError;

                var device = await GetDetectedDevice();

                Application.logMessageReceivedThreaded -= LogVrInitError;
                UnityLogObserver.RemoveIgnorePattern(OpenVrNoVrError);

                if (!string.IsNullOrEmpty(_vrInitError))
                {
                    Log.Warn("Unable to init VR. '{0}'", _vrInitError);
                }

                Log.Info("Loaded VR device: '{0}'", device);
                ProductSceneSettings
                    .GetSceneSettings()
                    .Devices
                    .XrDevice = device;

                // GetDetectedDevice maps an empty loaded name to "None", so an empty name ends as
                // DetectedNone and any other name as DetectedDevice.
                var detected = device != "None";
                _detectionState.Value = detected ? VrDeviceDetectionState.DetectedDevice : VrDeviceDetectionState.DetectedNone;
            }
            finally
            {
                // Runs even if detection throws, so Refresh is never blocked by a stale task.
                _refreshTask = null;
            }
        }

        /// <summary>
        /// Attached to the threaded log callback, so it may run off the main thread; it only stores
        /// the matching message.
        /// </summary>
        void LogVrInitError(string condition, string stackTrace, LogType type)
        {
            if (condition.Contains(OpenVrNoVrError))
            {
                _vrInitError = condition;
            }
        }

        async Task<string> GetDetectedDevice()
        {
            XRSettings.LoadDeviceByName(GetInstalledDevices());
            // Unity applies LoadDeviceByName on the next frame, so the loaded name is read only
            // after waiting one frame.
            await Awaiters.NextFrame;
            return string.IsNullOrEmpty(XRSettings.loadedDeviceName) ? "None" : XRSettings.loadedDeviceName;
        }

        private string[] GetInstalledDevices()
        {
            var devices = new List<string>();

            // Every supported device is kept except OpenVR, which is kept only when the OpenVR
            // paths file exists; for example, OpenVR plus one other device without that file gives
            // just the other device.
            foreach (var supportedDevice in XRSettings.supportedDevices)
            {
                if (supportedDevice == "OpenVR")
                {
                    if (IsOpenVrInstalled())
                    {
                        devices.Add(supportedDevice);
                    }
                }
                else
                {
                    devices.Add(supportedDevice);
                }
            }

            return devices.ToArray();
        }

        private bool IsOpenVrInstalled()
        {
            // Checks only that LocalApplicationData/openvr/openvrpaths.vrpath exists, not its
            // content.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var vrPath = Path.Combine(path, "openvr", "openvrpaths.vrpath");
            var openVrInstalled = File.Exists(vrPath);

            return openVrInstalled;
        }
        
        /// <summary>
        /// Starts at NoDetectionAttempt until the first Refresh.
        /// </summary>
        readonly ReactiveProperty<VrDeviceDetectionState> _detectionState
            = new ReactiveProperty<VrDeviceDetectionState>(VrDeviceDetectionState.NoDetectionAttempt);

        public enum VrDeviceDetectionState
        {
            NoDetectionAttempt,
            DetectionProcessing,
            DetectedDevice,
            DetectedNone
        }
    }
}
