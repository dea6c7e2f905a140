/*
 * Feeds VR controller pointing into the shared input manager, both as an extra raycaster and as
 * the source of mouse state. Initialize subscribes to each controller's connection stream. The
 * first connected controller registers this object with the manager, and losing both controllers
 * unregisters it. On each Raycast, every connected controller's active selectors cast a physics
 * ray, either a short touch ray or a pointer ray, and the hits are sorted nearest first. Each hit
 * is then routed to the UI render camera, to a world canvas's sub-raycaster, or into pooled
 * control hits. GetMouseState then reports the canvas position recorded during raycasting, plus
 * trackpad scroll and trigger state.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using VRTK;

namespace ModestTree.Mellevo.Explorer
{
    public class VrCustomRaycaster : DisposableCollectorBase, IInitializable, ICustomRaycaster, IMgMouseStateProvider
    {
        readonly VrControllerHandler _leftController;
        readonly VrControllerHandler _rightController;
        readonly MgInputManager _inputManager;
        readonly IInstantiator _instantiator;
        readonly MgRaycastHit.Pool _hitPool;
        readonly IMtCamera _camera;
        /// <summary>
        /// Holds the GameObject of the injected UI Transform; a hit on its collider is treated as a
        /// hit on the render texture showing the UI and is forwarded by texture coordinate.
        /// </summary>
        readonly GameObject _uiObject;
        readonly Camera _uiRenderCamera;
        /// <summary>
        /// Canvas whose coordinate helper converts render-texture coordinates into canvas
        /// positions; it is also the canvas passed in the context of those forwarded raycasts.
        /// </summary>
        MgCanvas _vrMenuCanvas;

        /// <summary>
        /// Last connection value seen from each controller's stream; Raycast skips a controller
        /// whose flag is false.
        /// </summary>
        bool _leftConnected;
        bool _rightConnected;
        /// <summary>
        /// True while this object is registered with the input manager, so adding and removing each
        /// happen once per transition rather than on every stream event.
        /// </summary>
        bool _added;

        /// <summary>
        /// Canvas found among the touch selections during the latest touch pass; reset to null at
        /// the start of each pass.
        /// </summary>
        MgCanvas _touchedCanvas;
        /// <summary>
        /// Nearest canvas collider hit by the latest physics ray, or null after a render-texture
        /// hit; when set, GetMouseState refreshes the position from the input manager.
        /// </summary>
        MgCanvas _lastRaycastCanvas;
        /// <summary>
        /// Canvas-space position reported by GetMouseState; written by render-texture hits, by
        /// touched canvases and by GetMouseState itself.
        /// </summary>
        Vector2 _lastCanvasRaycastPosition;

        /// <summary>
        /// Reused for every selector: cleared before each selector's cast, then filled and sorted
        /// by PopulateRaycastList.
        /// </summary>
        List<RaycastHit> _raycastHits = new List<RaycastHit>();
        /// <summary>
        /// Non-alloc hit buffer; it starts at 15 entries, doubles whenever a cast fills it, and
        /// never shrinks.
        /// </summary>
        RaycastHit[] _raycastBuffer = new RaycastHit[15];

        /// <summary>
        /// Total touch ray length in world units; the ray is centred on the selector tip, so it
        /// reaches 0.025 behind the tip and 0.025 ahead of it.
        /// </summary>
        float _touchRayLength = 0.05f;

        /// <summary>
        /// Scales trackpad delta into scroll: a delta of (0, 0.1) while the pad is touched becomes
        /// a scroll of (0, 0.6).
        /// </summary>
        public const float TouchpadScrollMultiplier = 6f;

        public VrCustomRaycaster([Inject(Id = "LeftController")] VrControllerHandler leftController,
            [Inject(Id = "RightController")] VrControllerHandler rightController,
            MgInputManager inputManager,
            IInstantiator instantiator,
            MgRaycastHit.Pool hitPool,
            IMtCamera camera,
            [Inject(Id = "UiGameObject")] Transform uiObject,
            [Inject(Id = "UiRenderCamera")] Camera uiRenderCamera,
            [Inject(Id = "VrMenuCanvas")] MgCanvas vrMenuCanvas)
        {
            _leftController = leftController;
            _rightController = rightController;
            _inputManager = inputManager;
            _instantiator = instantiator;
            _hitPool = hitPool;
            _camera = camera;
            _uiObject = uiObject.gameObject;
            _uiRenderCamera = uiRenderCamera;
            _vrMenuCanvas = vrMenuCanvas;
        }

        public void Initialize()
        {
            _leftController.IsConnectedStream
                .Subscribe(args =>
                {
                    IsConnectedChanged(_leftController, args);
                }).AddTo(this);

            _rightController.IsConnectedStream
                .Subscribe(args =>
                {
                    IsConnectedChanged(_rightController, args);
                }).AddTo(this);
        }

        /// <summary>
        /// Updates the flag for whichever controller changed, then reconciles registration. It
        /// registers on the first connection, and unregisters and clears the mouse-state override
        /// only once both controllers are disconnected. E.g. left connects (register), right
        /// connects (no change), left disconnects (still registered), right disconnects
        /// (unregister).
        /// </summary>
        void IsConnectedChanged(VrControllerHandler controller, bool newValue)
        {
            if (controller == _leftController)
            {
                _leftConnected = newValue;
            }

            if (controller == _rightController)
            {
                _rightConnected = newValue;
            }

            // Turning on
            if (!_added)
            {
                if (_leftConnected || _rightConnected)
                {
                    _added = true;
                    _inputManager.AddCustomRaycaster(this);
                    _inputManager.OverrideMouseStateProvider(this);
                }
            }

            // Turning off
            if (_added && !_leftConnected && !_rightConnected)
            {
                _added = false;
                _inputManager.RemoveCustomRaycaster(this);
                _inputManager.OverrideMouseStateProvider(null);
            }
        }

        /// <summary>
        /// Rays come from each connected controller's selectors rather than from a screen position;
        /// left controller hits reach the buffer before right controller hits.
        /// </summary>
        public void Raycast(Vector2 screenPos, List<MgRaycastHit> buffer)
        {
            if (_leftConnected)
            {
                RaycastInternal(_leftController, buffer);
            }

            if (_rightConnected)
            {
                RaycastInternal(_rightController, buffer);
            }
        }

        /// <summary>
        /// Only selectors whose selection type matches the controller's current type cast rays. For
        /// each such selector, hits on the UI render texture and on interactable canvases are
        /// forwarded into buffer at once, in nearest-first order. Control hits are held back and
        /// appended afterwards, tagged-priority controls before the rest.
        /// </summary>
        void RaycastInternal(VrControllerHandler controller, List<MgRaycastHit> buffer)
        {
            foreach (var selector in controller.Selectors)
            {
                if (selector.SelectionType != controller.SelectionType)
                {
                    continue;
                }

                _raycastHits.Clear();

                switch (selector.SelectionType)
                {
                    case VrControllerHandler.SelectionTypes.Touch:
                        GetTouchHits(controller, selector);
                        break;

                    case VrControllerHandler.SelectionTypes.Raycast:
                        GetRaycastHits(selector);
                        break;
                }

                // An empty hit list ends the whole method, so later matching selectors of this
                // controller are not processed on this call.
                if (_raycastHits.Count == 0)
                {
                    return;
                }

                // Both lists come from the shared pool and go back at the end of each selector
                // pass, after their contents have been copied into buffer.
                var prioritaryMgHitBuffer = ListPool<MgRaycastHit>.Instance.Spawn();
                var nonPrioritaryMgHitBuffer = ListPool<MgRaycastHit>.Instance.Spawn();

                foreach (var hit in _raycastHits)
                {
                    if (hit.collider.gameObject == _uiObject)
                    {
                        // If the ray hits our render texture, then forward it to the UI render camera
                        var raycaster = _uiRenderCamera.GetComponent<MgCameraRaycaster>();

                        // The camera raycaster is looked up on each such hit; on first use it is
                        // created through the instantiator, so it gets its dependencies injected.
                        if (raycaster == null)
                        {
                            raycaster = _instantiator.InstantiateComponent<MgCameraRaycaster>(_uiRenderCamera.gameObject);
                        }

                        Assert.That(raycaster != null);

                        // RaycastHit.textureCoord gives the UV at the hit point on a mesh
                        // collider, and that UV is used as the normalized position on the VR menu
                        // canvas.
                        var canvasPos = hit.textureCoord;
                        var rectPos = _vrMenuCanvas.CoordHelper.NormalizedCanvasPositionToCanvasPosition(canvasPos);
                        var mgCanvasContext = new MgRaycastCanvasContext(_vrMenuCanvas, rectPos, canvasPos);

                        raycaster.Raycast(canvasPos, null, mgCanvasContext, null, _inputManager.RootRaycastHit, buffer);

                        // Clearing the last raycast canvas keeps GetMouseState from overwriting
                        // this render-texture position with an input-manager lookup.
                        _lastCanvasRaycastPosition = rectPos;
                        _lastRaycastCanvas = null;
                        continue;
                    }

                    // If we hit a canvas collider, forward the hit to the objects on it
                    var canvasColliderHit = hit.collider.TryGetComp<MgCanvas>();

                    // A canvas that is not interactable falls through to the control handling
                    // below, like any other collider.
                    if (canvasColliderHit != null && canvasColliderHit.IsInteractable)
                    {
                        var raycaster = canvasColliderHit.GetComponent<ISubRaycaster>();

                        if (raycaster != null)
                        {
                            // World-space canvases are raycast by converting the physical hit
                            // point into a normalized canvas position.
                            var normalizedPos = canvasColliderHit.CoordHelper.WorldPositionToNormalizedCanvasPosition(hit.point);

                            raycaster.Raycast(normalizedPos, hit.point, null, null, _inputManager.RootRaycastHit, buffer);
                        }
                        // An interactable canvas hit never yields control hits, even when it has
                        // no sub-raycaster.
                        continue;
                    }

                    var monoControls = hit.collider.GetComponents<MgMonoControl>();

                    foreach (var control in monoControls)
                    {
                        // Controls carrying the RaycastPriority tag are placed before every
                        // untagged control for this selector, regardless of distance.
                        if (control.HasUnityTag("RaycastPriority"))
                        {
                            prioritaryMgHitBuffer.Add(_hitPool.Spawn(control, null, null, hit.point, _inputManager.RootRaycastHit));
                        }
                        else
                        {
                            nonPrioritaryMgHitBuffer.Add(_hitPool.Spawn(control, null, null, hit.point, _inputManager.RootRaycastHit));
                        }
                    }
                }

                buffer.AddRange(prioritaryMgHitBuffer);
                buffer.AddRange(nonPrioritaryMgHitBuffer);

                ListPool<MgRaycastHit>.Instance.Despawn(prioritaryMgHitBuffer);
                ListPool<MgRaycastHit>.Instance.Despawn(nonPrioritaryMgHitBuffer);
            }
        }

        /// <summary>
        /// Walks the controller's current selections in order and stops at the first one that is
        /// the UI render-texture object or carries an MgCanvas. Because the loop stops at the first
        /// canvas, reaching the render texture means no canvas came before it, so at most one of
        /// the two casts runs.
        /// </summary>
        void GetTouchHits(VrControllerHandler controller, VrControllerHandler.Selector selector)
        {
            var raycastMask = (LayerMask)~_camera.UnityCamera.cullingMask;
            raycastMask.value |= (1 << 2);
            raycastMask.value = ~raycastMask.value;

            _touchedCanvas = null;

            foreach (var selection in controller.CurrentSelections)
            {
                if (selection.Selected == null)
                {
                    continue;
                }

                if (selection.Selected == _uiObject)
                {
                    var forward = controller.transform.forward.normalized;
                    // Starting half a ray length behind the tip centres the 0.05 ray on it, so
                    // surfaces just in front of or just behind the tip are both caught.
                    var rayStart = selector.GetTipPosition() - forward * _touchRayLength / 2.0f;

                    PopulateRaycastList(new Ray(rayStart, forward), _touchRayLength);
                    break;
                }
                else
                {
                    // If the hit was a UI element we won't see a collider.  But we
                    // can still try to get a raycast it it has an MgCanvas
                    // This allows us to interact with the top portion of UI
                    // that's floating above the render texture
                    _touchedCanvas = selection.Selected.GetComponent<MgCanvas>();

                    if (_touchedCanvas != null)
                    {
                        break;
                    }
                }
            }

            if (_touchedCanvas != null)
            {
                var pos = selector.GetTipPosition();
                // For a canvas, the ray is aimed from the tip straight at the canvas plane and
                // made twice the tip's distance from it, so it reaches the plane and as far again
                // beyond it. E.g. a tip 0.1 from the plane gives a ray of length 0.2 toward it.
                var plane = new Plane(_touchedCanvas.transform.forward, _touchedCanvas.transform.position);
                var hitPos = plane.ClosestPointOnPlane(pos);
                var length = Vector3.Distance(pos, hitPos);
                var forward = (hitPos - pos).normalized;

                PopulateRaycastList(new Ray(pos, forward), length * 2.0f);

                // The reported position comes from the input manager's own lookup for the touched
                // canvas, or zero when that lookup has no value.
                var canvasPos = _inputManager.TryGetMouseCanvasPosition(_touchedCanvas);
                _lastCanvasRaycastPosition = canvasPos.HasValue ? canvasPos.Value : Vector2.zero;
            }
        }

        /// <summary>
        /// Pointer mode casts along the selector transform's forward, up to the selector's maximum
        /// distance.
        /// </summary>
        void GetRaycastHits(VrControllerHandler.Selector selector)
        {
            PopulateRaycastList(new Ray(selector.Transform.position, selector.Transform.forward), selector.MaxDistance);
        }

        /// <summary>
        /// Appends rather than replaces, so callers clear _raycastHits first. After sorting, the
        /// nearest hit whose collider carries an MgCanvas becomes _lastRaycastCanvas; if no hit
        /// does, the previous value stays.
        /// </summary>
        void PopulateRaycastList(Ray ray, float maxDistance)
        {
            // The mask is the main camera's culling mask with layer 2, Unity's built-in Ignore
            // Raycast layer, removed: invert, set bit 2, invert back. E.g. a culling mask of
            // 0b0111 becomes 0b0011.
            var raycastMask = (LayerMask)~_camera.UnityCamera.cullingMask;
            raycastMask.value |= (1 << 2);
            raycastMask.value = ~raycastMask.value;

            int count;

            while (true)
            {
                count = Physics.RaycastNonAlloc(ray, _raycastBuffer, maxDistance, raycastMask);

                // A full buffer may mean hits were dropped, so the buffer doubles (15, 30, 60,
                // ...) and the cast repeats until it returns fewer hits than the buffer holds.
                if (count == _raycastBuffer.Length)
                {
                    _raycastBuffer = new RaycastHit[2 * _raycastBuffer.Length];
                }
                else
                {
                    break;
                }
            }

            for (int i = 0; i < count; i++)
            {
                _raycastHits.Add(_raycastBuffer[i]);
            }

            // RaycastNonAlloc does not order its hits, so sorting nearest first gives both the
            // routing loop and the canvas lookup below a consistent order.
            _raycastHits.Sort(CompareRaycasts);

            for (int i = 0; i < _raycastHits.Count; i++)
            {
                var canvas = _raycastHits[i].collider.gameObject.GetComponent<MgCanvas>();

                if (canvas != null)
                {
                    _lastRaycastCanvas = canvas;
                    break;
                }
            }
        }

        /// <summary>
        /// Orders hits by ascending distance; equal distances compare as 0, and List.Sort is not
        /// stable, so the order of such ties is not fixed.
        /// </summary>
        static int CompareRaycasts(RaycastHit hit1, RaycastHit hit2)
        {
            if (hit2.distance < hit1.distance)
            {
                return 1;
            }
            else if (hit2.distance > hit1.distance)
            {
                return -1;
            }

            return 0;
        }

        // Used to track hover events and to include scroll wheel events on canvases
        public MgMouseState GetMouseState()
        {
            if (_lastRaycastCanvas != null)
            {
                // For canvases that we're only raycasted by a hit's textureCoord
                // (like UI rendertexture), track the last canvas hit that so we know
                // which is the last hovered canvas for MgMouseState
                var canvasPos = _inputManager.TryGetMouseCanvasPosition(_lastRaycastCanvas);
                _lastCanvasRaycastPosition = canvasPos.HasValue ? canvasPos.Value : Vector2.zero;
            }

            // The left controller is checked first: if it is connected and has a selector matching
            // its current type, its state is returned and the right controller is never consulted.
            foreach (var selector in _leftController.Selectors)
            {
                if (!_leftConnected || selector.SelectionType != _leftController.SelectionType)
                {
                    continue;
                }

                if (_leftController.SelectionType == VrControllerHandler.SelectionTypes.Raycast
                    || _leftController.SelectionType == VrControllerHandler.SelectionTypes.Touch)
                {
                    // Touchpad up/down gets universally converted into scroll wheel events
                    // It's a natural conversion so this seems to work well
                    var scrollDelta = _leftController.TrackpadTouchHeld ? _leftController.TrackpadDelta * TouchpadScrollMultiplier : Vector2.zero;
                    // The left button counts as down either on the press frame or while the
                    // trigger stays held; otherwise no button is reported.
                    var buttonState = _leftController.TriggerPressDown || _leftController.TriggerPressHeld ? MgMouseButtonState.LeftButtonDown : MgMouseButtonState.Nothing;

                    // The position is the shared field rather than a per-controller value, so it
                    // holds whatever the latest raycast or the refresh above stored.
                    return new MgMouseState(_lastCanvasRaycastPosition, scrollDelta, buttonState, true);
                }
            }

            foreach (var selector in _rightController.Selectors)
            {
                if (selector.SelectionType != _rightController.SelectionType)
                {
                    continue;
                }

                if (_rightController.SelectionType == VrControllerHandler.SelectionTypes.Raycast
                    || _rightController.SelectionType == VrControllerHandler.SelectionTypes.Touch)
                {
                    // Touchpad up/down gets universally converted into scroll wheel events
                    // It's a natural conversion so this seems to work well
                    var scrollDelta = _rightController.TrackpadTouchHeld ? _rightController.TrackpadDelta * TouchpadScrollMultiplier : Vector2.zero;
                    // Same mapping as for the left controller: scroll from the touched trackpad,
                    // and the left button while the trigger is pressed or held.
                    var buttonState = _rightController.TriggerPressDown || _rightController.TriggerPressHeld ? MgMouseButtonState.LeftButtonDown : MgMouseButtonState.Nothing;

                    return new MgMouseState(_lastCanvasRaycastPosition, scrollDelta, buttonState, true);
                }
            }

            // If we didn't get a state, then return Default
            // If we do this the rest of the app won't know that the last mouse state is invalid
            // and it will keep executing event on the last Mouse State
            return new MgMouseState();
        }
    }
}
