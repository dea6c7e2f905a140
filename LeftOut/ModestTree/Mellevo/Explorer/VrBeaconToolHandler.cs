/*
 * Lets the right VR controller place a beacon. While the place-beacon signal has the tool enabled
 * and the controller is not pointing at a UI canvas, a pooled preview beacon follows the
 * controller's aim each frame and snaps onto a surface tagged VrTeleport directly below it.
 * Pressing the trigger freezes the aim position and forward direction; from then on the trackpad
 * turns the beacon instead of resizing it. Releasing the trigger sends the beacon's pose, area
 * radius and lights flag to BeaconClientHandler, then switches the tool off, which returns the
 * preview to the pool. Initialize subscribes to the signals and controller streams, and Tick
 * updates the preview only while placing.
 */
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class VrBeaconToolHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        private readonly ExplorerClient _client;
        private readonly BeaconClientHandler _beaconClientHandler;
        private readonly PlaceBeaconEnabledSignal _placeBeaconEnabledSignal;
        private readonly RemoveBeaconSignal _removeBeaconSignal;
        private readonly VrMenuHandler _menuHandler;
        private readonly ShowMenuCommand _showMenuCommand;
        private readonly VrControllerHandler _rightController;
        private readonly BeaconView.Pool _beaconPool;
        private readonly BeaconLightsEnabledSignal _beaconLightsEnabledSignal;
        private readonly SceneManager _sceneManager;

        /// <summary>
        /// Holds the last value from the lights signal, even when offline, so the next placed
        /// beacon carries it in ShowLights.
        /// </summary>
        private bool _showLights;
        private bool _isToolEnabled;
        /// <summary>
        /// True while any current selection of the right controller has an MgCanvas; only changes
        /// of this flag start or cancel the preview.
        /// </summary>
        private bool _isInteractingWithCanvas;
        private bool _isPlacing;
        /// <summary>
        /// Area radius for the next beacon; it is reset to 2 whenever a preview starts and kept
        /// within 1 to 10 by the trackpad.
        /// </summary>
        private float _currentSize;
        /// <summary>
        /// Extra yaw in degrees applied to the frozen forward direction; reset to 0 on each trigger
        /// press.
        /// </summary>
        private float _rotationAdjust;
        /// <summary>
        /// Set on trigger press-down; while set, the preview stays at the saved position and the
        /// trackpad rotates it.
        /// </summary>
        private bool _freezeBeaconPlacing;
        private BeaconView _previewBeacon;
        private Vector3 _savedPosition;
        private Vector3 _savedForward;

        [Inject]
        public VrBeaconToolHandler(
            BeaconClientHandler beaconClientHandler,
            PlaceBeaconEnabledSignal placeBeaconEnabledSignal,
            RemoveBeaconSignal removeBeaconSignal,
            ShowMenuCommand showMenuCommand,
            [Inject(Id = "RightController")] VrControllerHandler rightController,
            BeaconView.Pool beaconPool,
            BeaconLightsEnabledSignal beaconLightsEnabledSignal,
            ExplorerClient client,
            SceneManager sceneManager)
        {
            _beaconClientHandler = beaconClientHandler;
            _placeBeaconEnabledSignal = placeBeaconEnabledSignal;
            _removeBeaconSignal = removeBeaconSignal;
            _showMenuCommand = showMenuCommand;
            _rightController = rightController;
            _beaconPool = beaconPool;
            _beaconLightsEnabledSignal = beaconLightsEnabledSignal;
            _client = client;
            _sceneManager = sceneManager;
        }

        public void Initialize()
        {
            _placeBeaconEnabledSignal.AsObservable.Subscribe(ToolEnabledChanged).AddTo(this);
            _removeBeaconSignal.AsObservable.Subscribe(RemoveBeacon).AddTo(this);
            _beaconLightsEnabledSignal.AsObservable.Subscribe(ShowLightsChanged).AddTo(this);
            _rightController.TriggerPressStream.Subscribe(OnControllerTriggerPressed).AddTo(this);
            _rightController.SelectionChangedStream.Subscribe(OnSelectionChanged).AddTo(this);
        }

        private void ToolEnabledChanged(bool isEnabled)
        {
            _isToolEnabled = isEnabled;

            if (!_isToolEnabled)
            {
                CancelPlacingPreview();
            }
        }

        private void OnSelectionChanged()
        {
            // Pointing at any element with an MgCanvas counts as canvas interaction, and one match
            // is enough.
            bool isInteractingWithCanvas = false;
            foreach (var selection in _rightController.CurrentSelections)
            {
                if (selection.Selected.GetComponent<MgCanvas>() != null)
                {
                    isInteractingWithCanvas = true;
                    break;
                }
            }
            // Only transitions matter, so repeated selection events while aiming at the same kind
            // of target do nothing.
            if (_isInteractingWithCanvas == isInteractingWithCanvas)
            {
                return;
            }

            _isInteractingWithCanvas = isInteractingWithCanvas;

            // With the tool enabled, pointing at UI hides the preview and pointing away shows one.
            // Enabling the tool does not spawn a preview by itself, so the preview first appears
            // on the next such transition.
            if (_isToolEnabled)
            {
                if (_isInteractingWithCanvas)
                {
                    CancelPlacingPreview();
                }
                else
                {
                    StartPlacingPreview();
                }
            }
        }

        private void ShowLightsChanged(bool showLights)
        {
            _showLights = showLights;
            // The flag is always stored above, but only an online presenter pushes it to the
            // client.
            if (!_client.IsOnline || !_client.IsPresenter)
            {
                return;
            }
            _client.ToolEnableBeaconLights(_showLights);
        }

        private void RemoveBeacon()
        {
            if (!_client.IsOnline || !_client.IsPresenter)
            {
                return;
            }
            // Marks the tool enabled before reporting the removal; this cancels nothing, since
            // only a false value leads to cancellation.
            ToolEnabledChanged(true);
            _client.ToolBeaconRemoved();
        }

        public void Tick()
        {
            // Runs every frame through ITickable. It is skipped while the controller is
            // disconnected, which leaves the preview where it was.
            if (_isPlacing && _rightController.IsConnected)
            {
                UpdatePlacingPreview();
            }
        }

        private void OnControllerTriggerPressed(bool newPressValue)
        {
            // The press value argument is not read; the controller's press-down and press-up flags
            // decide the step.
            if (!_isPlacing)
            {
                return;
            }

            if (_rightController.TriggerPressDown)
            {
                // Storing the aim pose on press-down keeps the beacon from following the hand
                // while the trigger is held.
                _freezeBeaconPlacing = true;
                Transform controllerTransform = _rightController.GetAttachTransform(VrControllerAttachPoint.SelectableAim);

                _rotationAdjust = 0;
                _savedPosition = controllerTransform.position;
                _savedForward = controllerTransform.forward;
            }
            else if (_rightController.TriggerPressUp)
            {
                // Release confirms only if a press-down froze placement; a release without one is
                // ignored.
                if (_freezeBeaconPlacing)
                {
                    ConfirmPlacingPreview();
                }
            }
        }

        private void StartPlacingPreview()
        {
            // An existing preview is reused, so repeated starts never take a second beacon from
            // the pool.
            if (_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }
            _isPlacing = true;
            _currentSize = 2;
            UpdatePlacingPreview();
        }

        private void UpdatePlacingPreview()
        {
            if (_rightController.TrackpadTouchHeld)
            {
                if (_freezeBeaconPlacing)
                {
                    // Trackpad x turns the frozen beacon by 15 degrees per unit of delta, so a
                    // frame delta of 0.2 adds 3 degrees.
                    _rotationAdjust += (_rightController.TrackpadDelta.x * 15f);
                }
                else
                {
                    // Otherwise trackpad y changes the radius: from 9.8, a delta of 0.5 gives
                    // 10.3, which is clamped to 10.
                    _currentSize += _rightController.TrackpadDelta.y;
                    _currentSize = Mathf.Clamp(_currentSize, 1f, 10f);
                }
            }
            // Rotates the saved forward direction about the vertical axis; the result is used only
            // while placement is frozen.
            Vector3 rotation = Quaternion.Euler(0, _rotationAdjust, 0) * _savedForward;
            Transform controllerTransform = _rightController.GetAttachTransform(VrControllerAttachPoint.SelectableAim);
            Vector3 pos = _freezeBeaconPlacing ? _savedPosition : controllerTransform.position;
            Vector3 forward = _freezeBeaconPlacing ? rotation : controllerTransform.forward;

            // Casts straight down up to 100 units from the aim point on the scene's visible
            // layers. If nothing tagged VrTeleport is hit, the preview keeps its last pose.
            if (Physics.Raycast(new Ray(
                pos, Vector3.down),
                out var hit,
                100f,
                _sceneManager.VisibleLayerMask) && hit.transform.tag == "VrTeleport")
            {
                // Projecting the forward direction onto the horizontal plane keeps the beacon
                // upright, so it only yaws toward the aim direction.
                Quaternion rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, Vector3.up), Vector3.up);
                _previewBeacon.transform.position = hit.point;
                _previewBeacon.transform.rotation = rot;
            }
        }

        private void ConfirmPlacingPreview()
        {
            _freezeBeaconPlacing = false;
            // The preview's current transform is the placed pose; it is sent with the stored
            // lights flag and the radius chosen on the trackpad.
            BeaconViewData viewData = new BeaconViewData()
            {
                Position = _previewBeacon.transform.position,
                Rotation = _previewBeacon.transform.rotation,
                ShowLights = _showLights,
                AreaRadius = _currentSize
            };
            // After the data goes to the beacon handler, switching the tool off clears both
            // placing flags and returns the preview to the pool.
            _beaconClientHandler.PlaceBeacon(viewData);

            // End placing
            ToolEnabledChanged(false);
        }

        private void CancelPlacingPreview()
        {
            _isPlacing = false;
            _freezeBeaconPlacing = false;

            if (_previewBeacon != null)
            {
                // Returned to the pool and nulled, so the next start spawns a fresh beacon.
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }
    }
}
