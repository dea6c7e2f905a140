/*
 * Controls the XR session and exposes the rig's origin, camera, UI root and the canvas's
 * RectTransform. It also reports whether the headset is tracked. The constructor deactivates the
 * XR origin and subscribes to the tracking input action, whose performed callback feeds
 * IsHeadsetTracked. ExplorerXrLoadingHandler reads that value to decide when to build its layers.
 * StartXr activates the origin, initializes the XR loader if needed and starts subsystems; on any
 * failure it logs and deactivates the origin again. StopXr reverses this, and teleports go to the
 * teleportation provider as queued requests.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using Unity.XR.CoreUtils;
using UnityEngine.XR.Management;
using Zenject;
using ModestTree.Dalrelor;
using Logger = ModestTree.Log;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerXrManager : IDisposable
    {
        private readonly TeleportationProvider _teleportationProvider;
        private readonly HeadsetActions _headsetActions;
        /// <summary>
        /// Stays false until the tracking action first performs.
        /// </summary>
        private readonly ReactiveProperty<bool> _isHeadsetTracked = new ReactiveProperty<bool>(false);
        private readonly RectTransform _rootPanel;
        private readonly XROrigin _origin;
        private readonly Camera _camera;
        private readonly Transform _xrUi;

        private readonly MgCanvas _uiCanvas;

        /// <summary>
        /// True only after subsystems started successfully; it makes repeated StartXr and StopXr
        /// calls no-ops.
        /// </summary>
        private bool _enabled;

        public RectTransform RootPanel => _rootPanel;

        public Camera Camera => _camera;

        public Transform XrUi => _xrUi;

        public XROrigin Origin => _origin;

        public IReadOnlyReactiveProperty<bool> IsHeadsetTracked => _isHeadsetTracked;

        public ExplorerXrManager(
            TeleportationProvider teleportationProvider,
            HeadsetActions headsetActions,
            [Inject(Id = "VrMenuCanvas")] MgCanvas uiCanvas,
            [Inject(Id = "UiGameObject")] Transform xrUi,
            XROrigin origin,
            Camera camera)
        {
            _teleportationProvider = teleportationProvider;
            _headsetActions = headsetActions;
            _uiCanvas = uiCanvas;
            _rootPanel = uiCanvas.GetComp<RectTransform>();
            _origin = origin;
            _camera = camera;
            _xrUi = xrUi;

            // The rig stays inactive until StartXr succeeds.
            _origin.gameObject.SetActive(false);

            _headsetActions.IsTrackedAction.action.performed += OnHeadsetIsTrackedChanged;
        }

        public void Dispose()
        {
            StopXr();

            _headsetActions.IsTrackedAction.action.performed -= OnHeadsetIsTrackedChanged;
        }

        public bool StartXr()
        {
            if (_enabled)
            {
                // Already running, so it returns true without initializing again.
                return _enabled;
            }

            try
            {
                _origin.gameObject.SetActive(true);

                if (!XRGeneralSettings.Instance.Manager.isInitializationComplete)
                {
                    // Blocks until loader initialization finishes.
                    XRGeneralSettings.Instance.Manager.InitializeLoaderSync();
                }

                if (XRGeneralSettings.Instance.Manager.activeLoader == null)
                {
                    // A null active loader means initialization yielded no loader, so it is thrown
                    // to reach the same rollback as other failures.
                    throw Assert.CreateException("XR Init failed");
                }

                XRGeneralSettings.Instance.Manager.StartSubsystems();
                _enabled = true;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to initialize XR loader: {e}");
                _enabled = false;
                // Undoes the origin activation made at the start of the try.
                _origin.gameObject.SetActive(false);
            }

            return _enabled;
        }

        public void StopXr()
        {
            if (_enabled)
            {
                _enabled = false;

                // Subsystems are stopped before the loader that owns them is deinitialized.
                XRGeneralSettings.Instance.Manager.StopSubsystems();
                XRGeneralSettings.Instance.Manager.DeinitializeLoader();

                _origin.gameObject?.SetActive(false);
            }
        }

        public void TeleportTo(Vector3 position, Quaternion rotation, MatchOrientation orientation = MatchOrientation.TargetUpAndForward)
        {
            TeleportRequest request = new TeleportRequest()
            {
                destinationPosition = position,
                destinationRotation = rotation,
                matchOrientation = orientation,
            };

            // Queued rather than applied at once; the provider carries it out later.
            _teleportationProvider.QueueTeleportRequest(request);
        }

        private void OnHeadsetIsTrackedChanged(InputAction.CallbackContext callbackContext)
        {
            // Reads the action's value as a button to get the tracked flag.
            var newValue = callbackContext.ReadValueAsButton();
            _isHeadsetTracked.Value = newValue;
        }

        [Serializable]
        public class HeadsetActions
        {
            /// <summary>
            /// Assigned through Unity serialization.
            /// </summary>
            public InputActionReference IsTrackedAction;
        }
    }
}
