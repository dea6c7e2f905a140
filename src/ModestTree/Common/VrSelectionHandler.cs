/*
 * Detects whether an XR loader can be started and combines that result with the user's choice to
 * decide whether VR is used. Refresh launches one asynchronous detection at a time through
 * AsyncProcessor. The outcome is published through a reactive state that moves from
 * NoDetectionAttempt to DetectionProcessing and then to DetectedDevice or DetectedNone. While
 * detection runs, matching log messages are handed to the log observer as ignore patterns, and the
 * last match is captured and reported in a single warning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Management;

namespace ModestTree.Common
{
    public class VrSelectionHandler
    {
        public enum VrDeviceDetectionState
        {
            NoDetectionAttempt,
            DetectionProcessing,
            DetectedDevice,
            DetectedNone,
        }
        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// These entries are used twice: as patterns passed to UnityLogObserver, and as plain
        /// substrings that LogVrInitError looks for in each log message.
        /// </summary>
        readonly List<string> IgnoreErrors = new()
        {
            "VRInitError",
            @"Unknown error \(1002\)"
        };

        readonly ReactiveProperty<VrDeviceDetectionState> _detectionState = new(VrDeviceDetectionState.NoDetectionAttempt);

        bool _userSelection;

        Task _refreshTask;

        string _vrInitError;

        public ReactiveProperty<VrDeviceDetectionState> DetectionStateStream => _detectionState;
        public bool IsDeviceDetected => _detectionState.Value == VrDeviceDetectionState.DetectedDevice;

        /// <summary>
        /// This flag is held only in memory, unlike the two settings-backed flags below, which save
        /// on every set.
        /// </summary>
        public bool UserSelection
        {
            get => _userSelection;
            set => _userSelection = value;
        }

        public bool AutoDetectVr
        {
            get => _savedSettingsHelper.GetSettings().Vr.AutoDetectVr;
            set
            {
                _savedSettingsHelper.GetSettings().Vr.AutoDetectVr = value;
                _savedSettingsHelper.SaveSettings();
            }
        }

        public bool SavedPreference
        {
            get => _savedSettingsHelper.GetSettings().Vr.VrPreference;
            set
            {
                _savedSettingsHelper.GetSettings().Vr.VrPreference = value;
                _savedSettingsHelper.SaveSettings();
            }
        }

        /// <summary>
        /// True only when detection found an active loader and the user opted in, so it stays false
        /// until a detection finishes, whatever the selection.
        /// </summary>
        public bool UseVr => IsDeviceDetected && UserSelection;

        public VrSelectionHandler(SavedSettingsHelper savedSettingsHelper,
            AsyncProcessor asyncProcessor)
        {
            _savedSettingsHelper = savedSettingsHelper;
            _asyncProcessor = asyncProcessor;
        }

        public void Refresh()
        {
            // Calls made while a detection is still running are ignored. The finally block in
            // DetectDeviceInternal clears _refreshTask, so a later call can start a new detection.
            if (_refreshTask == null)
            {
                _refreshTask = DetectDeviceInternal();
                _detectionState.Value = VrDeviceDetectionState.DetectionProcessing;
                _asyncProcessor.Process(_refreshTask);
            }
        }

        public async Task AwaitCurrentDetectionTask()
        {
            if (_refreshTask != null)
            {
                await _refreshTask;
            }
        }

        async Task DetectDeviceInternal()
        {
            // Because the body resumes on a later frame, Refresh has already stored the task and
            // set DetectionProcessing before any result is written or the task field is cleared.
            await Awaiters.NextFrame;

            try
            {
                _vrInitError = null;
                UnityLogObserver.AddIgnorePatterns(IgnoreErrors);
                Application.logMessageReceivedThreaded += LogVrInitError;

                if (XRSettings.supportedDevices?.Length > 0)
                {
                    // The loader is started only when no XR initialisation has completed, and torn
                    // down afterwards only in that case, so an already running session is left as
                    // it was.
                    var initComplete = XRGeneralSettings.Instance.Manager.isInitializationComplete;
                    if (!initComplete)
                    {
                        await XRGeneralSettings.Instance.Manager.InitializeLoader();
                    }
                    
                    if (XRGeneralSettings.Instance.Manager.activeLoader != null)
                        _detectionState.Value = VrDeviceDetectionState.DetectedDevice;
                    else
                        _detectionState.Value = VrDeviceDetectionState.DetectedNone;
                    
                    if (!initComplete)
                        XRGeneralSettings.Instance.Manager.DeinitializeLoader();
                }
                else
                {
                    _detectionState.Value = VrDeviceDetectionState.DetectedNone;
                }

                Application.logMessageReceivedThreaded -= LogVrInitError;
                UnityLogObserver.RemoveIgnorePatterns(IgnoreErrors);

                if(!string.IsNullOrEmpty(_vrInitError))
                {
                    Log.Warn("Unable to init VR. '" + _vrInitError + "'");
                }
            }
            finally
            {
                _refreshTask = null;
            }

        }
        
        void LogVrInitError(string condition, string stackTrace, LogType type)
        {
            foreach (var error in IgnoreErrors)
            {
                // Only the last matching message is kept; it is logged once as a warning after
                // detection.
                if (condition.Contains(error))
                {
                    _vrInitError = condition;
                    return;
                }
            }
        }
    }
}
