/*
 * Runs a VR group-teleport placement tool from the right controller. Signals turn the tool on and
 * off and choose the pattern. A pooled beacon preview starts only when, with the tool enabled, the
 * controller's selection changes from a canvas to something that is not a canvas. While placing,
 * each tick redraws the pattern and drops the beacon by casting a ray downward onto surfaces
 * tagged "VrTeleport". Pressing the trigger freezes the position and heading, and the trackpad
 * then rotates the pattern instead of resizing it. Releasing the trigger sends the pattern, beacon
 * and size to the client handler and turns the tool off.
 */
using System;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class VrGroupTeleportHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        private readonly GroupTeleportClientHandler _groupTeleportClientHandler;
        private readonly GroupTeleportEnabledSignal _groupTeleportEnabledSignal;
        private readonly GroupTeleportTypeSignal _groupTeleportTypeSignal;
        private readonly VrMenuHandler _menuHandler;
        private readonly VrControllerHandler _rightController;
        private readonly BeaconView.Pool _beaconPool;
        private readonly SceneManager _sceneManager;

        /// <summary>
        /// Set by the enable signal; selection changes only start or cancel a preview while this is
        /// true.
        /// </summary>
        private bool _isToolEnabled;
        /// <summary>
        /// Last known canvas state; OnSelectionChanged acts only when this flips.
        /// </summary>
        private bool _isInteractingWithCanvas;
        /// <summary>
        /// True from StartTeleportPreview until CancelTeleportPreview; Tick and the trigger handler
        /// do nothing otherwise.
        /// </summary>
        private bool _isPlacing;
        /// <summary>
        /// Degrees about world up added to the saved heading; reset to 0 on each trigger press.
        /// </summary>
        private float _rotationAdjust;
        private GroupTeleportClientHandler.TeleportPatterns _teleportPattern =
            GroupTeleportClientHandler.TeleportPatterns.Line;
        /// <summary>
        /// Set on trigger press and cleared when a preview starts; while set, the saved pose is
        /// used and the trackpad rotates rather than resizes.
        /// </summary>
        private bool _freezeBeaconPlacing;
        private Vector3 _savedPosition;
        private Vector3 _savedForward;

        private Vector3 _currentPosition;
        private Vector3 _currentForward;
        /// <summary>
        /// Pattern scale in world units; starts at 2 and is clamped to 1..10.
        /// </summary>
        private float _currentSize;
        private BeaconView _previewBeacon;

        [Inject]
        public VrGroupTeleportHandler(
            GroupTeleportClientHandler groupTeleportClientHandler,
            GroupTeleportEnabledSignal groupTeleportEnabledSignal,
            GroupTeleportTypeSignal groupTeleportTypeSignal,
            [Inject(Id = "RightController")] VrControllerHandler rightController,
            BeaconView.Pool beaconPool,
            SceneManager sceneManager)
        {
            _groupTeleportClientHandler = groupTeleportClientHandler;
            _groupTeleportEnabledSignal = groupTeleportEnabledSignal;
            _groupTeleportTypeSignal = groupTeleportTypeSignal;
            _rightController = rightController;
            _beaconPool = beaconPool;
            _sceneManager = sceneManager;
        }

        public void Initialize()
        {
            _groupTeleportEnabledSignal.AsObservable.Subscribe(
                GroupTeleportEnabled).AddTo(this);

            _groupTeleportTypeSignal.AsObservable.Subscribe(
                TeleportPatternChanged).AddTo(this);

            _rightController.TriggerPressStream.Subscribe(OnControllerTriggerPressed).AddTo(this);
            _rightController.SelectionChangedStream.Subscribe(OnSelectionChanged).AddTo(this);
        }

        private void GroupTeleportEnabled(bool isEnabled)
        {
            _isToolEnabled = isEnabled;

            // Enabling alone starts nothing; placing waits for the next canvas-to-non-canvas
            // selection change.
            if (!_isToolEnabled)
            {
                CancelTeleportPreview();
            }
        }

        void OnSelectionChanged()
        {
            var isInteractingWithCanvas = false;

            // A selection counts as canvas interaction if any selected object has an MgCanvas
            // component.
            foreach (var selection in _rightController.CurrentSelections)
            {
                if (selection.Selected.GetComponent<Mgui.MgCanvas>() != null)
                {
                    isInteractingWithCanvas = true;
                    break;
                }
            }

            // Repeated events with the same canvas state are ignored.
            if (_isInteractingWithCanvas == isInteractingWithCanvas)
            {
                return;
            }

            _isInteractingWithCanvas = isInteractingWithCanvas;

            if (_isToolEnabled)
            {
                if (_isInteractingWithCanvas)
                {
                    CancelTeleportPreview();
                }
                else
                {
                    StartTeleportPreview();
                }
            }
        }

        private void TeleportPatternChanged(GroupTeleportClientHandler.TeleportPatterns newPattern)
        {
            _teleportPattern = newPattern;
            // Re-enables the tool; the new shape is drawn on the next tick if a preview is already
            // running.
            GroupTeleportEnabled(true);
        }

        public void Tick()
        {
            // While the controller is disconnected, the beacon stays at its last pose.
            if (_isPlacing && _rightController.IsConnected)
            {
                UpdateTeleportPreview();
            }
        }

        /// <summary>
        /// The pushed value is unused; press and release are read from TriggerPressDown and
        /// TriggerPressUp.
        /// </summary>
        private void OnControllerTriggerPressed(bool newPressValue)
        {
            if (!_isPlacing)
            {
                return;
            }

            if (_rightController.TriggerPressDown)
            {
                // Snapshots the trigger pose so the beacon stops following the hand.
                _freezeBeaconPlacing = true;
                var input = _rightController.GetAttachTransform(VrControllerAttachPoint.Trigger);
                _rotationAdjust = 0f;
                _savedPosition = input.position;
                _savedForward = input.forward;
            }
            else if (_rightController.TriggerPressUp && _freezeBeaconPlacing)
            {
                // Only confirms when a press was recorded during this preview, because
                // StartTeleportPreview clears the freeze flag.
                ConfirmTeleportPreview();
            }
        }

        void StartTeleportPreview()
        {
            if (_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }

            _isPlacing = true;
            _freezeBeaconPlacing = false;
            // Size resets to 2 on each new preview.
            _currentSize = 2f;
            UpdateTeleportPreview();
        }

        void UpdateTeleportPreview()
        {
            Vector3[] nodes;

            switch (_teleportPattern)
            {
                case GroupTeleportClientHandler.TeleportPatterns.Line:
                    // Two points at ±size on x, size ahead on z; with size 2 they are (-2,0,2) and
                    // (2,0,2).
                    nodes = new[]
                    {
                        new Vector3(-1f, 0f, 1f) * _currentSize,
                        new Vector3(1f, 0f, 1f) * _currentSize
                    };
                    _previewBeacon.Line.loop = false;
                    _previewBeacon.Line.positionCount = nodes.Length;
                    _previewBeacon.Line.SetPositions(nodes);
                    break;
                case GroupTeleportClientHandler.TeleportPatterns.Circle:
                    // 30 + 2*ceil(size) points evenly spaced around a closed loop; size 2 gives 34
                    // points, 2π/34 apart.
                    nodes = new Vector3[30 + Mathf.CeilToInt(_currentSize) * 2];
                    for (var i = 0; i < nodes.Length; i++)
                    {
                        var radians = i * Mathf.PI * 2f / nodes.Length;
                        nodes[i] = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians)) * _currentSize;
                    }
                    _previewBeacon.Line.loop = true;
                    _previewBeacon.Line.positionCount = nodes.Length;
                    _previewBeacon.Line.SetPositions(nodes);
                    break;
                case GroupTeleportClientHandler.TeleportPatterns.Arc:
                    // 15 + ceil(size) points over a half circle: i=0 gives (size,0,0), the middle
                    // gives (0,0,size), the last gives (-size,0,0); size 2 gives 17 points, π/16
                    // apart.
                    nodes = new Vector3[15 + Mathf.CeilToInt(_currentSize)];

                    for (var i = 0; i < nodes.Length; i++)
                    {
                        var radians = i * Mathf.PI / (nodes.Length - 1) + Mathf.PI;
                        nodes[i] = new Vector3(-Mathf.Cos(radians), 0f, -Mathf.Sin(radians)) * _currentSize;
                    }
                    _previewBeacon.Line.loop = false;
                    _previewBeacon.Line.positionCount = nodes.Length;
                    _previewBeacon.Line.SetPositions(nodes);
                    break;
                default:
                    throw Assert.CreateException();
            }

            // Trackpad input is applied after the nodes are built, so a resize shows on the next
            // tick; for example, size 9.8 plus a delta of 0.5 clamps to 10.
            if (_rightController.TrackpadTouchHeld)
            {
                if(_freezeBeaconPlacing)
                {
                    _rotationAdjust += _rightController.TrackpadDelta.x * 15f;
                }
                else
                {
                    _currentSize += _rightController.TrackpadDelta.y;
                    _currentSize = Mathf.Clamp(_currentSize, 1f, 10f);
                }
            }

            // Rotates the saved heading about world up by the accumulated trackpad angle.
            var forward = Quaternion.Euler(0f, _rotationAdjust, 0f) * _savedForward;
            var input = _rightController.GetAttachTransform(VrControllerAttachPoint.Trigger);
            var position = _freezeBeaconPlacing ? _savedPosition : input.position;
            var direction = _freezeBeaconPlacing ? forward : input.forward;
            RaycastHit hit;
            // Casts 100 units straight down on visible layers; if nothing tagged "VrTeleport" is
            // hit, the beacon keeps its previous pose.
            if (Physics.Raycast(new Ray(position, Vector3.down),
                out hit,
                100f,
                _sceneManager.VisibleLayerMask) && hit.transform.tag == "VrTeleport")
            {
                // The heading is flattened onto the horizontal plane so the beacon stays upright.
                var rotation = Quaternion.LookRotation(
                    Vector3.ProjectOnPlane(direction, Vector3.up),
                    Vector3.up);
                _previewBeacon.transform.position = hit.point;
                _previewBeacon.transform.rotation = rotation;
            }
        }

        void ConfirmTeleportPreview()
        {
            // The beacon is passed before GroupTeleportEnabled(false) despawns it back to the
            // pool.
            _groupTeleportClientHandler.TeleportUsers(_teleportPattern, _previewBeacon, _currentSize);
            GroupTeleportEnabled(false);
        }

        void CancelTeleportPreview()
        {
            // Clearing this stops Tick updates and trigger handling until the next preview starts.
            _isPlacing = false;
            if (_previewBeacon != null)
            {
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }
    }
}
