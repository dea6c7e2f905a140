/*
 * Base class that keeps the current controller state in a reactive property and passes each change
 * to a subclass hook once Initialize has run.
 */
using System;
using UniRx;
using UnityEngine;
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public abstract class VrControllerStateManager : DisposableCollectorBase, IInitializable
    {
        protected readonly ReactiveProperty<VrControllerState> _currentState = new ReactiveProperty<VrControllerState>(VrControllerState.None);

        protected abstract void OnControllerStateChanged(VrControllerState state);

        public virtual void Initialize()
        {
            // Subscribing delivers the current value at once, so the hook first runs with None or
            // the latest earlier state. AddTo hands the subscription to this collector.
            _currentState.Subscribe(OnControllerStateChanged).AddTo(this);
        }

        public virtual void ChangeState(VrControllerState state)
        {
            // An equal value does not notify, so repeating a state skips the hook.
            _currentState.Value = state;
        }
    }
}
