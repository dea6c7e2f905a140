/*
 * Gives a window default property values and a disposal mechanism for subclasses to build on,
 * while subclasses must supply layout, focus, activation and depth. Resources registered through
 * AddDisposable are held in one composite and released together when Dispose runs. The Disposed
 * event fires after that release.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public abstract class WindowLayoutBase : IWindow, IDisposable, IDisposableCollector
    {
        protected bool _hasDisposed;

        public virtual int Limit
        {
            get { return 0; }
        }

        public virtual string Id
        {
            get { return "Unknown"; }
        }

        public virtual string Title
        {
            get { return "Untitled"; }
        }

        public virtual object TabArgument
        {
            get
            {
                return null;
            }

            set
            { }
        }

        public virtual bool IsCloneable
        {
            get { return false; }
        }

        public virtual bool IsCloseable
        {
            get { return true; }
        }

        public virtual Sprite TryGetIconSprite()
        {
            return null;
        }

        /// <summary>
        /// The base version always throws an assertion exception, so only an override can clone.
        /// </summary>
        public virtual IWindow Clone()
        {
            throw Assert.CreateException();
        }

        public virtual Color? TryGetTabTintColor()
        {
            return null;
        }

        public abstract void PerformLayout(object parent, RectTransform container, Rect bounds);

        public abstract IMgControl TryGetFocusControl();

        public abstract void SetActive(bool isActive);

        public abstract void SetDepth(int depth);

        public virtual void Dispose()
        {
            // A second call fails this assertion, which reports the window's Id, Title and type.
            Assert.That(!_hasDisposed,
                "Attempted to dispose window twice! ID: '{0}', Title: '{1}', Type: {2}", Id, Title, GetType());

            _disposables.Dispose();
            _hasDisposed = true;

            // Subscribers run only after every registered disposable has been released and the
            // flag has been set.
            Disposed();
        }

        public void AddDisposable(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event Action Disposed = () => {};

        readonly CompositeDisposable _disposables = new CompositeDisposable();
    }
}
