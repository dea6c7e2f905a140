/*
 * Lets the right XR controller choose a group teleport target, shown as a pooled beacon on
 * surfaces tagged "VrTeleport". Placement follows the same steps as the beacon tool: Tick raycasts
 * for a target, a preview beacon follows the interactor curve, a trigger press freezes it, and
 * dragging across a horizontal plane sets size and facing. Unlike the beacon tool, an outline in
 * the chosen pattern (Line, Circle or Arc) is drawn whenever a preview exists. Releasing the
 * trigger calls TeleportUsers with the pattern, the preview beacon and the size, then swaps in a
 * fresh pooled beacon.
 */
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class XrGroupTeleportHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly GroupTeleportClientHandler _groupTeleportClientHandler;
        readonly GroupTeleportEnabledSignal _groupTeleportEnabledSignal;
        readonly GroupTeleportTypeSignal _groupTeleportTypeSignal;
        readonly ExplorerXrControllerHandler _controllerHandler;
        readonly BeaconView.Pool _beaconPool;
        
        /// <summary>
        /// Bounds in world units for the pattern size; MinSize is also the value restored after a
        /// confirm or cancel.
        /// </summary>
        private const float MinSize = 1;
        private const float MaxSize = 10;
        
        bool _isToolEnabled;
        bool _hasValidTarget;
        bool _isPlacing;

        /// <summary>
        /// Size the outline was last built for; null forces a rebuild on the next preview update.
        /// </summary>
        float? _beaconPreviewLineSize;
        bool _freezeBeaconPlacing;
        /// <summary>
        /// _savedPosition and _triggerDownPlane are set on trigger press and read with .Value while
        /// frozen.
        /// </summary>
        Vector3? _savedPosition;
        Plane? _triggerDownPlane;
        float _currentSize;

        BeaconView _previewBeacon;
        /// <summary>
        /// Pattern used for the outline and the teleport until the type signal sends another.
        /// </summary>
        GroupTeleportClientHandler.TeleportPatterns _teleportPattern = GroupTeleportClientHandler.TeleportPatterns.Line;

        [Inject]
        public XrGroupTeleportHandler(
            GroupTeleportClientHandler groupTeleportClientHandler,
            GroupTeleportEnabledSignal groupTeleportEnabledSignal,
            GroupTeleportTypeSignal groupTeleportTypeSignal,
            ExplorerXrControllerHandler controllerHandler,
            BeaconView.Pool beaconPool)
        {
            _groupTeleportClientHandler = groupTeleportClientHandler;
            _groupTeleportEnabledSignal = groupTeleportEnabledSignal;
            _groupTeleportTypeSignal = groupTeleportTypeSignal;
            _controllerHandler = controllerHandler;
            _beaconPool = beaconPool;
        }

        public void Initialize()
        {
            _groupTeleportEnabledSignal.AsObservable
                .Subscribe(GroupTeleportEnabled)
                .AddTo(this);
            _groupTeleportTypeSignal.AsObservable
                .Subscribe(TeleportPatternChanged)
                .AddTo(this);
            _controllerHandler.IsRightControllerTriggerDown
                .Subscribe(OnRightControllerTriggerPressed)
                .AddTo(this);
            _controllerHandler.IsRightControllerTracked
                .Subscribe(OnRightControllerTracked)
                .AddTo(this);
        }

        void GroupTeleportEnabled(bool isEnabled)
        {
            _isToolEnabled = isEnabled;
            UpdateTeleportPreviewState();
        }

        void OnRightControllerTracked(bool isTracked)
        {
            UpdateTeleportPreviewState();
        }

        void UpdateTeleportPreviewState()
        {
            // Tool off or controller untracked cancels any preview; otherwise losing the target
            // cancels only when not frozen, so a drag may leave the surface, and gaining a target
            // starts a preview.
            if (!_isToolEnabled || !_controllerHandler.IsRightControllerTracked.Value)
            {
                if (_isPlacing)
                {
                    CancelTeleportPreview();
                }
            }
            else
            {
                if (_isPlacing && !_hasValidTarget && !_freezeBeaconPlacing)
                {
                    CancelTeleportPreview();
                }
                else if (_hasValidTarget && !_isPlacing)
                {
                    StartTeleportPreview();
                }
            }
        }

        void TeleportPatternChanged(GroupTeleportClientHandler.TeleportPatterns newPattern)
        {
            // Only stored here; the next UpdatePreviewBeaconLine call draws with it.
            _teleportPattern = newPattern;
        }

        public void Tick()
        {
            if (_isToolEnabled && _controllerHandler.IsRightControllerTracked.Value)
            {
                var attachTransform = _controllerHandler.RightNearFarInteractor.attachTransform;
                Ray ray = new Ray(attachTransform.position, attachTransform.forward);
                // Raycast reaches 100 units; the target counts only when the first object hit is
                // tagged "VrTeleport".
                _hasValidTarget = (Physics.Raycast(ray, out RaycastHit hitInfo, 100,
                    ExplorerConstants.LayerConstants.VisibleOrHiddenLayerMask | ExplorerConstants.LayerConstants.HitPointLayer)) && hitInfo.transform.tag == "VrTeleport";
                
                UpdateTeleportPreviewState();
            }
            else
            {
                _hasValidTarget = false;
                UpdateTeleportPreviewState();
            }

            // Runs after the state update, so a preview started this frame is positioned at once.
            if (_isPlacing && _controllerHandler.IsRightControllerTracked.Value)
            {
                UpdateTeleportPreview();
            }
        }
        
        void OnRightControllerTriggerPressed(bool isPressed)
        {
            if (!_isPlacing)
            {
                return;
            }
            
            if (isPressed)
            {
                // The press freezes the beacon and keeps a horizontal plane through it for
                // measuring the drag.
                _freezeBeaconPlacing = true;

                _savedPosition = _previewBeacon.transform.position;
                _triggerDownPlane = new Plane(Vector3.up, _previewBeacon.transform.position);
            }
            else if (!isPressed && _freezeBeaconPlacing)
            {
                ConfirmTeleportPreview();

                _freezeBeaconPlacing = false;
                _savedPosition = null;
                _triggerDownPlane = null;
                // _isPlacing stays true, so a new preview follows the target right after a
                // teleport.
                _currentSize = MinSize;
            }
        }

        void StartTeleportPreview()
        {
            if (_previewBeacon == null)
            {
                // An existing preview beacon is reused; CancelTeleportPreview returns it to the
                // pool.
                _previewBeacon = _beaconPool.Spawn();
            }
            
            _isPlacing = true;
            _currentSize = MinSize;
        }

        void UpdateTeleportPreview()
        {
            // The ray is built up front but used only in the frozen branch.
            var attachTransform = _controllerHandler.RightNearFarInteractor.attachTransform;
            Ray ray = new Ray(attachTransform.position, attachTransform.forward);
            
            if (_freezeBeaconPlacing)
            {
                // hitPoint is where the controller ray meets the trigger plane, or null when
                // neither plane test reports a hit.
                Vector3? hitPoint = _triggerDownPlane.Value.Raycast(ray, out float distanceToPoint) || _triggerDownPlane.Value.flipped.Raycast(ray, out distanceToPoint) ? ray.GetPoint(distanceToPoint) : null;
                // Example: saved at (0,0,0) and hit at (6,0,8) gives distance 10; a hit 0.5 away
                // clamps to 1; no hit gives MaxSize 10.
                var distance = hitPoint != null ? Vector3.Distance(_savedPosition.Value, hitPoint.Value) : MaxSize;
                _currentSize = Mathf.Clamp(distance, MinSize, MaxSize);
                
                if(hitPoint != null)
                {
                    var direction = hitPoint.Value - _savedPosition.Value;
                    _previewBeacon.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                }
            }
            else if (_hasValidTarget)
            {
                // Unfrozen, the preview sits on the curve end point; the bool result of
                // TryGetCurveEndPoint is not checked.
                _controllerHandler.RightNearFarInteractor.TryGetCurveEndPoint(out var endPoint);
                _previewBeacon.transform.position = endPoint;
            }
            else
            {
                // Cancel has despawned and nulled the beacon, so nothing below may run.
                CancelTeleportPreview();
                return;
            }

            // The outline is drawn while following as well as while dragging, and rebuilt only
            // when the size differs from the last one drawn.
            if (_beaconPreviewLineSize == null || _currentSize != (float)_beaconPreviewLineSize)
            {
                UpdatePreviewBeaconLine();
            }
        }

        void UpdatePreviewBeaconLine()
        {
            _beaconPreviewLineSize = _currentSize;
            
            switch (_teleportPattern)
            {
                case GroupTeleportClientHandler.TeleportPatterns.Line:
                {
                    // Line is a single open segment ahead of the centre: size 3 runs from (-3,0,3)
                    // to (3,0,3).
                    Vector3[] points = new Vector3[]
                    {
                        new Vector3(-1, 0, 1) * _currentSize,
                        new Vector3(1, 0, 1) * _currentSize
                    };
                    _previewBeacon.Line.loop = false;
                    _previewBeacon.Line.positionCount = points.Length;
                    _previewBeacon.Line.SetPositions(points);
                    break;
                }
                case GroupTeleportClientHandler.TeleportPatterns.Circle:
                {
                    // Closed circle of radius size; size 1 gives 32 points and size 10 gives 50.
                    Vector3[] points = new Vector3[30 + Mathf.CeilToInt(_currentSize) * 2];
                    for (int i = 0; i < points.Length; i++)
                    {
                        float angle = i * Mathf.PI * 2 / points.Length;
                        points[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * _currentSize;
                    }
                    _previewBeacon.Line.loop = true;
                    _previewBeacon.Line.positionCount = points.Length;
                    _previewBeacon.Line.SetPositions(points);
                    break;
                }
                case GroupTeleportClientHandler.TeleportPatterns.Arc:
                {
                    // Half circle with 15 + ceil(size) points, 16 at size 1 and 25 at size 10;
                    // dividing by Length - 1 puts the last point exactly at the end angle.
                    Vector3[] points = new Vector3[15 + Mathf.CeilToInt(_currentSize)];
                    for(int i = 0; i < points.Length; i++)
                    {
                        // Angles run from π to 2π; with the negated cos and sin, the points go
                        // from (size,0,0) through (0,0,size) to (-size,0,0).
                        float angle = i * Mathf.PI / (points.Length - 1) + Mathf.PI;
                        points[i] = new Vector3(-Mathf.Cos(angle), 0, -Mathf.Sin(angle)) * _currentSize;
                    }
                    _previewBeacon.Line.loop = false;
                    _previewBeacon.Line.positionCount = points.Length;
                    _previewBeacon.Line.SetPositions(points);
                    break;
                }
                default:
                    // Any pattern value outside these three throws.
                    throw Assert.CreateException();
            }
        }

        void ConfirmTeleportPreview()
        {
            // The used beacon goes back to the pool and a fresh one replaces it; its outline is
            // drawn at the confirmed size, and after the caller resets _currentSize to MinSize the
            // next preview update redraws it smaller.
            _groupTeleportClientHandler.TeleportUsers(_teleportPattern, _previewBeacon, _currentSize);
            
            _beaconPool.Despawn(_previewBeacon);
            _previewBeacon = _beaconPool.Spawn();
            
            UpdatePreviewBeaconLine();
        }

        void CancelTeleportPreview()
        {
            // Resets every placement field so the next StartTeleportPreview begins fresh;
            // despawning only a held beacon makes repeat calls harmless.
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
