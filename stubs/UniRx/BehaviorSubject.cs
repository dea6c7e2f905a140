// Replacement of the reactive library's BehaviorSubject<T>: a subject that keeps its last value
// and gives it to each new subscriber first.
using System;

namespace UniRx
{
    public class BehaviorSubject<T> : ISubject<T>, IDisposable
    {
        readonly Subject<T> _subject = new Subject<T>();
        T _value;

        public BehaviorSubject(T defaultValue)
        {
            _value = defaultValue;
        }

        public T Value
        {
            // This getter always returns the last value, even after Dispose or OnError, whereas
            // UniRx throws in those cases.
            get { return _value; }
        }

        public bool HasObservers
        {
            get { return _subject.HasObservers; }
        }

        public void OnNext(T value)
        {
            _value = value;
            _subject.OnNext(value);
        }

        public void OnError(Exception error)
        {
            _subject.OnError(error);
        }

        public void OnCompleted()
        {
            _subject.OnCompleted();
        }

        public IDisposable Subscribe(IObserverRx<T> observer)
        {
            var subscription = _subject.Subscribe(observer);
            if (subscription != Disposable.Empty)
            {
                observer.OnNext(_value);
            }
            return subscription;
        }

        public void Dispose()
        {
            _subject.Dispose();
        }
    }
}
