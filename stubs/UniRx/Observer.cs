// Replacement of the reactive library's Observer helpers: observers made of callbacks. An error
// with no error callback is thrown on to the caller of OnError.
using System;
using System.Runtime.ExceptionServices;

namespace UniRx
{
    public static class Observer
    {
        public static IObserverRx<T> Create<T>(Action<T> onNext)
        {
            return new AnonymousObserver<T>(onNext, null, null);
        }

        public static IObserverRx<T> Create<T>(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            return new AnonymousObserver<T>(onNext, onError, onCompleted);
        }

        /// <summary>
        /// Calls the callbacks until the first OnError or OnCompleted; after that it takes nothing.
        /// </summary>
        sealed class AnonymousObserver<T> : IObserverRx<T>
        {
            readonly Action<T> _onNext;
            readonly Action<Exception> _onError;
            readonly Action _onCompleted;
            bool _isStopped;

            public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
            {
                if (onNext == null)
                {
                    throw new ArgumentNullException("onNext");
                }
                _onNext = onNext;
                _onError = onError;
                _onCompleted = onCompleted;
            }

            public void OnNext(T value)
            {
                if (!_isStopped)
                {
                    _onNext(value);
                }
            }

            public void OnError(Exception error)
            {
                if (_isStopped)
                {
                    return;
                }
                _isStopped = true;

                if (_onError == null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
                _onError(error);
            }

            public void OnCompleted()
            {
                if (_isStopped)
                {
                    return;
                }
                _isStopped = true;

                if (_onCompleted != null)
                {
                    _onCompleted();
                }
            }
        }
    }
}
