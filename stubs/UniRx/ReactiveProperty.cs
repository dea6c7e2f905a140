// Replacement of the reactive library's reactive properties: a value whose changes are a stream.
// A subscriber gets the current value at once, then each change; setting an equal value again
// notifies nobody.
using System;
using System.Collections.Generic;

namespace UniRx
{
    public interface IReadOnlyReactiveProperty<T> : IOptimizedObservable<T>
    {
        T Value { get; }

        /// <summary>False while the property has had no value yet.</summary>
        bool HasValue { get; }
    }

    public interface IReactiveProperty<T> : IReadOnlyReactiveProperty<T>
    {
        new T Value { get; set; }
    }

    public class ReactiveProperty<T> : IReactiveProperty<T>, IDisposable
    {
        readonly BehaviorSubject<T> _subject;

        public ReactiveProperty()
            : this(default(T))
        {
        }

        public ReactiveProperty(T initialValue)
        {
            _subject = new BehaviorSubject<T>(initialValue);
        }

        public T Value
        {
            get { return _subject.Value; }
            set
            {
                if (!EqualityComparer<T>.Default.Equals(_subject.Value, value))
                {
                    _subject.OnNext(value);
                }
            }
        }

        /// <summary>A property always holds a value (default(T) if none was given).</summary>
        public bool HasValue
        {
            get { return true; }
        }

        /// <summary>Only the later changes: unlike subscribing to the property, no current value first.</summary>
        public IObservableRx<T> ChangedStream
        {
            get { return _subject.Skip(1); }
        }

        public IDisposable Subscribe(IObserverRx<T> observer)
        {
            return _subject.Subscribe(observer);
        }

        /// <summary>Completes the stream: subscribers are told, and later ones get only that.</summary>
        public void Dispose()
        {
            _subject.OnCompleted();
        }

        public override string ToString()
        {
            return Value == null ? "(null)" : Value.ToString();
        }
    }

    /// <summary>
    /// Follows a source stream from its construction on, keeping the last value; a subscriber
    /// gets that value at once once there is one, then each change.
    /// </summary>
    public class ReadOnlyReactiveProperty<T> : IReadOnlyReactiveProperty<T>, IDisposable
    {
        readonly Subject<T> _changes = new Subject<T>();
        readonly IDisposable _sourceSubscription;
        bool _hasValue;
        T _value;

        public ReadOnlyReactiveProperty(IObservableRx<T> source)
        {
            _sourceSubscription = source.Subscribe(Observer.Create<T>(OnSourceNext, _changes.OnError, _changes.OnCompleted));
        }

        public T Value
        {
            get { return _value; }
        }

        public bool HasValue
        {
            get { return _hasValue; }
        }

        void OnSourceNext(T value)
        {
            if (_hasValue && EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _hasValue = true;
            _value = value;
            _changes.OnNext(value);
        }

        public IDisposable Subscribe(IObserverRx<T> observer)
        {
            var subscription = _changes.Subscribe(observer);
            if (_hasValue && subscription != Disposable.Empty)
            {
                observer.OnNext(_value);
            }
            return subscription;
        }

        public void Dispose()
        {
            _sourceSubscription.Dispose();
            _changes.OnCompleted();
        }

        public override string ToString()
        {
            return _value == null ? "(null)" : _value.ToString();
        }
    }
}
