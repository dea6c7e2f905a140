/*
 * Lays out a single root window inside a container RectTransform, at most once per Tick. Setting
 * Container or RootWindow, or a size change reported by the listener on the container, only marks
 * the layout dirty; Tick then calls PerformLayout with the container's full size. Dispose disposes
 * the root window and drops the size-change subscription.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.DorriZa
{
    public class WindowManager : ITickable, IDisposable
    {
        readonly EventManager _eventManager;
        /// <summary>
        /// Listener on the current container's GameObject; UnlistenToContainer removes this handler
        /// from it.
        /// </summary>
        RectTransformChangeListener _listener;

        RectTransform _container;
        IWindow _rootWindow;
        /// <summary>
        /// Starts true so the first Tick with both container and root set lays out without an
        /// explicit invalidation.
        /// </summary>
        bool _layoutDirty = true;

        [Inject]
        public WindowManager(EventManager eventManager)
        {
            _eventManager = eventManager;
        }

        public RectTransform Container
        {
            get
            {
                return _container;
            }
            set
            {
                if (_container != value)
                {
                    // Detach from the old container first so its size changes no longer mark this
                    // manager dirty.
                    UnlistenToContainer();

                    _container = value;
                    _layoutDirty = true;

                    if (_container != null)
                    {
                        ListenToContainer();
                    }
                }
            }
        }

        public IWindow RootWindow
        {
            get
            {
                return _rootWindow;
            }
            set
            {
                _rootWindow = value;
                _layoutDirty = true;
            }
        }

        void UnlistenToContainer()
        {
            if (_listener != null)
            {
                _listener.RectTransformDimensionsChange
                    -= InvalidateLayout;
            }
        }

        void ListenToContainer()
        {
            // GetOrAddComp attaches the listener if the GameObject lacks one.
            _listener = _container.gameObject.GetOrAddComp<RectTransformChangeListener>();

            if (_listener != null)
            {
                _listener.RectTransformDimensionsChange
                    += InvalidateLayout;
            }
        }

        public void InvalidateLayout()
        {
            _layoutDirty = true;
        }

        public void Dispose()
        {
            if (_rootWindow != null)
            {
                _rootWindow.Dispose();
                _rootWindow = null;
            }

            UnlistenToContainer();
        }

        public void Tick()
        {
            if (_layoutDirty)
            {
                // Cleared before the null check, so a Tick with no container or root drops the
                // request; setting either later marks it dirty again.
                _layoutDirty = false;

                if (_container != null && _rootWindow != null)
                {
                    var size = _container.rect.size;
                    // The rect starts at the origin and spans the container, e.g. an 800x600
                    // container gives Rect(0, 0, 800, 600).
                    _rootWindow.PerformLayout(this, _container, new Rect(0, 0, size.x, size.y));
                }
            }
        }
    }
}
