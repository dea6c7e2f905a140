/*
 * Runs a debug-build overlay that shows which control is bound to each MgDebuggingEventTypes value
 * and details of the top raycast hit. Zenject calls Initialize once, which creates one canvas, a
 * raycast detail panel parented to it, and one MgDebuggingTypeHandler per enum value, each built
 * from its matching entry in Settings.Items. After that, callers push data in through SetControl
 * and SetTopRaycastHit, and Tick toggles the overlay and passes the shared enabled flag on to
 * every type handler.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgDebuggingHandler : IMgDebuggingHandler, IInitializable, ITickable
    {
        const string EditorPrefsKeyIsEnabled = "MgDebuggingHandler.IsEnabled";

        /// <summary>
        /// Filled by Initialize with one handler per enum value, so it is empty until Initialize
        /// has run.
        /// </summary>
        readonly Dictionary<MgDebuggingEventTypes, MgDebuggingTypeHandler> _handlers
            = new Dictionary<MgDebuggingEventTypes, MgDebuggingTypeHandler>();

        readonly MgDebuggingRaycastDetailView.Factory _raycastDetailUiViewFactory;
        readonly MgDebuggingHandler.Settings _settings;
        readonly MgDebuggingHandler.CanvasFactory _canvasFactory;
        readonly MgDebuggingTypeHandler.Factory _typeHandlerFactory;

        MgDebuggingRaycastDetailView _raycastDetailUiView;
        /// <summary>
        /// Starts false, so the overlay stays hidden until the key toggle in Tick turns it on.
        /// </summary>
        bool _isEnabled;
        MgCanvas _canvas;

        public MgDebuggingHandler(
            MgDebuggingTypeHandler.Factory typeHandlerFactory,
            MgDebuggingHandler.CanvasFactory canvasFactory,
            MgDebuggingHandler.Settings settings,
            MgDebuggingRaycastDetailView.Factory raycastDetailUiViewFactory)
        {
            _raycastDetailUiViewFactory = raycastDetailUiViewFactory;
            _settings = settings;
            _canvasFactory = canvasFactory;
            _typeHandlerFactory = typeHandlerFactory;
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
        }

        /// <summary>
        /// Throws KeyNotFoundException if called before Initialize has added the handler for this
        /// type.
        /// </summary>
        public void SetControl(MgDebuggingEventTypes type, IMgControl control)
        {
            _handlers[type].UpdateControl(control);
        }

        public void SetTopRaycastHit(MgRaycastHit topRaycastHit)
        {
            // A null hit hides the panel and also writes "null" into every field, so stale values
            // are not shown if the panel is reactivated.
            if (topRaycastHit == null)
            {
                _raycastDetailUiView.gameObject.SetActive(false);
                _raycastDetailUiView.Camera = "null";
                _raycastDetailUiView.CameraViewportPosition = "null";
                _raycastDetailUiView.WorldPosition = "null";
                _raycastDetailUiView.Canvas = "null";
                _raycastDetailUiView.CanvasPosition = "null";
                return;
            }

            _raycastDetailUiView.gameObject.SetActive(true);
            // NullSafeToString is applied to each member separately, because a hit can have a null
            // camera or canvas while its other fields are set.
            _raycastDetailUiView.Camera = topRaycastHit.Camera.NullSafeToString();
            _raycastDetailUiView.CameraViewportPosition = topRaycastHit.CameraViewportPosition.NullSafeToString();
            _raycastDetailUiView.WorldPosition = topRaycastHit.WorldPosition.NullSafeToString();
            _raycastDetailUiView.Canvas = topRaycastHit.Canvas.NullSafeToString();
            _raycastDetailUiView.CanvasPosition = topRaycastHit.CanvasPosition.NullSafeToString();
        }

        public void Initialize()
        {
            // The installer makes the same check, so the overlay is never built in a release
            // player.
            Assert.That(Debug.isDebugBuild);

            _canvas = _canvasFactory.Create();

            _raycastDetailUiView = _raycastDetailUiViewFactory.Create();
            // Passing false keeps the panel's local layout from the prefab instead of keeping its
            // world position.
            _raycastDetailUiView.RootPanel.SetParent(_canvas.RectTransform, false);

            // Every enum value gets a handler, so Settings.Items must contain an entry for each
            // one.
            foreach (var type in EnumHelper.Iterate<MgDebuggingEventTypes>())
            {
                InitType(type);
            }
        }

        void InitType(MgDebuggingEventTypes type)
        {
            // Single throws if a type has no matching settings entry or has more than one.
            var settings = _settings.Items.Where(x => x.Type == type).Single();
            var handler = _typeHandlerFactory.Create(_canvas, settings);
            _handlers.Add(type, handler);
        }

        public void Tick()
        {
            // Pressing F11 toggles the overlay only on the frame it goes down, and only while
            // UnityUtil.IsControlKeyDown is true.
            if (UnityEngine.Input.GetKeyDown(KeyCode.F11) && UnityUtil.IsControlKeyDown)
            {
                _isEnabled = !_isEnabled;
            }

            foreach (var handler in _handlers.Values)
            {
                // The flag is copied to every handler on every frame, before that handler's own
                // Tick runs, so the handler can hide itself in the same frame.
                handler.IsEnabled = _isEnabled;
                handler.Tick();
            }
        }

        [Serializable]
        public class Settings
        {
            public List<MgDebuggingTypeHandler.Settings> Items;
        }

        public class CanvasFactory : PlaceholderFactory<MgCanvas>
        {
        }
    }
}
