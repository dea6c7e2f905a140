/*
 * Lets the user place a beacon by right-dragging on the floor. Mouse down on a surface tagged
 * VrTeleport spawns a pooled preview at the hit point. Drag ticks aim and size the preview against
 * a horizontal plane through that point. The drop hands the final pose, radius and lights flag to
 * BeaconClientHandler, then returns the preview to the pool. Signals toggle the tool, the light
 * ring and beacon removal; the lights and remove signals reach ExplorerClient only when online and
 * presenting.
 */
using System;
using Galmelia.Zenject.Signals.Old;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class StandaloneBeaconToolHandler : DisposableCollectorBase, IInitializable
    {
        readonly PlaceBeaconEnabledSignal _placeBeaconEnabledSignal;

        readonly BeaconClientHandler _beaconClientHandler;
        readonly ExplorerClient _client;
        readonly Mgui.MgInputManager _inputManager;
        readonly Util.IMtCamera _camera;

        readonly BeaconView.Pool _beaconPool;

        readonly BeaconLightsEnabledSignal _beaconLightsEnabledSignal;
        readonly RemoveBeaconSignal _removeBeaconSignal;
        readonly SceneManager _sceneManager;
        
        /// <summary>
        /// _isEnabled gates new placements. _showLights is kept even offline because it decides
        /// whether the preview draws a ring and is copied into the placed beacon's data.
        /// </summary>
        bool _isEnabled;
        bool _showLights;
        
        /// <summary>
        /// True between a successful mouse down and the drop or a cancel. Tick and drop events are
        /// ignored while it is false.
        /// </summary>
        bool _isPlacing;

        /// <summary>
        /// Horizontal plane through the first floor hit. Later drag rays are intersected with this
        /// plane rather than with scene geometry.
        /// </summary>
        Plane _mouseDownPlane;
        Vector3 _mouseDownPosition;
        Vector3 _currentPosition;
        /// <summary>
        /// The _previous fields hold the last drawn values, so UpdatePlacingPreview can skip
        /// redundant redraws.
        /// </summary>
        Vector3 _previousPosition;
        Vector3 _currentForward;
        Vector3 _previousForward;
        float _currentSize;
        float _previousSize;
        
        bool _currentLights;
        bool _previousLights;
        
        /// <summary>
        /// Pooled preview, non-null only while placing. It is spawned once per placement and
        /// despawned on confirm or cancel.
        /// </summary>
        BeaconView _previewBeacon;

        [Inject]
        public StandaloneBeaconToolHandler(
            PlaceBeaconEnabledSignal placeBeaconEnabledSignal,
            Mgui.MgInputManager inputManager,
            BeaconClientHandler beaconClientHandler,
            Util.IMtCamera camera,
            BeaconView.Pool beaconPool,
            BeaconLightsEnabledSignal beaconLightsEnabledSignal,
            RemoveBeaconSignal removeBeaconSignal,
            ExplorerClient client,
            SceneManager sceneManager)
        {
            _placeBeaconEnabledSignal = placeBeaconEnabledSignal;
            _inputManager = inputManager;
            _beaconClientHandler = beaconClientHandler;
            _camera = camera;
            _client = client;
            _beaconPool = beaconPool;
            _beaconLightsEnabledSignal = beaconLightsEnabledSignal;
            _removeBeaconSignal = removeBeaconSignal;
            _sceneManager = sceneManager;
        }


        public void Initialize()
        {
            // Each subscription is registered with this collector through AddTo, which ties it to
            // this object's disposal.
            _placeBeaconEnabledSignal.AsObservable.Subscribe(BeaconEnabledChanged).AddTo(this);
            _beaconLightsEnabledSignal.AsObservable.Subscribe(ShowLightsChanged).AddTo(this);

            _removeBeaconSignal.AsObservable.Subscribe(RemoveBeacon).AddTo(this);
            
            _inputManager.RootControl.MouseDownStream.Subscribe(OnMouseDown).AddTo(this);
            _inputManager.RootControl.DragSourceDropStream.Subscribe(OnMouseDrop).AddTo(this);
            _inputManager.RootControl.DragSourceTickStream.Subscribe(OnMouseTick).AddTo(this);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        void BeaconEnabledChanged(bool isEnabled)
        {
            _isEnabled = isEnabled;

            if (!_isEnabled)
            {
                CancelPlacingPreview();
            }
        }
        
        void ShowLightsChanged(bool showLights)
        {
            // The flag is stored first so the local preview reacts even when the client call is
            // skipped.
            _showLights = showLights;
            if (!_client.IsOnline || !_client.IsPresenter)
            {
                return;
            }

            _client.ToolEnableBeaconLights(_showLights);
        }

        void RemoveBeacon()
        {
            if (!_client.IsOnline || !_client.IsPresenter)
            {
                return;
            }

            _client.ToolBeaconRemoved();
        }

        /// <summary>
        /// Accepts a hit only when the nearest object on the visible layers within maxDistance
        /// carries the VrTeleport tag. A hit on anything else in front of the floor yields null
        /// rather than a farther hit.
        /// </summary>
        RaycastHit? RaycastToFloor(Ray ray, float maxDistance)
        {
            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, maxDistance, _sceneManager.VisibleLayerMask)
                && hit.transform.tag == "VrTeleport")
            {
                return hit;
            }

            return null;
        }

        Vector3? GetRaycastPosition(Mgui.MgMouseArgsBase args)
        {
            // The args are not read. The ray comes from the current mouse position divided by the
            // screen size, which gives viewport coordinates from 0 to 1.
            var viewportPos = new Vector3(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height, 0);
            var ray = _camera.ViewportPointToRay(viewportPos);

            var hit = RaycastToFloor(ray, 100f);

            return hit == null ? null : (Vector3?) hit.Value.point;
        }

        Vector3? GetRaycastPosition(Mgui.MgMouseArgsBase args, Plane plane)
        {
            var viewportPos = new Vector3(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height, 0);
            var ray = _camera.ViewportPointToRay(viewportPos);

            float distance;
            // Tests the plane as given and then flipped. When neither reports a hit, the tick
            // leaves the preview unchanged.
            if (!plane.Raycast(ray, out distance) && !plane.flipped.Raycast(ray, out distance))
            {
                return null;
            }

            return ray.GetPoint(distance);
        }

        void OnMouseDown(Mgui.MgMouseDownArgs args)
        {
            if (args.IsUsed || !_isEnabled || args.Button != MouseButtons.Right || args.IsControlDown)
            {
                return;
            }

            // The press is claimed for dragging before the floor test, so it is consumed even when
            // the ray misses and no preview starts.
            args.UseForDrag(null);

            var position = GetRaycastPosition(args);
            if (position != null)
            {
                StartPlacingPreview();
                _mouseDownPosition = position.Value;
                _mouseDownPlane = new Plane(Vector3.up, position.Value);
                _currentPosition = _mouseDownPosition;
                // Initial facing is the camera's forward direction flattened onto the horizontal,
                // and the radius starts at 1.
                _currentForward = Vector3.ProjectOnPlane(_camera.ForwardDirection, Vector3.up);
                _currentSize = 1f;
                UpdatePlacingPreview();
            }
        }

        void OnMouseTick(Mgui.MgDragTickArgs args)
        {
            if (_isPlacing)
            {
                var position = GetRaycastPosition(args, _mouseDownPlane);
                // The beacon stays at the press point; only its facing and radius follow the drag.
                // Moves within 0.15 units are ignored, so the forward vector given to LookRotation
                // is never shorter than that. A drag of 0.5 gives size 1 after clamping, 4.2 stays
                // 4.2, and 12 gives 10.
                if (position != null && Vector3.Distance(position.Value, _mouseDownPosition) > 0.15f)
                {
                    _currentForward = position.Value - _mouseDownPosition;
                    _currentSize = Mathf.Clamp(_currentForward.magnitude, 1f, 10f);
                    UpdatePlacingPreview();
                }
            }
        }

        void OnMouseDrop(Mgui.MgDragDropArgs args)
        {
            if (!args.IsUsed && _isPlacing)
            {
                // Marks the drop as used before confirming, so a drop already used elsewhere is
                // skipped by the check above.
                args.Use();
                ConfirmPlacingPreview();
            }
        }

        void StartPlacingPreview()
        {
            _isPlacing = true;
            // Reuses an existing preview rather than spawning a second one.
            if (_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }
        }

        void UpdatePlacingPreview()
        {
            // Skips redrawing when position, facing and size all match the last drawn values.
            if (_currentPosition == _previousPosition && _currentForward == _previousForward &&
                _currentSize == _previousSize)
            {
                return;
            }

            if (_showLights)
            {
                // Ring resolution grows with radius: 30 points plus two per unit of the rounded-up
                // size. For example, size 3.2 gives 30 + 4 * 2 = 38 points, spaced 2π/38 apart at
                // radius 3.2 around the origin.
                var positions = new Vector3[30 + Mathf.CeilToInt(_currentSize) * 2];
                for (var i = 0; i < positions.Length; i++)
                {
                    var angle = i * Mathf.PI * 2.0f / positions.Length;
                    positions[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * _currentSize;
                }
                
                _previewBeacon.Line.loop = true;
                _previewBeacon.Line.positionCount = positions.Length;
                _previewBeacon.Line.SetPositions(positions);
            }
            else
            {
                _previewBeacon.Line.positionCount = 0;
            }

            _previousPosition = _currentPosition;
            _previousForward = _currentForward;
            _previousSize = _currentSize;
            _previewBeacon.transform.position = _currentPosition;
            _previewBeacon.transform.rotation = Quaternion.LookRotation(_currentForward, Vector3.up);
        }

        /// <summary>
        /// Uses the preview's transform rather than the _current fields, so it sends the last drawn
        /// pose. CancelPlacingPreview then clears the placing state and returns the preview to the
        /// pool.
        /// </summary>
        void ConfirmPlacingPreview()
        {
            var data = new BeaconViewData
            {
                Position = _previewBeacon.transform.position,
                Rotation = _previewBeacon.transform.rotation,
                ShowLights = _showLights,
                AreaRadius = _currentSize
            };

            _beaconClientHandler.PlaceBeacon(data);
            CancelPlacingPreview();
        }

        void CancelPlacingPreview()
        {
            _isPlacing = false;
            if (_previewBeacon != null)
            {
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }
    }
}
