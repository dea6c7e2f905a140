// Replacement of the reactive library's AddTo: puts a subscription into a collection of
// disposables (a CompositeDisposable or any other) that disposes it later; AddToGameObject ties it
// to a game object, which disposes it when destroyed.
using System;
using System.Collections.Generic;
using UniRx.Triggers;
using UnityEngine;

namespace UniRx
{
    public static class DisposableExtensions
    {
        public static T AddTo<T>(this T disposable, ICollection<IDisposable> container)
            where T : IDisposable
        {
            if (disposable == null)
            {
                throw new ArgumentNullException("disposable");
            }
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            container.Add(disposable);
            return disposable;
        }

        /// <summary>Disposed when the component's game object is destroyed (at once if it is gone).</summary>
        public static T AddToGameObject<T>(this T disposable, Component component)
            where T : IDisposable
        {
            if (disposable == null)
            {
                throw new ArgumentNullException("disposable");
            }
            if (component == null)
            {
                disposable.Dispose();
                return disposable;
            }

            var gameObject = component.gameObject;
            var trigger = gameObject.GetComponent<ObservableDestroyTrigger>();
            if (trigger == null)
            {
                trigger = gameObject.AddComponent<ObservableDestroyTrigger>();
            }
            trigger.AddDisposableOnDestroy(disposable);
            return disposable;
        }
    }
}
