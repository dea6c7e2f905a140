/*
 * Lets a user place a group teleport by right-dragging on the floor. A press on a teleport-tagged
 * surface spawns a pooled beacon preview, dragging sets its direction and size, and releasing
 * hands the pattern, beacon and size to GroupTeleportClientHandler. The enable and pattern signals
 * gate the tool and choose the outline it draws. The mouse callbacks share the drag anchor, the
 * floor plane and the current and last drawn position, forward and size through fields. _isPlacing
 * marks an active preview, and disabling the tool cancels it.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class StandaloneGroupTeleportToolHandler : DisposableCollectorBase, IInitializable
    {
        readonly GroupTeleportEnabledSignal _groupTeleportEnabledSignal;
        readonly GroupTeleportTypeSignal _groupTeleportTypeSignal;
        GroupTeleportClientHandler.TeleportPatterns _teleportPattern = GroupTeleportClientHandler.TeleportPatterns.Line;

        readonly GroupTeleportClientHandler _groupTeleportClientHandler;
        readonly MgInputManager _inputManager;
        readonly SceneManager _sceneManager;
        readonly IMtCamera _camera;
        readonly BeaconView.Pool _beaconPool;

        /// <summary>
        /// Set on mouse down to the horizontal plane through the pressed floor point; later drag
        /// ticks are projected onto this plane.
        /// </summary>
        Plane _mouseDownPlane;
        Vector3 _mouseDownPosition;

        /// <summary>
        /// The previous values record what the beacon last showed, which lets UpdateTeleportPreview
        /// skip redrawing when nothing has changed.
        /// </summary>
        Vector3 _currentPosition;
        Vector3 _previousPosition;

        Vector3 _currentForward;
        Vector3 _previousForward;

        private float _currentSize;
        private float _previousSize;

        private bool _isPlacing;
        private bool _isEnabled;

        BeaconView _previewBeacon;

        [Inject]
        public StandaloneGroupTeleportToolHandler(
            GroupTeleportEnabledSignal groupTeleportEnabledSignal,
            GroupTeleportTypeSignal groupTeleportTypeSignal,
            GroupTeleportClientHandler groupTeleportClientHandler,
            MgInputManager inputManager,
            SceneManager sceneManager,
            IMtCamera camera,
            BeaconView.Pool beaconPool)
        {
            _groupTeleportEnabledSignal = groupTeleportEnabledSignal;
            _groupTeleportTypeSignal = groupTeleportTypeSignal;
            _groupTeleportClientHandler = groupTeleportClientHandler;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _camera = camera;
            _beaconPool = beaconPool;
        }

        public void Initialize()
        {
            _groupTeleportEnabledSignal.AsObservable.Subscribe(GroupTeleportEnabled)
        .AddTo(this);
            _groupTeleportTypeSignal.AsObservable.Subscribe(TeleportPatternChanged)
            .AddTo(this);
            _inputManager.RootControl.MouseDownStream
                .Subscribe(OnMouseDown)
                .AddTo(this);

            _inputManager.RootControl.DragSourceDropStream
                .Subscribe(OnMouseDrop)
                .AddTo(this);

            _inputManager.RootControl.DragSourceTickStream
                .Subscribe(OnMouseTick)
                .AddTo(this);
        }

        void GroupTeleportEnabled(bool isEnabled)
        {
            _isEnabled = isEnabled;

            if (!_isEnabled)
            {
                CancelTeleportPreview();
            }
        }
        void TeleportPatternChanged(GroupTeleportClientHandler.TeleportPatterns newPattern)
        {
            _teleportPattern = newPattern;
        }
        /// <summary>
        /// A hit counts only if it lies within maxDistance, on the scene's visible layers, on an
        /// object that carries the teleport tag; any other hit, or a miss, gives null.
        /// </summary>
        RaycastHit? RaycastToFloor(Ray ray, float maxDistance)
        {
            var hitInfo = new RaycastHit();
            if (Physics.Raycast(ray, out hitInfo, maxDistance, _sceneManager.VisibleLayerMask))
            {
                if (hitInfo.transform.tag == ExplorerPlayerConstants.TagConstants.TeleportTag)
                {
                    return hitInfo;
                }
            }

            return null;
        }

        Vector3? GetRaycastPosition(MgMouseArgsBase args)
        {
            // The args are not used. The mouse position is divided by the screen size to get
            // viewport coordinates; for example, (960, 540) on a 1920x1080 screen becomes (0.5,
            // 0.5).
            var viewportPoint = new Vector3(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height, 0f);
            var ray = _camera.ViewportPointToRay(viewportPoint);

            var hit = RaycastToFloor(ray, 100f);
            if (hit == null)
            {
                return null;
            }

            return hit.Value.point;
        }

        Vector3? GetRaycastPosition(MgMouseArgsBase args, Plane plane)
        {
            var viewportPoint = new Vector3(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height, 0f);
            var ray = _camera.ViewportPointToRay(viewportPoint);

            float distance;
            // Returns null when neither the plane nor its flipped copy reports a hit along the
            // ray.
            if (!plane.Raycast(ray, out distance) && !plane.flipped.Raycast(ray, out distance))
            {
                return null;
            }

            return ray.GetPoint(distance);
        }
        void OnMouseDown(MgMouseDownArgs args)
        {
            // Placement starts only on an unused right-button press without Control while the tool
            // is enabled.
            if (args.IsUsed || !_isEnabled || args.Button != MouseButtons.Right || args.IsControlDown)
            {
                return;
            }

            // The press is claimed for dragging before the floor test, so it stays claimed even
            // when the ray misses and no preview starts.
            args.UseForDrag();

            var startingPoint = GetRaycastPosition(args);

            if (startingPoint != null)
            {
                // StartTeleportPreview must come first, because it spawns the beacon that
                // UpdateTeleportPreview draws on.
                StartTeleportPreview();

                _mouseDownPosition = startingPoint.Value;
                _mouseDownPlane = new Plane(Vector3.up, startingPoint.Value);

                _currentPosition = _mouseDownPosition;
                // The initial facing is the camera's forward direction flattened onto the
                // horizontal plane.
                _currentForward = Vector3.ProjectOnPlane(_camera.ForwardDirection, Vector3.up);

                UpdateTeleportPreview();
            }
        }

        // On drag, update the preview
        void OnMouseTick(MgDragTickArgs args)
        {
            if (_isPlacing)
            {
                var currentPoint = GetRaycastPosition(args, _mouseDownPlane);
                // Moves of 0.15 units or less from the anchor are ignored, which keeps the last
                // direction and size. Size is the drag length clamped to 1..10: a drag of 3.2
                // gives 3.2, a drag of 0.5 gives 1 and a drag of 14 gives 10.
                if (currentPoint != null && Vector3.Distance(currentPoint.Value, _mouseDownPosition) > 0.15f)
                {
                    _currentForward = currentPoint.Value - _mouseDownPosition;
                    _currentSize = Mathf.Clamp(_currentForward.magnitude, 1f, 10f);

                    UpdateTeleportPreview();
                }
            }
        }

        // On mouse up, confirm the teleport
        void OnMouseDrop(MgDragDropArgs args)
        {
            // Drops that are already used, or that arrive while no preview is active, are left for
            // other handlers.
            if (args.IsUsed || !_isPlacing)
            {
                return;
            }

            // Take responsibility for handling this event
            args.Use();
            ConfirmTeleportPreview();
        }

        void StartTeleportPreview()
        {
            if (_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }
            _isPlacing = true;
            // Each new preview starts at size 1 until a drag changes it.
            _currentSize = 1f;
        }

        void UpdateTeleportPreview()
        {
            if (_currentPosition == _previousPosition && _currentForward == _previousForward && _currentSize == _previousSize)
            {
                return;
            }
            // Shapes are built in local space with +z as forward. Line is the segment from
            // (-s,0,s) to (s,0,s). Circle is a closed ring of radius s with 30 + 2*ceil(s) points,
            // for example 32 points at s = 1 and 50 at s = 10. Arc is an open half ring of 15 +
            // ceil(s) points running from (s,0,0) through (0,0,s) to (-s,0,0), for example 16
            // points at s = 1.
            switch (_teleportPattern)
            {
                case GroupTeleportClientHandler.TeleportPatterns.Line:
                    var linePositions = new Vector3[2];
                    linePositions[0] = new Vector3(-1f, 0, 1) * _currentSize;
                    linePositions[1] = new Vector3(1f, 0, 1) * _currentSize;
                    _previewBeacon.Line.loop = false;
                    _previewBeacon.Line.positionCount = linePositions.Length;
                    _previewBeacon.Line.SetPositions(linePositions);

                    break;
                case GroupTeleportClientHandler.TeleportPatterns.Circle:
                    var circlePositions = new Vector3[30 + (Mathf.CeilToInt(_currentSize) * 2)];
                    for (int i = 0; i < circlePositions.Length; i++)
                    {
                        float alpha = (i * (float)Math.PI * 2) / circlePositions.Length;
                        circlePositions[i] = new Vector3(Mathf.Cos(alpha), 0, Mathf.Sin(alpha)) * _currentSize;
                    }

                    _previewBeacon.Line.loop = true;
                    _previewBeacon.Line.positionCount = circlePositions.Length;
                    _previewBeacon.Line.SetPositions(circlePositions);


                    break;
                case GroupTeleportClientHandler.TeleportPatterns.Arc:
                    var arcPositions = new Vector3[15 + Mathf.CeilToInt(_currentSize)];
                    for (int i = 0; i < arcPositions.Length; i++)
                    {
                        float alpha = ((i * (float)Math.PI) / (arcPositions.Length - 1)) + (float)Math.PI;
                        arcPositions[i] = new Vector3(-Mathf.Cos(alpha), 0, -Mathf.Sin(alpha)) * _currentSize;
                    }
                    _previewBeacon.Line.loop = false;
                    _previewBeacon.Line.positionCount = arcPositions.Length;
                    _previewBeacon.Line.SetPositions(arcPositions);


                    break;
                default:
                    throw Assert.CreateException();
            }

            _previousPosition = _currentPosition;
            _previousForward = _currentForward;
            _previousSize = _currentSize;
            _previewBeacon.transform.position = _currentPosition;
            // LookRotation turns the beacon's local +z toward the current forward, so the shapes
            // face along the drag direction.
            _previewBeacon.transform.rotation = Quaternion.LookRotation(_currentForward, Vector3.up);
        }

        void ConfirmTeleportPreview()
        {
            // The beacon is handed over before CancelTeleportPreview despawns it, so it is passed
            // while still spawned.
            _groupTeleportClientHandler.TeleportUsers(_teleportPattern, _previewBeacon, _currentSize);
            CancelTeleportPreview();
        }

        void CancelTeleportPreview()
        {
            // Also runs when the tool is disabled; if no beacon is spawned, it only clears
            // _isPlacing.
            _isPlacing = false;

            if (_previewBeacon != null)
            {
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }
    }
}
