/*
 * Lets the right XR controller place a beacon on surfaces tagged "VrTeleport". While the tool is
 * enabled and the controller is tracked, Tick raycasts every frame; a valid hit spawns a pooled
 * preview beacon that follows the end of the interactor's curve. Pressing the trigger freezes the
 * beacon and records a horizontal plane through it. While the trigger is held, where the
 * controller ray meets that plane sets the radius and facing, and releasing sends the placement
 * through BeaconClientHandler. Remove and light-toggle signals become ExplorerClient commands only
 * when the client is connected and is the presenter.
 */
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class XrBeaconToolHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly ExplorerClient _explorerClient;
        readonly BeaconClientHandler _beaconClientHandler;
        readonly PlaceBeaconEnabledSignal _placeBeaconEnabledSignal;
        readonly ExplorerXrControllerHandler _controllerHandler;
        readonly RemoveBeaconSignal _removeBeaconSignal;
        readonly BeaconView.Pool _beaconPool;
        readonly BeaconLightsEnabledSignal _beaconLightsEnabledSignal;
        readonly ModelManager _modelManager;

        /// <summary>
        /// Bounds in world units for the radius set by dragging; MinSize is also the value the
        /// radius returns to after a confirm or cancel.
        /// </summary>
        private const float MinSize = 1;
        private const float MaxSize = 10;

        /// <summary>
        /// _showLights is copied into each placement and decides whether the radius circle is
        /// drawn.
        /// </summary>
        bool _showLights;
        bool _isToolEnabled;
        /// <summary>
        /// _hasValidTarget is recomputed every Tick; _isPlacing is true while a preview beacon is
        /// out of the pool.
        /// </summary>
        bool _hasValidTarget;
        bool _isPlacing;
        /// <summary>
        /// True between trigger press and release; the beacon's position stays fixed and the drag
        /// sets radius and rotation instead.
        /// </summary>
        bool _freezeBeaconPlacing;

        /// <summary>
        /// Radius the circle was last built for; null means no circle is drawn, so the line is
        /// rebuilt only when the size actually changes.
        /// </summary>
        float? _beaconPreviewLineSize;
        /// <summary>
        /// _savedPosition and _triggerDownPlane are set on trigger press and cleared on release or
        /// cancel; UpdatePlacingPreview reads both with .Value while frozen.
        /// </summary>
        Vector3? _savedPosition;
        Plane? _triggerDownPlane;
        float _currentSize;

        BeaconView _previewBeacon;
        
        [Inject]
        public XrBeaconToolHandler(
            BeaconClientHandler beaconClientHandler,
            PlaceBeaconEnabledSignal placeBeaconEnabledSignal,
            ExplorerXrControllerHandler controllerHandler,
            RemoveBeaconSignal removeBeaconSignal,
            BeaconView.Pool beaconPool,
            BeaconLightsEnabledSignal beaconLightsEnabledSignal,
            ExplorerClient explorerClient,
            ModelManager modelManager)
        {
            _beaconClientHandler = beaconClientHandler;
            _placeBeaconEnabledSignal = placeBeaconEnabledSignal;
            _controllerHandler = controllerHandler;
            _removeBeaconSignal = removeBeaconSignal;
            _beaconPool = beaconPool;
            _beaconLightsEnabledSignal = beaconLightsEnabledSignal;
            _explorerClient = explorerClient;
            _modelManager = modelManager;
        }

        public void Initialize()
        {
            // Every subscription is added to this collector, so disposing the handler ends them
            // all.
            _placeBeaconEnabledSignal.AsObservable
                .Subscribe(ToolEnabledChanged)
                .AddTo(this);
            _removeBeaconSignal.AsObservable
                .Subscribe(RemoveBeacon)
                .AddTo(this);
            _beaconLightsEnabledSignal.AsObservable
                .Subscribe(ShowLightsChanged)
                .AddTo(this);
            _controllerHandler.IsRightControllerTriggerDown
                .Subscribe(OnRightControllerTriggerPressed)
                .AddTo(this);
            _controllerHandler.IsRightControllerTracked
                .Subscribe(OnRightControllerTracked)
                .AddTo(this);
        }

        void ToolEnabledChanged(bool isEnabled)
        {
            _isToolEnabled = isEnabled;
            UpdatePreviewBeaconState();
        }

        void OnRightControllerTracked(bool isTracked)
        {
            UpdatePreviewBeaconState();
        }

        void UpdatePreviewBeaconState()
        {
            // Tool off or controller untracked cancels any preview; otherwise losing the target
            // cancels only when not frozen, so a drag may leave the teleport surface, and gaining
            // a target starts a preview.
            if (!_isToolEnabled || !_controllerHandler.IsRightControllerTracked.Value)
            {
                if (_isPlacing)
                {
                    CancelPlacingPreview();
                }
            }
            else
            {
                if (_isPlacing && !_hasValidTarget && !_freezeBeaconPlacing)
                {
                    CancelPlacingPreview();
                }
                else if (_hasValidTarget && !_isPlacing)
                {
                    StartPlacingPreview();
                }
            }
        }

        void ShowLightsChanged(bool showLights)
        {
            // The flag is stored before the connection check, so later placements carry the latest
            // value even when no command is sent.
            _showLights = showLights;

            if (!_explorerClient.IsConnected.Value || !_explorerClient.IsPresenter)
            {
                return;
            }

            _explorerClient.IssueToolEnableBeaconLightsCommand(_showLights);
        }

        void RemoveBeacon()
        {
            if (!_explorerClient.IsConnected.Value || !_explorerClient.IsPresenter)
            {
                return;
            }

            _explorerClient.IssueToolBeaconRemoveCommand();
        }

        public void Tick()
        {
            if (_isToolEnabled && _controllerHandler.IsRightControllerTracked.Value)
            {
                var attachTransform = _controllerHandler.RightNearFarInteractor.attachTransform;
                Ray ray = new Ray(attachTransform.position, attachTransform.forward);
                // Raycast reaches 100 units against the combined layer masks; the target counts
                // only when the first object hit is tagged "VrTeleport".
                _hasValidTarget = (Physics.Raycast(ray, out RaycastHit hitInfo, 100,
                    ExplorerConstants.LayerConstants.VisibleOrHiddenLayerMask | ExplorerConstants.LayerConstants.HitPointLayer)) && hitInfo.transform.tag == "VrTeleport";
                
                UpdatePreviewBeaconState();
            }
            else
            {
                _hasValidTarget = false;
                UpdatePreviewBeaconState();
            }

            // Runs after the state update, so a preview started this frame is positioned in the
            // same frame.
            if (_isPlacing && _controllerHandler.IsRightControllerTracked.Value)
            {
                UpdatePlacingPreview();
            }
        }

        void OnRightControllerTriggerPressed(bool isPressed)
        {
            // Trigger changes are ignored while no preview exists.
            if (!_isPlacing)
            {
                return;
            }
            
            if (isPressed)
            {
                // The press freezes the beacon where it stands and keeps a horizontal plane
                // through it for measuring the drag.
                _freezeBeaconPlacing = true;

                _savedPosition = _previewBeacon.transform.position;
                _triggerDownPlane = new Plane(Vector3.up, _previewBeacon.transform.position);
            }
            else if (!isPressed && _freezeBeaconPlacing)
            {
                ConfirmPlacingPreview();

                _freezeBeaconPlacing = false;
                _savedPosition = null;
                _triggerDownPlane = null;
                // Only the drag state is reset; _isPlacing stays true, so the preview goes on
                // following the target after a placement.
                _currentSize = MinSize;
            }
        }

        void StartPlacingPreview()
        {
            // An existing preview beacon is reused; CancelPlacingPreview returns it to the pool.
            if (_previewBeacon == null)
            {
                _previewBeacon = _beaconPool.Spawn();
            }
            
            _isPlacing = true;
            _currentSize = MinSize;
        }

        void UpdatePlacingPreview()
        {
            if (_freezeBeaconPlacing)
            {
                var attachTransform = _controllerHandler.RightNearFarInteractor.attachTransform;
                Ray ray = new Ray(attachTransform.position, attachTransform.forward);
                // hitPoint is where the controller ray meets the trigger plane; it is null when
                // neither plane test reports a hit.
                Vector3? hitPoint = _triggerDownPlane.Value.Raycast(ray, out float distanceToPoint) || _triggerDownPlane.Value.flipped.Raycast(ray, out distanceToPoint) ? ray.GetPoint(distanceToPoint) : null;
                // Example: saved at (0,0,0) and hit at (3,0,4) gives distance 5 and size 5; a hit
                // 0.4 away clamps to 1; no hit gives MaxSize 10.
                var distance = hitPoint != null ? Vector3.Distance(_savedPosition.Value, hitPoint.Value) : MaxSize;
                _currentSize = Mathf.Clamp(distance, MinSize, MaxSize);
                
                if(hitPoint != null)
                {
                    var direction = hitPoint.Value - _savedPosition.Value;
                    // The beacon turns to face from the saved position toward the hit point,
                    // keeping world up.
                    _previewBeacon.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                }
            }
            else if (_hasValidTarget)
            {
                // Unfrozen, the preview sits on the end point of the interactor's curve; the bool
                // result of TryGetCurveEndPoint is not checked.
                _controllerHandler.RightNearFarInteractor.TryGetCurveEndPoint(out var endPoint);
                _previewBeacon.transform.position = endPoint;
            }
            else
            {
                // Cancel despawns and nulls the beacon, so the method returns before the line code
                // touches it.
                CancelPlacingPreview();
                return;
            }

            // The radius circle is drawn only while dragging with lights on; otherwise an existing
            // circle is cleared by setting positionCount to 0.
            if (_showLights && _freezeBeaconPlacing)
            {
                if (_beaconPreviewLineSize == null || _currentSize != (float)_beaconPreviewLineSize)
                {
                    UpdatePreviewBeaconLine();
                }
            }
            else if (_beaconPreviewLineSize != null)
            {
                _beaconPreviewLineSize = null;
                _previewBeacon.Line.positionCount = 0;
            }
        }

        void UpdatePreviewBeaconLine()
        {
            _beaconPreviewLineSize = _currentSize;
            // Point count grows with radius: size 1 gives 32 points, size 10 gives 50; points are
            // spaced evenly on a circle of radius _currentSize in the XZ plane, and loop joins the
            // last to the first.
            Vector3[] points = new Vector3[30 + Mathf.CeilToInt(_currentSize) * 2];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = i * Mathf.PI * 2 / points.Length;
                points[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * _currentSize;
            }
            _previewBeacon.Line.loop = true;
            _previewBeacon.Line.positionCount = points.Length;
            _previewBeacon.Line.SetPositions(points);
        }

        void ConfirmPlacingPreview()
        {
            // AreaRadius divides the world radius by the model scale; for example, size 4 at scale
            // 2 gives 2.
            BeaconViewData viewData = new()
            {
                LocalPosition = _previewBeacon.transform.localPosition,
                LocalRotation = _previewBeacon.transform.localRotation,
                ShowLights = _showLights,
                AreaRadius = _currentSize / _modelManager.Scale
            };

            _beaconClientHandler.PlaceBeacon(viewData);
        }

        void CancelPlacingPreview()
        {
            // Resets every placement field so the next StartPlacingPreview begins fresh; the
            // beacon is despawned only if held, so calling this twice does no harm.
            _isPlacing = false;
            _freezeBeaconPlacing = false;
            _savedPosition = null;
            _triggerDownPlane = null;
            _currentSize = MinSize;
            _beaconPreviewLineSize = null;

            if(_previewBeacon != null)
            {
                _beaconPool.Despawn(_previewBeacon);
                _previewBeacon = null;
            }
        }

    }
}
