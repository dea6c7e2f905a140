/*
 * Lazily finds and caches the nearest enclosing Canvas, its MgCanvas component and that
 * component's input manager for a UI control. The cache is refreshed on enable, when the canvas
 * hierarchy changes, and when the parent changes while active, and the accessors fill it on first
 * use if it is empty. The cached input manager replaces the injected one whenever a canvas is
 * found. On disable, a focused control gives up focus.
 */
using UnityEngine;
using ModestTree;
using Zenject;
using System;

namespace ModestTree.Dalrelor
{
    [RequireComponent(typeof(RectTransform))]
    public class MgUiControl : MgMonoControl
    {
        [NonSerialized]
        private MgCanvas _mgCanvas;
        [NonSerialized]
        protected Canvas _canvas;
        [NonSerialized]
        private MgInputManager _inputManager;

        [Inject]
        public void DalreLorControlConstructor(MgInputManager inputManager)
        {
            _inputManager = inputManager;
        }

        public MgInputManager InputManager
        {
            get
            {
                if (_inputManager == null)
                {
                    CacheCanvas();
                }

                return _inputManager;
            }
        }

        public MgCanvas MgCanvas
        {
            get
            {
                if (_mgCanvas == null)
                {
                    CacheCanvas();
                }

                return _mgCanvas;
            }
        }

        /// <summary>
        /// Hides the inherited canvas member with the cached Canvas.
        /// </summary>
        public new Canvas canvas
        {
            get
            {
                if (_canvas == null)
                {
                    CacheCanvas();
                }

                return _canvas;
            }
        }

        /// <summary>
        /// Reads the _mgCanvas field directly rather than the MgCanvas property, so the cache must
        /// already be filled, for example by OnEnable.
        /// </summary>
        public FlatRectTransform CalculateFlatRectTransform()
        {
            return _mgCanvas.CoordHelper.FlattenRectTransform(RectTransform);
        }

        protected override void OnCanvasHierarchyChanged()
        {
            base.OnCanvasHierarchyChanged();
            CacheCanvas();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();

            if (!IsActive)
                return;

            CacheCanvas();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            CacheCanvas();
        }

        protected override void OnDisable()
        {
            if (HasFocus)
            {
                InputManager.UnFocus(this);
            }

            base.OnDisable();
        }

        /// <summary>
        /// Only active parents are searched, and the first canvas returned is used. That canvas
        /// must have an MgCanvas component, and the pooled list is returned whether or not a canvas
        /// is found.
        /// </summary>
        private void CacheCanvas()
        {
            var canvases = MgListPool<Canvas>.Get();
            gameObject.GetComponentsInParent<Canvas>(false, canvases);

            if (canvases.Count > 0)
            {
                _canvas = canvases[0];
                _mgCanvas = _canvas.GetComponent<MgCanvas>();
                Assert.IsNotNull(_mgCanvas, "Could not find MgCanvas component on Canvas game object");
                _inputManager = _mgCanvas.InputManager;
            }

            MgListPool<Canvas>.Release(canvases);
        }
    }
}
