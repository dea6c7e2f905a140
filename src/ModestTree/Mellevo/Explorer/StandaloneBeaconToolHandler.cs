/*
 * Runs the beacon placement tool. While placing is enabled, a left press on a VrTeleport-tagged
 * surface spawns a pooled preview beacon. Dragging across a horizontal plane through the press
 * point then turns and resizes the preview, and the drop sends the result to
 * BeaconClientHandler.PlaceBeacon. Signals toggle the tool and the light ring and request removal;
 * the lights and removal signals issue explorer commands only when connected as presenter. A
 * placement runs through StartPlacingPreview, UpdatePlacingPreview, and then ConfirmPlacingPreview
 * or CancelPlacingPreview.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class StandaloneBeaconToolHandler : DisposableCollectorBase, IInitializable
    {
        private readonly BeaconLightsEnabledSignal _beaconLightsEnabledSignal;
        private readonly PlaceBeaconEnabledSignal _placeBeaconEnabledSignal;
        private readonly RemoveBeaconSignal _removeBeaconSignal;
        private readonly BeaconClientHandler _beaconClientHandler;
        private readonly ExplorerClient _explorerClient;
        private readonly IMgInputManager _inputManager;
        private readonly SceneManager _sceneManager;
        private readonly ModelManager _modelManager;
        private readonly BeaconView.Pool _beaconPool;

        private bool _isEnabled;
        private bool _showLights;
        private bool _isPlacing;

        /// <summary>
        /// Horizontal plane through the press point. Drag ticks intersect the pointer ray with it,
        /// so the beacon keeps following the pointer even off the floor mesh.
        /// </summary>
        private Plane _mouseDownPlane;
        private Vector3 _mouseDownPosition;
        private Vector3 _currentPosition;
        /// <summary>
        /// The previous values hold the last rendered state; UpdatePlacingPreview compares against
        /// them to skip redundant rebuilds.
        /// </summary>
        private Vector3 _previousPosition;
        private Vector3 _currentForward;
        private Vector3 _previousForward;
        private float _currentSize;
        private float _previousSize;
        private BeaconView _previewBeacon;

        [Inject]
        public StandaloneBeaconToolHandler(
            PlaceBeaconEnabledSignal placeBeaconEnabledSignal, IMgInputManager inputManager,
            BeaconClientHandler beaconClientHandler, SceneManager sceneManager, BeaconView.Pool beaconPool,
            BeaconLightsEnabledSignal beaconLightsEnabledSignal, RemoveBeaconSignal removeBeaconSignal,
            ExplorerClient explorerClient, ModelManager modelManager)
        {
            _placeBeaconEnabledSignal = placeBeaconEnabledSignal;
            _inputManager = inputManager;
            _beaconClientHandler = beaconClientHandler;
            _sceneManager = sceneManager;
            _explorerClient = explorerClient;
            _beaconLightsEnabledSignal = beaconLightsEnabledSignal;
            _removeBeaconSignal = removeBeaconSignal;
            _beaconPool = beaconPool;
            _modelManager = modelManager;
        }
        
        public void Initialize()
        {
            _placeBeaconEnabledSignal.AsObservable.Subscribe(BeaconEnabledChanged).AddTo(this);
            _beaconLightsEnabledSignal.AsObservable.Subscribe(ShowLightsChanged).AddTo(this);
            _removeBeaconSignal.AsObservable.Subscribe(RemoveBeacon).AddTo(this);
            _inputManager.FallbackEvents.PointerDown.Subscribe(OnMouseDown).AddTo(this);
            _inputManager.FallbackEvents.DragSourceDrop.Subscribe(OnMouseDrop).AddTo(this);
            _inputManager.FallbackEvents.DragSourceTick.Subscribe(OnMouseTick).AddTo(this);
        }

        /// <summary>
        /// Subscriptions were registered with AddTo(this), and this override only defers to the
        /// base Dispose.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        private void BeaconEnabledChanged(bool isEnabled)
        {
            _isEnabled = isEnabled;
            if (!_isEnabled)
            {
                CancelPlacingPreview();
            }
        }

        private void ShowLightsChanged(bool showLights)
        {
            _showLights = showLights;
            // The lights flag is stored locally in every case, but the command is issued only when
            // connected as presenter.
            if (!_explorerClient.IsConnected.Value || !_explorerClient.IsPresenter)
            {
                return;
            }
            
            _explorerClient.IssueToolEnableBeaconLightsCommand(_showLights);
        }
        
        private void RemoveBeacon()
        {
            if (!_explorerClient.IsConnected.Value || !_explorerClient.IsPresenter)
            {
                return;
            }

            _explorerClient.IssueToolBeaconRemoveCommand();
        }

        private RaycastHit? RaycastToFloor(Ray ray, float maxDistance)
        {
            // Uses only the first hit on the visible-or-hidden layers, and only if that hit is
            // tagged VrTeleport, so a closer untagged collider blocks placement.
            if (Physics.Raycast(ray, out RaycastHit hit, maxDistance, ExplorerConstants.LayerConstants.VisibleOrHiddenLayerMask)
                && hit.transform.CompareTag("VrTeleport"))
            {
                return hit;
            }
            return null;
        }

        private Vector3? GetRaycastPosition(IMgPointerEventArgs args)
        {
            Ray ray = GetViewportRay(args);
            var hit = RaycastToFloor(ray, 100);
            if (!hit.HasValue)
            {
                return null;
            }
            return hit.Value.point;
        }

        private Vector3? GetRaycastPosition(IMgPointerEventArgs args, Plane plane)
        {
            Ray ray = GetViewportRay(args);
            // Tries the plane and then its flipped copy, so a ray crossing from either side yields
            // a point; a ray parallel to the plane yields null.
            if (!plane.Raycast(ray, out float hitDistance) && !plane.flipped.Raycast(ray, out hitDistance))
            {
                return null;
            }
            return ray.GetPoint(hitDistance);
        }

        private Ray GetViewportRay(IMgPointerEventArgs args)
        {
            // Dividing the pixel position by the screen size gives viewport coordinates in the
            // 0..1 range for the scene camera's ray.
            Vector3 viewportPosition = new Vector3(
                args.PointerScreenPosition.x / Screen.width,
                args.PointerScreenPosition.y / Screen.height,
                0);
            
            return _sceneManager.SceneCamera.Value.ViewportPointToRay(viewportPosition);
        }

        private void OnMouseDown(IMgPointerDownArgs args)
        {
            if (args.IsUsed || args.Button != MouseButtons.Left)
            {
                return;
            }

            if (!_isEnabled || args.IsControlDown)
            {
                return;
            }

            // The press is claimed for dragging before the floor raycast, so a press that misses
            // the floor is still consumed even though no preview starts.
            args.UseForDrag(null);
            
            var position = GetRaycastPosition(args);
            if (!position.HasValue)
            {
                return;
            }

            StartPlacingPreview();
            _mouseDownPosition = position.Value;
            _mouseDownPlane = new Plane(Vector3.up, position.Value);
            _currentPosition = _mouseDownPosition;
            // The preview first faces the camera's forward direction flattened onto the
            // horizontal, at size 1.
            _currentForward = Vector3.ProjectOnPlane(_sceneManager.SceneCamera.Value.ForwardDirection, Vector3.up);
            _currentSize = 1;
            UpdatePlacingPreview();
        }

        private void OnMouseTick(IMgDragTickArgs args)
        {
            if (!_isPlacing)
            {
                return;
            }
            
            var position = GetRaycastPosition(args, _mouseDownPlane);
            // Drags within 0.15 units of the press point are ignored, so a click keeps the
            // camera-facing default. Beyond that, the drag vector sets the facing and a clamped
            // size: a 0.5 drag gives 1, 4.2 gives 4.2, and 12 gives 10.
            if (position.HasValue && Vector3.Distance(position.Value, _mouseDownPosition) > 0.15f)
            {
                _currentForward = (position.Value - _mouseDownPosition);
                _currentSize = Mathf.Clamp(_currentForward.magnitude, 1, 10);
                UpdatePlacingPreview();
            }
        }

        private void OnMouseDrop(IMgDragDropArgs args)
        {
            // Placement happens only if no other handler has already used the drop.
            if (!args.IsUsed && _isPlacing)
            {
                args.Use();
                ConfirmPlacingPreview();
            }
        }

        private void StartPlacingPreview()
        {
            _isPlacing = true;
            // A preview left from an earlier press is reused rather than spawning another.
            if (_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }
        }

        private void UpdatePlacingPreview()
        {
            // If all three values are exactly equal to the last rendered ones, the whole update is
            // skipped, including the transform writes.
            if (_currentPosition == _previousPosition
                && _currentForward == _previousForward
                && _currentSize == _previousSize)
            {
                return;
            }

            if (_showLights)
            {
                // The ring gets 30 points plus two per unit of rounded-up size, so size 1 gives 32
                // points and size 3.4 gives 38. Point i sits at angle i·2π/count on a circle of
                // radius _currentSize in the XZ plane.
                Vector3[] positions = new Vector3[30 + Mathf.CeilToInt(_currentSize) * 2];
                for (int i = 0; i < positions.Length; i++)
                {
                    float theta = i * Mathf.PI * 2 / positions.Length;
                    positions[i] = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta)) * _currentSize;
                }
                _previewBeacon.Line.loop = true;
                _previewBeacon.Line.positionCount = positions.Length;
                _previewBeacon.Line.SetPositions(positions);
            }
            else
            {
                // With lights off, the ring is hidden by emptying the line.
                _previewBeacon.Line.positionCount = 0;
            }

            _previousPosition = _currentPosition;
            _previousForward = _currentForward;
            _previousSize = _currentSize;

            // The world hit point is passed through InverseScaleBy with the model scale vector
            // before it is stored as the preview's localPosition.
            _previewBeacon.transform.localPosition = _currentPosition.InverseScaleBy(_modelManager.ScaleVector);
            _previewBeacon.transform.localRotation = Quaternion.LookRotation(_currentForward, Vector3.up);
        }

        private void ConfirmPlacingPreview()
        {
            // The values are read from the preview before CancelPlacingPreview despawns it.
            // AreaRadius divides the drawn size by the model scale, so size 4 at scale 2 gives 2.
            var beaconData = new BeaconViewData
            {
                LocalPosition = _previewBeacon.transform.localPosition,
                LocalRotation = _previewBeacon.transform.localRotation,
                ShowLights = _showLights,
                AreaRadius = _currentSize / _modelManager.Scale
            };

            _beaconClientHandler.PlaceBeacon(beaconData);
            CancelPlacingPreview();
        }

        private void CancelPlacingPreview()
        {
            // Works with or without a preview: it clears the placing flag and returns any preview
            // to the pool.
            _isPlacing = false;
            if (_previewBeacon != null)
            {
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }
    }
}
