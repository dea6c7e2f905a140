// Replacement of the DI container the program was written for: signals. A container declares
// the signal types it carries (DeclareSignal); the SignalBus resolved there fires them to the
// subscribers, and hands signals it does not declare on to the bus of the parent container.
// Also the older signal objects (Signal<TDerived, ...>), each an injected object of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;

namespace Zenject
{
    /// <summary>
    /// One declared signal type of a container and its subscribers.
    /// </summary>
    public class SignalDeclaration
    {
        readonly List<(object key, Action<object> handler)> _subscriptions = new List<(object, Action<object>)>();
        Subject<object> _stream;

        public SignalDeclaration(Type signalType)
        {
            SignalType = signalType;
        }

        public Type SignalType { get; }

        internal void Add(object key, Action<object> handler)
        {
            _subscriptions.Add((key, handler));
        }

        internal void Remove(object key)
        {
            var index = _subscriptions.FindIndex(s => Equals(s.key, key));
            if (index >= 0)
            {
                _subscriptions.RemoveAt(index);
            }
        }

        internal IObservableRx<object> Stream
        {
            get { return _stream ?? (_stream = new Subject<object>()); }
        }

        internal void Fire(object signal)
        {
            // a copy, so a handler may subscribe or unsubscribe while the signal is fired
            foreach (var subscription in _subscriptions.ToList())
            {
                subscription.handler(signal);
            }
            _stream?.OnNext(signal);
        }
    }

    public class SignalBus
    {
        [Inject]
        readonly DiContainer _container = null;

        SignalBus _parentBus;
        bool _parentLooked;

        SignalBus ParentBus
        {
            get
            {
                if (!_parentLooked)
                {
                    _parentLooked = true;
                    _parentBus = _container.ParentContainer?.TryResolve<SignalBus>();
                }
                return _parentBus;
            }
        }

        SignalDeclaration FindLocal(Type signalType)
        {
            return ExecutionOrder.ResolveLocal<SignalDeclaration>(_container).FirstOrDefault(d => d.SignalType == signalType);
        }

        SignalDeclaration Find(Type signalType)
        {
            return FindLocal(signalType) ?? ParentBus?.Find(signalType);
        }

        SignalDeclaration Get(Type signalType)
        {
            var declaration = Find(signalType);
            if (declaration == null)
            {
                throw new ZenjectException("The signal '" + signalType + "' was not declared (DeclareSignal)");
            }
            return declaration;
        }

        static object NewSignal<TSignal>()
        {
            var type = typeof(TSignal);
            return type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
        }

        public void Fire<TSignal>()
        {
            Get(typeof(TSignal)).Fire(NewSignal<TSignal>());
        }

        public void Fire<TSignal>(TSignal signal)
        {
            Get(DeclaredType(signal, typeof(TSignal))).Fire(signal);
        }

        public void Fire(object signal)
        {
            Get(signal.GetType()).Fire(signal);
        }

        public void TryFire<TSignal>()
        {
            Find(typeof(TSignal))?.Fire(NewSignal<TSignal>());
        }

        public void TryFire<TSignal>(TSignal signal)
        {
            Find(DeclaredType(signal, typeof(TSignal)))?.Fire(signal);
        }

        // The runtime type of the signal when it is declared, else the type it is given as.
        Type DeclaredType(object signal, Type givenType)
        {
            if (signal != null && signal.GetType() != givenType && Find(signal.GetType()) != null)
            {
                return signal.GetType();
            }
            return givenType;
        }

        public void Subscribe<TSignal>(Action<TSignal> callback)
        {
            // Real Zenject's SignalBus rejects a second subscription of the same callback to the
            // same signal. This stub adds it again, so the handler runs twice on each Fire, and
            // one Unsubscribe removes only the first copy.
            Get(typeof(TSignal)).Add(callback, signal => callback((TSignal)signal));
        }

        public void Subscribe<TSignal>(Action callback)
        {
            Get(typeof(TSignal)).Add(callback, signal => callback());
        }

        /// <summary>
        /// Real Zenject's Unsubscribe throws when the signal is not declared or the callback was
        /// never subscribed; there, TryUnsubscribe is the form that stays quiet. This stub does
        /// nothing in either case.
        /// </summary>
        public void Unsubscribe<TSignal>(Action<TSignal> callback)
        {
            Find(typeof(TSignal))?.Remove(callback);
        }

        public void Unsubscribe<TSignal>(Action callback)
        {
            Find(typeof(TSignal))?.Remove(callback);
        }

        public IObservableRx<TSignal> GetStream<TSignal>()
        {
            return Get(typeof(TSignal)).Stream.Select(signal => (TSignal)signal);
        }
    }

    public class SignalBusInstaller : Installer<SignalBusInstaller>
    {
        public override void InstallBindings()
        {
            // Real Zenject's SignalBusInstaller asserts that no SignalBus is bound yet, so
            // installing it twice fails there. This stub silently skips the binding instead.
            if (!Container.HasBindingLocal(typeof(SignalBus)))
            {
                Container.Bind<SignalBus>().AsSingle();
            }
        }
    }

    public partial class DiContainer
    {
        internal bool HasBindingLocal(Type contractType)
        {
            return _bindings.TryGetValue(contractType, out var list) && list.Count > 0;
        }

