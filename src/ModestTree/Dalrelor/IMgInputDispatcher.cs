using ModestTree.Dalrelor.Internal;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    // Base interface for all input events
    // You most likely will never need to use this
    public interface IMgInputDispatcher
    {
        GameObject gameObject
        {
            get;
        }

        MgControlEvents ControlEvents
        {
            get;
        }

        /// <summary>
        /// Settable at runtime, so a dispatcher can pass its events on to another control's event
        /// set.
        /// </summary>
        IMgControlEvents ForwardEventsTo
        {
            get;
            set;
        }

        void TriggerEvent<TArgs>(MgControlEventsEnum eventEnum, TArgs eventArgs);
    }
}
