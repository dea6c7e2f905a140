using System;
using Zenject;

namespace ModestTree
{
    /// <summary>
    /// The older signals: each signal type (a Signal&lt;TDerived, ...&gt;) is one object per container
    /// that declares it, injected into whoever fires it or listens to it.
    /// </summary>
    public static class SignalExtensionsOld
    {
        public static ArgConditionCopyNonLazyBinder DeclareSignalOld<TSignal>(this DiContainer container)
            where TSignal : SignalBase
        {
            return container.Bind<TSignal>().AsCached();
        }

        /// <summary>
        /// Calls a method of a handler each time the declared signal fires.
        /// </summary>
        public static SignalOldHandlerBinder<TSignal> BindSignalOld<TSignal>(this DiContainer container)
            where TSignal : Signal<TSignal>
        {
            return new SignalOldHandlerBinder<TSignal>(container);
        }
    }

    public class SignalOldHandlerBinder<TSignal>
        where TSignal : Signal<TSignal>
    {
        readonly DiContainer _container;

        public SignalOldHandlerBinder(DiContainer container)
        {
            _container = container;
        }

        public SignalOldFromBinder To<THandler>(Func<THandler, Action> methodGetter)
        {
            return To<THandler>(handler => methodGetter(handler)());
        }

        public SignalOldFromBinder To<THandler>(Action<THandler> method)
        {
            // Subscribed when the container resolves its roots; the handler is resolved when the
            // signal fires, so it may be made later than the signal.
            _container.Bind<SignalOldFromBinder>().WithId(new object())
                .FromMethod(context =>
                {
                    var container = context.Container;
                    Signal<TSignal> signal = container.Resolve<TSignal>();
                    signal += () => method(container.Resolve<THandler>());
                    return new SignalOldFromBinder();
                })
                .AsCached().NonLazy();
            return new SignalOldFromBinder();
        }
    }

    public class SignalOldFromBinder
    {
        /// <summary>
        /// The handler is the one the container already binds.
        /// </summary>
        public void FromResolve()
        {
        }
    }
}