        /// <summary>
        /// Declares a signal type in this container; the container gets its own SignalBus if it
        /// has none yet.
        /// </summary>
        public CopyNonLazyBinder DeclareSignal<TSignal>()
        {
            // Real Zenject's DeclareSignal binds only the declaration and leaves binding the
            // SignalBus to SignalBusInstaller. This stub also binds a SignalBus in the declaring
            // container when that container has none of its own.
            if (!HasBindingLocal(typeof(SignalBus)))
            {
                Bind<SignalBus>().AsSingle();
            }
            var binding = AddBinding(new[] { typeof(SignalDeclaration) });
            binding.Scope = ScopeTypes.Cached;
            binding.Creator = (container, context, concrete) => new SignalDeclaration(typeof(TSignal));
            return new CopyNonLazyBinder(binding);
        }

        public SignalHandlerBinder<TSignal> BindSignal<TSignal>()
        {
            return new SignalHandlerBinder<TSignal>(this);
        }
    }

    /// <summary>
    /// Subscribes a handler to a declared signal once the container's roots are resolved.
    /// </summary>
    public class SignalHandlerBinder<TSignal>
    {
        readonly DiContainer _container;

        internal SignalHandlerBinder(DiContainer container)
        {
            _container = container;
        }

        void Subscribe(Action<DiContainer, TSignal> handler)
        {
            var binding = _container.AddBinding(new[] { typeof(SignalHandlerBinder<TSignal>) });
            binding.Scope = ScopeTypes.Cached;
            binding.NonLazy = true;
            binding.Creator = (container, context, concrete) =>
            {
                container.Resolve<SignalBus>().Subscribe<TSignal>(signal => handler(container, signal));
                return this;
            };
        }

        public SignalHandlerFromBinder<TObject> ToMethod<TObject>(Func<TObject, Action> handlerGetter)
        {
            var from = new SignalHandlerFromBinder<TObject>(_container);
            Subscribe((container, signal) => handlerGetter(from.Get(container))());
            return from;
        }

        public SignalHandlerFromBinder<TObject> ToMethod<TObject>(Action<TObject, TSignal> handler)
        {
            var from = new SignalHandlerFromBinder<TObject>(_container);
            Subscribe((container, signal) => handler(from.Get(container), signal));
            return from;
        }
    }

    /// <summary>
    /// Where the object that handles a bound signal comes from.
    /// </summary>
    public class SignalHandlerFromBinder<TObject>
    {
        readonly DiContainer _container;
        readonly object _id = new object();
        bool _ownBinding;

        internal SignalHandlerFromBinder(DiContainer container)
        {
            _container = container;
        }

        internal TObject Get(DiContainer container)
        {
            return _ownBinding ? container.ResolveId<TObject>(_id) : container.Resolve<TObject>();
        }

        public void FromResolve()
        {
            _ownBinding = false;
        }

        public void From(Action<ConcreteBinderGeneric<TObject>> objectBindGenerator)
        {
            _ownBinding = true;
            objectBindGenerator(_container.Bind<TObject>().WithId(_id));
        }
    }

    // ------------------------------------------------------------------ the older signal objects

    public interface ISignal
    {
        void Fire();
    }

    public abstract class SignalBase
    {
    }

    public class Signal<TDerived> : SignalBase, ISignal
        where TDerived : Signal<TDerived>
    {
        readonly Subject<Unit> _stream = new Subject<Unit>();
        event Action Listeners;

        public IObservableRx<Unit> AsObservable
        {
            get { return _stream; }
        }

        public void Fire()
        {
            Listeners?.Invoke();
            _stream.OnNext(Unit.Default);
        }

        public static Signal<TDerived> operator +(Signal<TDerived> signal, Action listener)
        {
            signal.Listeners += listener;
            return signal;
        }

        public static Signal<TDerived> operator -(Signal<TDerived> signal, Action listener)
        {
            signal.Listeners -= listener;
            return signal;
        }
    }

    public class Signal<TDerived, TParam1> : SignalBase
        where TDerived : Signal<TDerived, TParam1>
    {
        readonly Subject<TParam1> _stream = new Subject<TParam1>();
        event Action<TParam1> Listeners;

        public IObservableRx<TParam1> AsObservable
        {
            get { return _stream; }
        }

        public void Fire(TParam1 param1)
        {
            Listeners?.Invoke(param1);
            _stream.OnNext(param1);
        }

        public static Signal<TDerived, TParam1> operator +(Signal<TDerived, TParam1> signal, Action<TParam1> listener)
        {
            signal.Listeners += listener;
            return signal;
        }

        public static Signal<TDerived, TParam1> operator -(Signal<TDerived, TParam1> signal, Action<TParam1> listener)
        {
            signal.Listeners -= listener;
            return signal;
        }
    }

    public class Signal<TDerived, TParam1, TParam2> : SignalBase
        where TDerived : Signal<TDerived, TParam1, TParam2>
    {
        event Action<TParam1, TParam2> Listeners;

        public void Fire(TParam1 param1, TParam2 param2)
        {
            Listeners?.Invoke(param1, param2);
        }

        public static Signal<TDerived, TParam1, TParam2> operator +(Signal<TDerived, TParam1, TParam2> signal,
            Action<TParam1, TParam2> listener)
        {
            signal.Listeners += listener;
            return signal;
        }

        public static Signal<TDerived, TParam1, TParam2> operator -(Signal<TDerived, TParam1, TParam2> signal,
            Action<TParam1, TParam2> listener)
        {
            signal.Listeners -= listener;
            return signal;
        }
    }

    /// <summary>
    /// The static form of declaring a signal, as installers call it: SignalExtensions.DeclareSignal&lt;T&gt;(Container).
    /// </summary>
    public static class SignalExtensions
    {
        public static CopyNonLazyBinder DeclareSignal<TSignal>(DiContainer container)
        {
            return container.DeclareSignal<TSignal>();
        }
    }
}
