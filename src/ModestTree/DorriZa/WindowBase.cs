/*
 * Gives windows default behaviour built around one abstract MainPanel. Layout parents the panel to
 * the container and positions it from the bounds. Activation switches the panel's GameObject on or
 * off, and depth sets its sibling index. Disposables registered through AddDisposable are released
 * together in Dispose, which then marks the window as disposed and raises Disposed.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public abstract class WindowBase : IWindow, IDisposableCollector
    {
        readonly CompositeDisposable _disposables = new CompositeDisposable();

        protected bool _isDisposed;

        public abstract RectTransform MainPanel
        {
            get;
        }

        /// <summary>
        /// Returns the MgMonoControl on the panel, which is null if the panel has none.
        /// </summary>
        public virtual IMgControl TryGetFocusControl()
        {
            return MainPanel.GetComponent<MgMonoControl>();
        }

        public virtual Color? TryGetTabTintColor()
        {
            return null;
        }

        public virtual Sprite TryGetIconSprite()
        {
            return null;
        }

        public virtual string Id
        {
            get { return "Unknown"; }
        }

        public virtual int Limit
        {
            get { return 0; }
        }

        public virtual string Title
        {
            get
            {
                return "Untitled";
            }
        }

        public virtual bool IsCloneable
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsCloseable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Starting with an empty delegate lets Dispose raise Disposed without a null check when
        /// nothing has subscribed.
        /// </summary>
        public event Action Disposed = delegate{};

        public void AddDisposable(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        public virtual void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            // Passing false keeps the panel's local values, so the rect set next is measured in
            // the container's space.
            MainPanel.SetParent(container, false);
            MainPanel.SetRect(HorzAnchor.Left, HorzEdge.Left, bounds);
            MainPanel.SetRect(VertAnchor.Top, VertEdge.Top, bounds);
        }

        public virtual void SetActive(bool isActive)
        {
            MainPanel.gameObject.SetActive(isActive);
        }

        public virtual void SetDepth(int depth)
        {
            // The sibling index sets the panel's order among the container's children. WindowStack
            // passes each child's list index here.
            MainPanel.SetSiblingIndex(depth);
        }

        public virtual IWindow Clone()
        {
            // Any window that reports IsCloneable as true must override this, because the base
            // always throws.
            throw Assert.CreateException();
        }

        public virtual void Dispose()
        {
            // Disposing the same window twice fails this assertion, which names the window's Id,
            // Title and type.
            Assert.That(!_isDisposed,
                "Attempted to dispose window twice! ID: '{0}', Title: '{1}', Type: {2}", Id, Title, GetType());

            _disposables.Dispose();

            // The flag is set before Disposed is raised, so listeners that check it already see
            // the window as disposed.
            _isDisposed = true;
            Disposed();
        }
    }
}
