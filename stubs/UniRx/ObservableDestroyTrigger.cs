// Replacement of the reactive library's destroy trigger: a component that disposes the
// subscriptions handed to it when its game object is destroyed (see AddToGameObject).
using System;
using UnityEngine;

namespace UniRx.Triggers
{
    [DisallowMultipleComponent]
    public class ObservableDestroyTrigger : MonoBehaviour
    {
        readonly CompositeDisposable _disposeOnDestroy = new CompositeDisposable();

        public void AddDisposableOnDestroy(IDisposable disposable)
        {
            _disposeOnDestroy.Add(disposable);
        }

        void OnDestroy()
        {
            _disposeOnDestroy.Dispose();
        }
    }
}
