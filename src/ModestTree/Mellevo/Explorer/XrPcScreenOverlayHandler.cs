/*
 * Drives an overlay on the PC screen canvas that depends on whether the headset is moving. Each
 * Tick compares the XR camera pose with a cached one and records the time of any change. The user
 * counts as moving for three seconds after the last change, and the overlay is refreshed only when
 * that state flips. Before the first movement an idle headset gets a full cover; after it, idle
 * periods get a partial cover. Dispose despawns the view and destroys the PC canvas.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class XrPcScreenOverlayHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        private readonly ExplorerXrManager _xrManager;
        private readonly IUiFactory _uiFactory;
        private readonly MgCanvas _pcCanvas;

        private View _view;
        private bool _hasUserMovedRecently;
        private Vector3 _cachedHeadsetPosition;
        private Quaternion _cachedHeadRotation;
        /// <summary>
        /// Stays true until movement is first detected and never becomes true again.
        /// </summary>
        private bool _isInitialSuspend = true;
        private readonly TimeSpan _movementTimeThreshold = TimeSpan.FromSeconds(3);
        /// <summary>
        /// MinValue makes the elapsed time huge at the start, so the user counts as idle until the
        /// pose first changes.
        /// </summary>
        private DateTime _lastChangedTime = DateTime.MinValue;

        public XrPcScreenOverlayHandler(
            ExplorerXrManager xrManager,
            IUiFactory uiFactory,
            MgCanvas pcCanvas)
        {
            _xrManager = xrManager;
            _uiFactory = uiFactory;
            _pcCanvas = pcCanvas;
        }

        public void Initialize()
        {
            _view = _uiFactory.Create(_pcCanvas.transform).CreateView<View>();
            _view.Root.RectTransform.FillToParent();
            // Caching the current pose means the first Tick sees no change, so the overlay starts
            // idle with the text panel and full cover showing.
            _cachedHeadsetPosition = _xrManager.Camera.transform.position;
            _cachedHeadRotation = _xrManager.Camera.transform.rotation;
            RefreshCoverVisibility();
        }

        public void Tick()
        {
            // Uses Unity's Vector3 and Quaternion equality, which tolerates tiny differences; any
            // real change restarts the three-second window.
            if (_xrManager.Camera.transform.position != _cachedHeadsetPosition
                || _xrManager.Camera.transform.rotation != _cachedHeadRotation)
            {
                _lastChangedTime = DateTime.Now;
                _cachedHeadsetPosition = _xrManager.Camera.transform.position;
                _cachedHeadRotation = _xrManager.Camera.transform.rotation;
            }

            // Example: with the last change at 10.0 s and now at 12.5 s, the gap is 2.5 s, which
            // is under 3 s, so the user is moving; at 13.0 s the gap equals the threshold and the
            // user is idle.
            var movedRecently = DateTime.Now - _lastChangedTime < _movementTimeThreshold;

            if (_hasUserMovedRecently != movedRecently)
            {
                // The first switch into moving ends the initial suspend, so every later idle
                // period shows the partial cover instead.
                if (movedRecently && _isInitialSuspend)
                {
                    _isInitialSuspend = false;
                }
                _hasUserMovedRecently = movedRecently;
                RefreshCoverVisibility();
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            if (_view != null)
            {
                _uiFactory.DespawnView(_view);
                _view = null;
            }

            // This handler destroys the injected PC canvas's GameObject, even though it did not
            // create it.
            UnityEngine.Object.Destroy(_pcCanvas.gameObject);
        }

        private void RefreshCoverVisibility()
        {
            // Moving hides all three parts. Idle before the first movement shows the text and full
            // cover; idle after it shows the text and partial cover.
            _view.TextPanel.gameObject.SetActive(!_hasUserMovedRecently);
            _view.FullCover.gameObject.SetActive(!_hasUserMovedRecently && _isInitialSuspend);
            _view.PartialCover.gameObject.SetActive(!_hasUserMovedRecently && !_isInitialSuspend);
        }

        /// <summary>
        /// Controls are filled in by UI tag: Root is stretched to fill the PC canvas, and the other
        /// three are toggled by RefreshCoverVisibility.
        /// </summary>
        public class View
        {
            [UiTagRegistry]
            public IUiRegistry Registry
            {
                private set;
                get;
            }

            [UiTagRoot]
            public IMgControl Root
            {
                private set;
                get;
            }

            [UiTag("TextPanel")]
            public IMgControl TextPanel
            {
                private set;
                get;
            }

            [UiTag("FullCover")]
            public IMgImage FullCover
            {
                private set;
                get;
            }

            [UiTag("PartialCover")]
            public IMgImage PartialCover
            {
                private set;
                get;
            }
        }
    }
}
