// Replacement of the reactive library's Observable: the stream factories and operators that the
// program calls, and the Subscribe overloads taking callbacks. Everything runs synchronously on
// the thread that pushes the value.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace UniRx
{
    public static partial class Observable
    {
        // ---- subscribing with callbacks

        /// <summary>Subscribes only for what the stream does on its way (its side effects).</summary>
        public static IDisposable Subscribe<T>(this IObservableRx<T> source)
        {
            return source.Subscribe(Observer.Create<T>(_ => { }));
        }

        public static IDisposable Subscribe<T>(this IObservableRx<T> source, Action<T> onNext)
        {
            return source.Subscribe(Observer.Create(onNext));
        }

        /// <summary>Runs the action on each value, whatever it carries.</summary>
        public static IDisposable Subscribe<T>(this IObservableRx<T> source, Action onNext)
        {
            if (onNext == null)
            {
                throw new ArgumentNullException("onNext");
            }
            return source.Subscribe(Observer.Create<T>(_ => onNext()));
        }

        public static IDisposable Subscribe<T>(this IObservableRx<T> source, Action<T> onNext, Action<Exception> onError)
        {
            return source.Subscribe(Observer.Create(onNext, onError, null));
        }

        public static IDisposable Subscribe<T>(this IObservableRx<T> source, Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            return source.Subscribe(Observer.Create(onNext, onError, onCompleted));
        }

        /// <summary>Pushes Unit.Default: says that something happened.</summary>
        public static void OnNext(this IObserverRx<Unit> observer)
        {
            observer.OnNext(Unit.Default);
        }

        // ---- factories

        /// <summary>Completes at once without a value.</summary>
        public static IObservableRx<T> Empty<T>()
        {
            return Create<T>(observer =>
            {
                observer.OnCompleted();
                return Disposable.Empty;
            });
        }

        /// <summary>A stream of the values an event raises while subscribed.</summary>
        public static IObservableRx<T> FromEvent<T>(Action<Action<T>> addHandler, Action<Action<T>> removeHandler)
        {
            return Create<T>(observer =>
            {
                Action<T> handler = observer.OnNext;
                addHandler(handler);
                return Disposable.Create(() => removeHandler(handler));
            });
        }

        /// <summary>
        /// The values of every source as they come. Completes once all sources have completed; the
        /// first error ends it.
        /// </summary>
        public static IObservableRx<T> Merge<T>(params IObservableRx<T>[] sources)
        {
            return Merge((IEnumerable<IObservableRx<T>>)sources);
        }

        public static IObservableRx<T> Merge<T>(this IObservableRx<T> first, IObservableRx<T> second)
        {
            return Merge(new[] { first, second });
        }

        public static IObservableRx<T> Merge<T>(this IEnumerable<IObservableRx<T>> sources)
        {
            return Create<T>(observer =>
            {
                var subscriptions = new CompositeDisposable();
                var gate = new object();
                var running = 1;

                Action completeOne = () =>
                {
                    if (Interlocked.Decrement(ref running) == 0)
                    {
                        observer.OnCompleted();
                    }
                };

                foreach (var source in sources)
                {
                    Interlocked.Increment(ref running);
                    subscriptions.Add(source.Subscribe(Observer.Create<T>(
                        x =>
                        {
                            lock (gate)
                            {
                                observer.OnNext(x);
                            }
                        },
                        observer.OnError,
                        completeOne)));
                }

                completeOne();
                return subscriptions;
            });
        }

        // ---- operators

        public static IObservableRx<T> Where<T>(this IObservableRx<T> source, Func<T, bool> predicate)
        {
            return Create<T>(observer => source.Subscribe(Observer.Create<T>(
                x =>
                {
                    if (predicate(x))
                    {
                        observer.OnNext(x);
                    }
                },
                observer.OnError,
                observer.OnCompleted)));
        }

        public static IObservableRx<TResult> Select<T, TResult>(this IObservableRx<T> source, Func<T, TResult> selector)
        {
            return Create<TResult>(observer => source.Subscribe(Observer.Create<T>(
                x => observer.OnNext(selector(x)),
                observer.OnError,
                observer.OnCompleted)));
        }

        /// <summary>The first value, then completion; an error if the source completes empty.</summary>
        public static IObservableRx<T> First<T>(this IObservableRx<T> source)
        {
            return FirstCore(source, true);
        }

        /// <summary>The same as First: a stream of the first value, to await or turn into a task.</summary>
        public static IObservableRx<T> FirstAsync<T>(this IObservableRx<T> source)
        {
            return FirstCore(source, true);
        }

        /// <summary>The first value, or default(T) if the source completes empty.</summary>
        public static IObservableRx<T> FirstOrDefault<T>(this IObservableRx<T> source)
        {
            return FirstCore(source, false);
        }

        static IObservableRx<T> FirstCore<T>(IObservableRx<T> source, bool throwIfEmpty)
        {
            return Create<T>(observer => source.Subscribe(Observer.Create<T>(
                x =>
                {
                    observer.OnNext(x);
                    observer.OnCompleted();
                },
                observer.OnError,
                () =>
                {
                    if (throwIfEmpty)
                    {
                        observer.OnError(new InvalidOperationException("The stream completed without a value."));
                    }
                    else
                    {
                        observer.OnNext(default(T));
                        observer.OnCompleted();
                    }
                })));
        }

        /// <summary>The first count values, then completion.</summary>
        public static IObservableRx<T> Take<T>(this IObservableRx<T> source, int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            return Create<T>(observer =>
            {
                if (count == 0)
                {
                    observer.OnCompleted();
                    return Disposable.Empty;
                }

                var left = count;
                return source.Subscribe(Observer.Create<T>(
                    x =>
                    {
                        observer.OnNext(x);
                        if (--left == 0)
                        {
                            observer.OnCompleted();
                        }
                    },
                    observer.OnError,
                    observer.OnCompleted));
            });
        }

        /// <summary>Drops the first count values.</summary>
        public static IObservableRx<T> Skip<T>(this IObservableRx<T> source, int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            return Create<T>(observer =>
            {
                var left = count;
                return source.Subscribe(Observer.Create<T>(
                    x =>
                    {
                        if (left > 0)
                        {
                            left--;
                            return;
                        }
                        observer.OnNext(x);
                    },
                    observer.OnError,
                    observer.OnCompleted));
            });
        }

        /// <summary>Drops each value equal to the one before it.</summary>
        public static IObservableRx<T> DistinctUntilChanged<T>(this IObservableRx<T> source)
        {
            return Create<T>(observer =>
            {
                var hasLast = false;
                var last = default(T);
                return source.Subscribe(Observer.Create<T>(
                    x =>
                    {
                        if (hasLast && EqualityComparer<T>.Default.Equals(last, x))
                        {
                            return;
                        }
                        hasLast = true;
                        last = x;
                        observer.OnNext(x);
                    },
                    observer.OnError,
                    observer.OnCompleted));
            });
        }

        /// <summary>Gives value to each subscriber first, then the source's values.</summary>
        public static IObservableRx<T> StartWith<T>(this IObservableRx<T> source, T value)
        {
            return Create<T>(observer =>
            {
                observer.OnNext(value);
                return source.Subscribe(observer);
            });
        }

        /// <summary>Gives Unit.Default to each subscriber first, then the source's values.</summary>
        public static IObservableRx<Unit> StartWith(this IObservableRx<Unit> source)
        {
            return source.StartWith(Unit.Default);
        }

        /// <summary>Runs the action on each value before passing it on.</summary>
        public static IObservableRx<T> Do<T>(this IObservableRx<T> source, Action<T> onNext)
        {
            return source.Select(x =>
            {
                onNext(x);
                return x;
            });
        }

        /// <summary>Hides what the source is (a subject or a property), leaving only its stream.</summary>
        public static IObservableRx<T> AsObservable<T>(this IObservableRx<T> source)
        {
            return Create<T>(source.Subscribe);
        }

        /// <summary>
        /// On each value of the sampler, passes on the source's latest value if one came since the
        /// last sample; many values between two samples come out once.
        /// </summary>
        public static IObservableRx<T> Sample<T, TSample>(this IObservableRx<T> source, IObservableRx<TSample> sampler)
        {
            return Create<T>(observer =>
            {
                var gate = new object();
                var hasValue = false;
                var latest = default(T);

                var sourceSubscription = source.Subscribe(Observer.Create<T>(
                    x =>
                    {
                        lock (gate)
                        {
                            latest = x;
                            hasValue = true;
                        }
                    },
                    observer.OnError,
                    observer.OnCompleted));

                var samplerSubscription = sampler.Subscribe(Observer.Create<TSample>(
                    _ =>
                    {
                        T value;
                        lock (gate)
                        {
                            if (!hasValue)
                            {
                                return;
                            }
                            hasValue = false;
                            value = latest;
                        }
                        observer.OnNext(value);
                    },
                    observer.OnError,
                    () => { }));

                return new CompositeDisposable(sourceSubscription, samplerSubscription);
            });
        }

        /// <summary>A read-only property that follows the source from now on.</summary>
        public static ReadOnlyReactiveProperty<T> ToReadOnlyReactiveProperty<T>(this IObservableRx<T> source)
        {
            return new ReadOnlyReactiveProperty<T>(source);
        }

        /// <summary>
        /// A task that ends with the stream's first value (then the subscription is dropped), its
        /// error, or cancellation by the token. A stream that completes without a value faults it.
        /// </summary>
        public static Task<T> ToTask<T>(this IObservableRx<T> source, CancellationToken cancellationToken = default(CancellationToken))
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return completion.Task;
            }

            var subscription = new SingleSubscription();
            var registration = cancellationToken.Register(() =>
            {
                completion.TrySetCanceled(cancellationToken);
                subscription.Dispose();
            });

            subscription.Set(source.Subscribe(Observer.Create<T>(
                x =>
                {
                    completion.TrySetResult(x);
                    subscription.Dispose();
                },
                ex => completion.TrySetException(ex),
                () => completion.TrySetException(new InvalidOperationException("The stream completed without a value.")))));

            completion.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            return completion.Task;
        }

        // ---- the machinery under the operators

        /// <summary>
        /// A stream whose subscriptions run subscribe. The observer handed to it stops after the
        /// first OnError or OnCompleted and then drops what subscribe returned.
        /// </summary>
        internal static IObservableRx<T> Create<T>(Func<IObserverRx<T>, IDisposable> subscribe)
        {
            return new AnonymousObservable<T>(subscribe);
        }

        sealed class AnonymousObservable<T> : IObservableRx<T>
        {
            readonly Func<IObserverRx<T>, IDisposable> _subscribe;

            public AnonymousObservable(Func<IObserverRx<T>, IDisposable> subscribe)
            {
                _subscribe = subscribe;
            }

            public IDisposable Subscribe(IObserverRx<T> observer)
            {
                if (observer == null)
                {
                    throw new ArgumentNullException("observer");
                }

                var sink = new Sink<T>(observer);
                sink.Set(_subscribe(sink));
                return sink;
            }
        }

        sealed class Sink<T> : SingleSubscription, IObserverRx<T>
        {
            readonly IObserverRx<T> _observer;
            bool _isStopped;

            public Sink(IObserverRx<T> observer)
            {
                _observer = observer;
            }

            public void OnNext(T value)
            {
                if (!_isStopped)
                {
                    _observer.OnNext(value);
                }
            }

            public void OnError(Exception error)
            {
                if (_isStopped)
                {
                    return;
                }
                _isStopped = true;
                try
                {
                    _observer.OnError(error);
                }
                finally
                {
                    Dispose();
                }
            }

            public void OnCompleted()
            {
                if (_isStopped)
                {
                    return;
                }
                _isStopped = true;
                try
                {
                    _observer.OnCompleted();
                }
                finally
                {
                    Dispose();
                }
            }

            public override void Dispose()
            {
                _isStopped = true;
                base.Dispose();
            }
        }

        /// <summary>Holds one subscription; one set after Dispose is disposed at once.</summary>
        class SingleSubscription : IDisposable
        {
            IDisposable _current;
            bool _isDisposed;

            public void Set(IDisposable subscription)
            {
                lock (this)
                {
                    if (!_isDisposed)
                    {
                        _current = subscription;
                        return;
                    }
                }
                subscription.Dispose();
            }

            public virtual void Dispose()
            {
                IDisposable current;
                lock (this)
                {
                    _isDisposed = true;
                    current = _current;
                    _current = null;
                }
                if (current != null)
                {
                    current.Dispose();
                }
            }
        }
    }
}
