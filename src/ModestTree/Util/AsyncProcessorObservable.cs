/*
 * Adapts AsyncProcessor coroutines to observables. Each ToObservable call registers the
 * processor's callbacks on a ResultObservable, which stores the outcome. Observers that subscribe
 * before the outcome are kept in a list and sent it when the processor calls back. Later observers
 * get the stored outcome at once, and Unsubscriber takes a waiting observer off the list.
 */
using System;
using System.Collections.Generic;
using UniRx;

namespace ModestTree.Util
{
    public static class AsyncProcessorObservable
    {
        /// <summary>
        /// Hands the coroutine to the processor at once and returns a stream of its result: one
        /// value then completion, or its error. A late subscriber still gets the result; subscribing
        /// never starts or repeats the work.
        /// </summary>
        public static IObservableRx<T> ToObservable<T>(this AsyncProcessor processor, IEnumerator<T> coroutine)
        {
            var result = new ResultObservable<T>();
            processor.Process(
                coroutine,
                exceptionHandler: result.SetError,
                completedHandler: value => result.SetValue(value is T typed ? typed : default(T)));
            return result;
        }

        /// <summary>
        /// The same for a coroutine that gives no value: one Unit once it ends.
        /// </summary>
        public static IObservableRx<Unit> ToObservable(this AsyncProcessor processor, System.Collections.IEnumerator coroutine)
        {
            var result = new ResultObservable<Unit>();
            processor.Process(
                coroutine,
                exceptionHandler: result.SetError,
                completedHandler: _ => result.SetValue(Unit.Default));
            return result;
        }

        class ResultObservable<T> : IObservableRx<T>
        {
            readonly List<IObserverRx<T>> _observers = new List<IObserverRx<T>>();
            bool _isDone;
            T _value;
            Exception _error;

            public void SetValue(T value)
            {
                _value = value;
                Finish();
            }

            public void SetError(Exception error)
            {
                _error = error;
                Finish();
            }

            void Finish()
            {
                _isDone = true;
                // Observers are copied and the list cleared before sending, so an observer that
                // subscribes or disposes during its callback does not disturb the loop.
                var observers = _observers.ToArray();
                _observers.Clear();
                foreach (var observer in observers)
                {
                    Send(observer);
                }
            }

            void Send(IObserverRx<T> observer)
            {
                // An error takes priority: such an observer gets OnError and neither OnNext nor
                // OnCompleted.
                if (_error != null)
                {
                    observer.OnError(_error);
                    return;
                }
                observer.OnNext(_value);
                observer.OnCompleted();
            }

            public IDisposable Subscribe(IObserverRx<T> observer)
            {
                if (_isDone)
                {
                    // Already done, so the outcome is delivered synchronously inside Subscribe and
                    // the returned handle does nothing.
                    Send(observer);
                    return new Unsubscriber(null, null);
                }
                _observers.Add(observer);
                return new Unsubscriber(_observers, observer);
            }
        }

        class Unsubscriber : IDisposable
        {
            /// <summary>
            /// The list is non-generic, so one Unsubscriber type serves observers of any T.
            /// </summary>
            readonly System.Collections.IList _list;
            readonly object _item;

            public Unsubscriber(System.Collections.IList list, object item)
            {
                _list = list;
                _item = item;
            }

            public void Dispose()
            {
                _list?.Remove(_item);
            }
        }
    }
}
