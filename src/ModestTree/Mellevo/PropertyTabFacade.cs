/*
 * Exposes the properties tab view to the window manager as an IWindow, passing identity, layout,
 * depth and visibility calls through to the view. Zenject calls Initialize on injection, which
 * registers the window before the kernel initializes. Dispose unregisters it, disposes the kernel
 * and then raises Disposed.
 */
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using System;

namespace ModestTree.Mellevo
{
    public class PropertyTabFacade : Kernel, IWindow, IDisposable
    {
        readonly PropertyCommonSettings _commonSettings;
        readonly PropertyWindowManager _tabManager;
        readonly PropertyTabView _view;

        /// <summary>
        /// Starts with an empty handler, so Dispose can raise it without a null check.
        /// </summary>
        public event Action Disposed = delegate {};

        public PropertyTabFacade(
            PropertyTabView view, PropertyWindowManager tabManager,
            PropertyCommonSettings commonSettings)
        {
            _commonSettings = commonSettings;
            _tabManager = tabManager;
            _view = view;
        }

        public Color? TryGetTabTintColor()
        {
            // This window never supplies a tint color.
            return null;
        }

        public Sprite TryGetIconSprite()
        {
            return _commonSettings.TabIcon;
        }

        public IMgControl TryGetFocusControl()
        {
            // Unity's GetComponent returns null when the root panel has no MgMonoControl.
            return _view.RootPanel.GetComponent<MgMonoControl>();
        }

        public string Id
        {
            get
            {
                return _view.Id;
            }
        }

        public string Title
        {
            get
            {
                return _view.Title;
            }
        }

        public bool IsCloneable
        {
            get
            {
                // False here is consistent with Clone throwing.
                return false;
            }
        }

        public bool IsCloseable
        {
            get
            {
                return true;
            }
        }

        public int Limit
        {
            get
            {
                return _view.Limit;
            }
        }

        public IWindow Clone()
        {
            throw Assert.CreateException();
        }

        [Inject]
        public override void Initialize()
        {
            _tabManager.Add(this);
            base.Initialize();
        }

        public override void Dispose()
        {
            _tabManager.Remove(this);

            base.Dispose();

            Disposed();
        }

        public void SetActive(bool isActive)
        {
            _view.SetActive(isActive);
        }

        public void SetDepth(int depth)
        {
            _view.SetDepth(depth);
        }

        public void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            _view.PerformLayout(parent, container, bounds);
        }

        public class Factory : PlaceholderFactory<PropertyTabFacade>
        {
        }
    }
}
