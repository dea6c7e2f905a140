/*
 * Lets a desktop user place a group teleport by clicking a floor tagged for teleport and dragging
 * to set facing and size, with a pooled beacon as a live preview. Signals turn the tool on and off
 * and pick the line, circle or arc pattern. Pointer down raycasts the floor, spawns the preview
 * and fixes a horizontal plane through the hit. Drag ticks project the pointer onto that plane to
 * set direction and size. Drop passes the pattern, beacon and size to the client handler, then
 * returns the beacon to the pool. Disabling the tool cancels a preview in progress.
 */
using System;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class StandaloneGroupTeleportToolHandler : DisposableCollectorBase, IInitializable
    {
        private readonly GroupTeleportEnabledSignal _groupTeleportEnabledSignal;
        private readonly GroupTeleportTypeSignal _groupTeleportTypeSignal;
        private readonly GroupTeleportClientHandler _groupTeleportClientHandler;
        private readonly IMgInputManager _inputManager;
        private readonly SceneManager _sceneManager;
        private readonly BeaconView.Pool _beaconPool;

        /// <summary>
        /// This is the pattern for the next preview drawn. It stays Line until the type signal
        /// sends another.
        /// </summary>
        private GroupTeleportClientHandler.TeleportPatterns _teleportPattern = GroupTeleportClientHandler.TeleportPatterns.Line;
        /// <summary>
        /// A horizontal plane through the first floor hit. Drag ticks project onto it, so direction
        /// and size are measured at the clicked height even when the pointer leaves the floor.
        /// </summary>
        private Plane _mouseDownPlane;
        private Vector3 _mouseDownPosition;
        private Vector3 _currentPosition;
        /// <summary>
        /// The previous values cache the last drawn state, so UpdateTeleportPreview skips
        /// rebuilding the line when nothing changed.
        /// </summary>
        private Vector3 _previousPosition;
        private Vector3 _currentForward;
        private Vector3 _previousForward;
        private float _currentSize;
        private float _previousSize;
        /// <summary>
        /// True from a floor hit on pointer down until the drop or a cancel. Drag ticks and drops
        /// are ignored while it is false.
        /// </summary>
        private bool _isPlacing;
        private bool _isEnabled;
        private BeaconView _previewBeacon;

        [Inject]
        public StandaloneGroupTeleportToolHandler(
            GroupTeleportEnabledSignal groupTeleportEnabledSignal,
            GroupTeleportTypeSignal groupTeleportTypeSignal,
            GroupTeleportClientHandler groupTeleportClientHandler,
            IMgInputManager inputManager,
            SceneManager sceneManager,
            BeaconView.Pool beaconPool)
        {
            _groupTeleportEnabledSignal = groupTeleportEnabledSignal;
            _groupTeleportTypeSignal = groupTeleportTypeSignal;
            _groupTeleportClientHandler = groupTeleportClientHandler;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _beaconPool = beaconPool;
        }

        public void Initialize()
        {
            // Each subscription is bound to this object's lifetime through AddTo.
            _groupTeleportEnabledSignal.AsObservable.Subscribe(GroupTeleportEnabled).AddTo(this);
            _groupTeleportTypeSignal.AsObservable.Subscribe(TeleportPatternChanged).AddTo(this);
            _inputManager.FallbackEvents.PointerDown.Subscribe(OnMouseDown).AddTo(this);
            _inputManager.FallbackEvents.DragSourceDrop.Subscribe(OnMouseDrop).AddTo(this);
            _inputManager.FallbackEvents.DragSourceTick.Subscribe(OnMouseTick).AddTo(this);
        }

        private void GroupTeleportEnabled(bool isEnabled)
        {
            _isEnabled = isEnabled;

            if(!_isEnabled)
            {
                // Turning the tool off mid-drag returns the beacon to the pool and ends placement.
                CancelTeleportPreview();
            }
        }

        private void TeleportPatternChanged(GroupTeleportClientHandler.TeleportPatterns newPattern)
        {
            _teleportPattern = newPattern;
        }

        private RaycastHit? RaycastToFloor(Ray ray, float maxDistance)
        {
            RaycastHit hit;
            // Only the first hit on the visible-or-hidden layers counts, and it must be tagged
            // "VrTeleport". Any other first hit gives null, even with teleport floor behind it.
            if(Physics.Raycast(ray, out hit, maxDistance, ExplorerConstants.LayerConstants.VisibleOrHiddenLayerMask)
                && hit.transform.CompareTag("VrTeleport"))
            {
                return hit;
            }

            return null;
        }

        private Vector3? GetRaycastPosition(IMgPointerEventArgs args)
        {
            var ray = GetViewportRay(args);
            // The floor search reaches at most 100 units from the camera.
            var raycast_hit = RaycastToFloor(ray, 100f);
            return (raycast_hit.HasValue) ? raycast_hit.Value.point : (Vector3?)null;
        }

        private Vector3? GetRaycastPosition(IMgPointerEventArgs args, Plane plane)
        {
            var ray = GetViewportRay(args);
            float distance;
            if(plane.Raycast(ray, out distance) || plane.flipped.Raycast(ray, out distance))
            {
                return ray.GetPoint(distance);
            }

            return null;
        }

        private Ray GetViewportRay(IMgPointerEventArgs args)
        {
            // Divides pixel coordinates by the screen size to get 0–1 viewport coordinates. For
            // example, a pointer at (960, 540) on a 1920×1080 screen gives (0.5, 0.5), the centre
            // ray.
            var viewportPosition = new Vector3(
                args.PointerScreenPosition.x / Screen.width,
                args.PointerScreenPosition.y / Screen.height,
                0);

            return _sceneManager.SceneCamera.Value.ViewportPointToRay(viewportPosition);
        }

        private void OnMouseDown(IMgPointerDownArgs args)
        {
            // Only unused left clicks can start a placement.
            if(args.IsUsed || args.Button != MouseButtons.Left)
            {
                return;
            }

            // Clicks with Control held are left to other handlers.
            if(!_isEnabled || args.IsControlDown)
            {
                return;
            }

            // The click is claimed for dragging before the floor test, so a click that misses the
            // floor is still claimed but starts no preview.
            args.UseForDrag(null);

            var maybeHit = GetRaycastPosition(args);

            if(maybeHit.HasValue)
            {
                StartTeleportPreview();
                _mouseDownPosition = maybeHit.Value;
                _mouseDownPlane = new Plane(Vector3.up, maybeHit.Value);
                _currentPosition = _mouseDownPosition;
                // The initial facing is the camera's forward flattened onto the horizontal, so the
                // beacon points away from the viewer before any drag.
                _currentForward = Vector3.ProjectOnPlane(_sceneManager.SceneCamera.Value.ForwardDirection, Vector3.up);
                UpdateTeleportPreview();
            }
        }

        private void OnMouseTick(IMgDragTickArgs args)
        {
            if(_isPlacing)
            {
                var maybeHit = GetRaycastPosition(args, _mouseDownPlane);

                // The drag is ignored until the pointer is more than 0.15 units from the press
                // point, so tiny movements don't set a near-zero facing.
                if(maybeHit.HasValue
                    && Vector3.Distance(maybeHit.Value, _mouseDownPosition) > 0.15f)
                {
                    // This is the raw offset on the horizontal plane. Only its direction matters
                    // to LookRotation, and its length feeds the size.
                    _currentForward = maybeHit.Value - _mouseDownPosition;
                    // Example: a drag of 0.5 units gives size 1, 4 units gives 4, and 25 units
                    // gives 10.
                    _currentSize = Mathf.Clamp(_currentForward.magnitude, 1f, 10f);
                    UpdateTeleportPreview();
                }
            }
        }

        private void OnMouseDrop(IMgDragDropArgs args)
        {
            // Only drops made during placement are consumed; all others pass through untouched.
            if(!args.IsUsed && _isPlacing)
            {
                args.Use();
                ConfirmTeleportPreview();
            }
        }

        private void StartTeleportPreview()
        {
            // An existing beacon is reused rather than spawning a second one.
            if(_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }

            _isPlacing = true;
            // Each new placement starts at size 1, the lower clamp bound.
            _currentSize = 1;
        }

        private void UpdateTeleportPreview()
        {
            if(_currentPosition != _previousPosition
                || _currentForward != _previousForward
                || _currentSize != _previousSize)
            {
                switch(_teleportPattern)
                {
                    case GroupTeleportClientHandler.TeleportPatterns.Line:
                    {
                        var points = new Vector3[2];
                        // The line runs from (-size, 0, size) to (size, 0, size) in local space,
                        // one size ahead of the beacon. For example, size 3 gives (-3,0,3) to
                        // (3,0,3).
                        points[0] = new Vector3(-1, 0f, 1) * _currentSize;
                        points[1] = new Vector3(1, 0f, 1) * _currentSize;
                        _previewBeacon.Line.loop = false;
                        _previewBeacon.Line.positionCount = points.Length;
                        _previewBeacon.Line.SetPositions(points);
                        break;
                    }
                    case GroupTeleportClientHandler.TeleportPatterns.Circle:
                    {
                        // Circle resolution grows with size: size 1 gives 32 points and size 10
                        // gives 50.
                        var points = new Vector3[30 + Mathf.CeilToInt(_currentSize) * 2];
                        for(int i = 0; i < points.Length; i++)
                        {
                            // Angles are evenly spaced and stop one step short of 2π, because loop
                            // joins the last point back to the first.
                            var angle = i * Mathf.PI * 2f / points.Length;
                            points[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _currentSize;
                        }
                        _previewBeacon.Line.loop = true;
                        _previewBeacon.Line.positionCount = points.Length;
                        _previewBeacon.Line.SetPositions(points);
                        break;
                    }
                    case GroupTeleportClientHandler.TeleportPatterns.Arc:
                    {
                        // Example: size 4 gives 19 points. The divisor of count minus one makes
                        // the angles run from π to 2π inclusive, so the arc goes from (size,0,0)
                        // through (0,0,size) to (-size,0,0), a half circle in front.
                        var points = new Vector3[15 + Mathf.CeilToInt(_currentSize)];
                        for(int i = 0; i < points.Length; i++)
                        {
                            var angle = i * Mathf.PI / (points.Length - 1) + Mathf.PI;
                            points[i] = new Vector3(-Mathf.Cos(angle), 0f, -Mathf.Sin(angle)) * _currentSize;
                        }
                        _previewBeacon.Line.loop = false;
                        _previewBeacon.Line.positionCount = points.Length;
                        _previewBeacon.Line.SetPositions(points);
                        break;
                    }
                    default:
                    {
                        // Any pattern other than the three handled ones raises an assertion
                        // exception.
                        throw Assert.CreateException();
                    }
                }

                _previousPosition = _currentPosition;
                _previousForward = _currentForward;
                _previousSize = _currentSize;
                
                _previewBeacon.transform.position = _currentPosition;
                // Every forward used here is horizontal, so the beacon only turns about the world
                // up axis.
                _previewBeacon.transform.rotation = Quaternion.LookRotation(_currentForward, Vector3.up);
            }
        }

        private void ConfirmTeleportPreview()
        {
            // The beacon goes to TeleportUsers while still spawned. CancelTeleportPreview then
            // returns it to the pool and clears placement.
            _groupTeleportClientHandler.TeleportUsers(_teleportPattern, _previewBeacon, _currentSize);
            CancelTeleportPreview();
        }

        private void CancelTeleportPreview()
        {
            _isPlacing = false;
            // With no beacon spawned, a cancel only clears the placing flag.
            if(_previewBeacon != null)
            {
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }
    }
}
