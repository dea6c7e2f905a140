/*
 * Base MonoBehaviour for input dispatchers. It owns an MgControlEvents instance created in its
 * constructor and raises every event first on that instance, then on an optional forwarding
 * target. It calls OnCompleted on its events when the GameObject is destroyed.
 */
using ModestTree.Dalrelor.Internal;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public abstract class MgInputDispatcherBase : MonoBehaviour, IMgInputDispatcher
    {
        protected readonly MgControlEvents _controlEvents;

        IMgControlEvents _forwardEventsTo;

        public MgInputDispatcherBase()
        {
            // Built in the constructor rather than Awake, so ControlEvents is usable before Unity
            // calls Awake.
            _controlEvents = new MgControlEvents(this);
        }

        public MgControlEvents ControlEvents
        {
            get
            {
                return _controlEvents;
            }
        }

        public IMgControlEvents ForwardEventsTo
        {
            get
            {
                return _forwardEventsTo;
            }
            set
            {
                // Forwarding may be set or cleared, but one non-null target cannot directly
                // replace another; it has to be cleared to null first.
                Assert.That(value == null || _forwardEventsTo == null);
                _forwardEventsTo = value;
            }
        }

        public void TriggerEvent<TArgs>(MgControlEventsEnum eventEnum, TArgs eventArgs)
        {
            // Local handlers run before the forwarded ones. The forward target is cast to
            // MgControlEvents, so any other IMgControlEvents implementation makes this cast throw.
            ControlEvents.TriggerEvent<TArgs>(eventEnum, eventArgs);

            ((MgControlEvents)ForwardEventsTo)?.TriggerEvent<TArgs>(eventEnum, eventArgs);
        }

        protected virtual void Awake()
        {
        }

        /// <summary>
        /// Subclasses that override OnDestroy need to call base to keep the OnCompleted call.
        /// </summary>
        protected virtual void OnDestroy()
        {
            ControlEvents.OnCompleted();
        }

        GameObject IMgInputDispatcher.gameObject
        {
            get { return gameObject; }
        }
    }
}
