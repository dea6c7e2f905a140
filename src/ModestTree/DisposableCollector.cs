using System;
using System.Collections.Generic;

namespace ModestTree
{
    /// <summary>
    /// Something that takes disposables and disposes them together with itself.
    /// </summary>
    public interface IDisposableCollector
    {
        void AddDisposable(IDisposable disposable);
    }

    /// <summary>
    /// A set of disposables released together. Flush disposes them and leaves the group empty
    /// for reuse; Dispose does the same.
    /// </summary>
    public class DisposeGroup : IDisposableCollector, IDisposable
    {
        readonly List<IDisposable> _disposables = new List<IDisposable>();

        public bool IsEmpty
        {
            get { return _disposables.Count == 0; }
        }

        public void Add(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        public void AddDisposable(IDisposable disposable)
        {
            Add(disposable);
        }

        /// <summary>
        /// Disposes in the order added. Disposables added while flushing are kept for the next flush.
        /// </summary>
        public void Flush()
        {
            var disposables = _disposables.ToArray();
            _disposables.Clear();

            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }
        }

        public void Dispose()
        {
            Flush();
        }
    }

    /// <summary>
    /// Base of the handlers and controllers that gather their subscriptions with AddTo(this) and
    /// release them all when disposed.
    /// </summary>
    public abstract class DisposableCollectorBase : IDisposableCollector, IDisposable
    {
        readonly DisposeGroup _disposables = new DisposeGroup();

        public bool IsDisposed { get; private set; }

        public void AddDisposable(IDisposable disposable)
        {
            Assert.That(!IsDisposed, "Disposable added to a collector that has already been disposed");
            _disposables.Add(disposable);
        }

        public virtual void Dispose()
        {
            _disposables.Flush();
            IsDisposed = true;
        }
    }

    public static class DisposableCollectorExtensions
    {
        public static T AddTo<T>(this T disposable, IDisposableCollector collector)
            where T : IDisposable
        {
            collector.AddDisposable(disposable);
            return disposable;
        }
    }
}
