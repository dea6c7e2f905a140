/*
 * Binds a Unity Canvas to the Dalrelor input system. Construct runs first: it registers the canvas
 * with the shared registry, builds a coordinates helper, and makes sure a world-space raycast
 * target has a collider. After that, Unity lifecycle calls keep things in step. Destroy removes
 * the canvas from the registry, disable drops input focus, and resizes are passed to the helper.
 * Update throws if the render mode drifts from the one seen in Construct. In development builds it
 * also throws every 60 frames if UGUI behaviours sit beneath the canvas. SetSortingOrder re-sorts
 * the registry, so it needs Construct to have run.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Makes Unity keep a Canvas on this object, which Construct reads with GetComp&lt;Canvas&gt;.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class MgCanvas : MgMonoControl
    {
        // This is useful for example to disable a canvas that is the parent while still allowing
        // interactions within the canvas
        [SerializeField]
        bool _isInteractable = true;

        /// <summary>
        /// Only read in Construct, where a true value on a world-space canvas makes sure a collider
        /// exists.
        /// </summary>
        [SerializeField]
        bool _isRaycastTarget = true;

        Canvas _canvas;

        /// <summary>
        /// Set in OnDestroy; the assert there catches a second destroy of the same instance.
        /// </summary>
        bool _disposed;

        MgInputManager _inputManager;
        MgCanvasRegistry _registry;
        /// <summary>
        /// Captured in Construct and compared every Update, so a runtime render mode change throws.
        /// </summary>
        RenderMode _startRenderMode;
        MgCanvasCoordinatesHelper _coordHelper;
        /// <summary>
        /// Stays null unless Construct had to create a collider for a world-space raycast target.
        /// </summary>
        IMgWorldCanvasColliderUpdater _colliderUpdater;

        public bool IsInteractable
        {
            get { return _isInteractable; }
        }

        public bool IsRaycastTarget
        {
            get { return _isRaycastTarget; }
        }

        public Canvas Canvas
        {
            get { return _canvas; }
        }

        public MgCanvasCoordinatesHelper CoordHelper
        {
            get { return _coordHelper; }
        }

        public Camera CanvasCamera
        {
            // Reads the Canvas directly, so it needs Construct to have set _canvas.
            get { return _canvas.worldCamera; }
        }

        public MgCanvasRegistry Registry
        {
            get { return _registry; }
        }

        public MgInputManager InputManager
        {
            get { return _inputManager; }
        }

        [Inject]
        public void Construct(MgInputManager inputManager, MgCanvasRegistry registry)
        {
            _inputManager = inputManager;
            UseRaycastEvent = false;
            _canvas = this.GetComp<Canvas>();
            _registry = registry;

            // The registry asserts the canvas is not already present, so a second Construct on the
            // same instance fails there.
            registry.Add(this);

            // GetComponent may find no custom converter; the helper then falls back to its default
            // converter.
            _coordHelper = new MgCanvasCoordinatesHelper(_canvas, GetComponent<IMgCanvasWorldCoordinatesConverter>());
            _startRenderMode = _canvas.renderMode;

            if (_canvas.renderMode == RenderMode.WorldSpace && _isRaycastTarget)
            {
                // Make sure we have a collider that can be used for raycasting
                // First use an existing collider on this game object, in which
                // case the user is responsible for making sure it stays in sync with the RectTransform
                // Otherwise use a custom IMgWorldCanvasColliderUpdater attached to this game object
                // Otherwise just use Box Collider by default

                if (!gameObject.HasComp<Collider>())
                {
                    // A custom updater on this object takes precedence; otherwise a box collider
                    // updater is created.
                    _colliderUpdater = GetComponent<IMgWorldCanvasColliderUpdater>()
                        ?? new MgWorldCanvasBoxColliderUpdater();
                    _colliderUpdater.UpdateCollider(this);
                }

                // Either a collider the user already placed here or one created just above must
                // now exist.
                Assert.That(gameObject.HasComp<Collider>());
            }
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();

            // _coordHelper is only built in Construct, so a resize that arrives before injection
            // is ignored.
            if (_coordHelper != null)
            {
                _coordHelper.OnRectTransformDimensionsChange();
            }
        }

        protected override void OnDestroy()
        {
            Assert.That(!_disposed);
            _disposed = true;

            // The registry is null when Construct never ran; then there is nothing to remove and
            // only a warning is logged.
            if (_registry != null)
            {
                _registry.Remove(this);
            }
            else
            {
                Log.Warn("attempting to destroy a canvas that does not have a registry");
            }

            base.OnDestroy();
        }

        protected override void OnDisable()
        {
            // Drops input focus so that a disabled canvas does not keep receiving focused input.
            if (HasFocus)
            {
                InputManager.UnFocus(this);
            }

            base.OnDisable();
        }

        public void Update()
        {
            // The null check skips this test before Construct has set _canvas.
            if (_canvas != null && _canvas.renderMode != _startRenderMode)
            {
                throw Assert.CreateException(
                    "Changing canvas render mode at runtime is not currently supported by MgCanvas, for object '{0}'", name);
            }

            // Runs on frames whose count is a multiple of 60, such as 60, 120 and 180.
            if (Debug.isDebugBuild && (Time.frameCount % 60 == 0))
            {
                CheckForUguiControls();
            }
        }

        public void SetSortingOrder(int sortOrder)
        {
            Canvas.sortingOrder = sortOrder;
            // The registry orders active canvases by sortingOrder, so it has to re-sort after the
            // value changes.
            _registry.UpdateSortingOrder();
        }

        void CheckForUguiControls()
        {
            // Includes UIBehaviours on this game object itself and, by default, only those on
            // active children.
            var uiBehaviours = GetComponentsInChildren<UIBehaviour>();

            if (uiBehaviours.Length <= 0)
            {
                return;
            }

            // Lists each offending game object once; two behaviours on an object named "Button"
            // give "Button" a single time.
            throw Assert.CreateException("Found UGUI control underneath MGUI canvas.  This is not allowed!  Game Objects in question: {0}",
                uiBehaviours.Select(x => x.gameObject).Distinct().Select(x => x.name).Join(", "));
        }
    }
}
