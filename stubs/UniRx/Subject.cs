// Replacement of the reactive library's subjects: Subject<T> passes each pushed value on to the
// observers subscribed at that moment; the non-generic Subject is the same for streams of Unit.
using System;

namespace UniRx
{
    public class Subject<T> : ISubject<T>, IDisposable
    {
        readonly object _gate = new object();
        IObserverRx<T>[] _observers = new IObserverRx<T>[0];
        bool _isStopped;
        bool _isDisposed;
        Exception _error;

        public bool HasObservers
        {
            get { return _observers.Length > 0 && !_isStopped && !_isDisposed; }
        }

        public void OnNext(T value)
        {
            foreach (var observer in _observers)
            {
                observer.OnNext(value);
            }
        }

        public void OnError(Exception error)
        {
            if (error == null)
            {
                throw new ArgumentNullException("error");
            }
            Stop(error);
        }

        public void OnCompleted()
        {
            Stop(null);
        }

        /// <summary>Ends the stream once: every observer is told and let go.</summary>
        void Stop(Exception error)
        {
            IObserverRx<T>[] observers;
            lock (_gate)
            {
                if (_isStopped)
                {
                    return;
                }
                _isStopped = true;
                _error = error;
                observers = _observers;
                _observers = new IObserverRx<T>[0];
            }

            foreach (var observer in observers)
            {
                if (error != null)
                {
                    observer.OnError(error);
                }
                else
                {
                    observer.OnCompleted();
                }
            }
        }

        public IDisposable Subscribe(IObserverRx<T> observer)
        {
            if (observer == null)
            {
                throw new ArgumentNullException("observer");
            }

            lock (_gate)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                if (!_isStopped)
                {
                    var next = new IObserverRx<T>[_observers.Length + 1];
                    Array.Copy(_observers, next, _observers.Length);
                    next[_observers.Length] = observer;
                    _observers = next;
                    return Disposable.Create(() => Unsubscribe(observer));
                }
            }

            if (_error != null)
            {
                observer.OnError(_error);
            }
            else
            {
                observer.OnCompleted();
            }
            return Disposable.Empty;
        }

        void Unsubscribe(IObserverRx<T> observer)
        {
            lock (_gate)
            {
                var index = Array.IndexOf(_observers, observer);
                if (index < 0)
                {
                    return;
                }
                var next = new IObserverRx<T>[_observers.Length - 1];
                Array.Copy(_observers, 0, next, 0, index);
                Array.Copy(_observers, index + 1, next, index, _observers.Length - index - 1);
                _observers = next;
            }
        }

        /// <summary>
        /// Only Subscribe checks disposal here: after Dispose, OnNext, OnError and OnCompleted
        /// return quietly, whereas UniRx throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _isDisposed = true;
                _observers = new IObserverRx<T>[0];
            }
        }
    }

    /// <summary>A subject whose values carry nothing: OnNext() says that something happened.</summary>
    public class Subject : Subject<Unit>
    {
    }
}
