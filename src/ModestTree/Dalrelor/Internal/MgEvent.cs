/*
 * Holds a subject that is created on demand and exposes it in two ways: typed, for subscribers,
 * and untyped through IMgEvent, for code that triggers or completes events by object. Reading
 * Stream or subscribing creates the subject. Until then HasObservers is false and triggers are
 * dropped.
 */
using System;
using UniRx;

namespace ModestTree.Dalrelor.Internal
{
    /// <summary>
    /// Wrapper around Subject that only creates the actual stream when
    /// someone actually listens to the stream
    /// </summary>
    /// <typeparam name="TArgs"></typeparam>
    internal class MgEvent<TArgs> : IMgEvent, IObservableRx<TArgs> where TArgs : IMgEventArgs
    {
        Subject<TArgs> _stream;
        public IObservableRx<TArgs> Stream
        {
            get
            {
                return _stream ?? (_stream = new Subject<TArgs>());
            }
        }

        public bool HasObservers
        {
            get
            {
                return _stream != null && _stream.HasObservers;
            }
        }

        public IDisposable Subscribe(IObserverRx<TArgs> observer)
        {
            return Stream.Subscribe(observer);
        }

        public IDisposable Subscribe(Action action)
        {
            return Stream.Subscribe(action);
        }

        public IDisposable Subscribe(Action<TArgs> action)
        {
            return Stream.Subscribe(action);
        }

        /// <summary>
        /// Events fired before any subscription are not buffered, so late subscribers never see
        /// them.
        /// </summary>
        public void Trigger(TArgs args)
        {
            _stream?.OnNext(args);
        }

        void IMgEvent.Trigger(object args)
        {
            // The cast throws if args is not a TArgs.
            Trigger((TArgs)args);
        }

        void IMgEvent.OnCompleted()
        {
            // This is skipped when no subject exists yet, so a later subscription gets a fresh
            // subject that has not completed.
            _stream?.OnCompleted();
        }

        public override string ToString()
        {
            return GetType().Name + (HasObservers ? " HasObservers" : "");
        }
    }
}
