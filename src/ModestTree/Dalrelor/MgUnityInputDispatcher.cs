/*
 * Bridges control events back to Unity EventSystem handlers on the same GameObject. At Start, for
 * each handler interface found, it subscribes to the matching ControlEvents stream. When an event
 * fires, the pointer position is briefly swapped for the raycast-local position, ExecuteEvents
 * runs on this GameObject, and the args are marked used if a handler ran or the raw data was used.
 * Subscriptions are gathered in one group and flushed on destroy.
 */
using System;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;

namespace ModestTree.Dalrelor
{
    /// Dispatch Unity-EventSystem events to IMgControl-specific event logic
    public class MgUnityInputDispatcher : MgInputDispatcherBase
    {
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        void Start()
        {
            if (!SubscribeToEvents())
            {
                // Warns only when nothing was subscribed and the object has no IMgControlBase.
                if (!this.HasComp<IMgControlBase>())
                    Log.Warn($"{GetType().Name}: No ui event handlers found in GameObject '{gameObject.transform.GetPathToTransform()}'");
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Flushing disposes every subscription, so no handler runs after destroy.
            _subscriptions.Flush();
        }

        bool SubscribeToEvents()
        {
            if (this.HasComp<IPointerEnterHandler>())
                SubscribeToEvent<IMgPointerEnterArgs, IPointerEnterHandler>(ControlEvents.PointerEnter, ExecuteEvents.pointerEnterHandler);

            if (this.HasComp<IPointerExitHandler >())
                SubscribeToEvent<IMgPointerExitArgs,  IPointerExitHandler >(ControlEvents.PointerExit,  ExecuteEvents.pointerExitHandler);

            if (this.HasComp<IPointerDownHandler >())
                SubscribeToEvent<IMgPointerDownArgs,  IPointerDownHandler >(ControlEvents.PointerDown,  ExecuteEvents.pointerDownHandler);

            if (this.HasComp<IPointerUpHandler   >())
                SubscribeToEvent<IMgPointerUpArgs,    IPointerUpHandler   >(ControlEvents.PointerUp,    ExecuteEvents.pointerUpHandler);

            if (this.HasComp<IPointerClickHandler>())
                SubscribeToEvent<IMgPointerClickArgs, IPointerClickHandler>(ControlEvents.PointerClick, ExecuteEvents.pointerClickHandler);

            if (this.HasComp<IInitializePotentialDragHandler>())
                SubscribeToEvent<IMgDragSetupArgs, IInitializePotentialDragHandler>(ControlEvents.DragSourceSetup, ExecuteEvents.initializePotentialDrag);

            if (this.HasComp<IBeginDragHandler  >())
                SubscribeToEvent<IMgDragStartArgs, IBeginDragHandler  >(ControlEvents.DragSourceStart, ExecuteEvents.beginDragHandler);
            // As the engine's event system, a drag is taken by the object that takes its moves,
            // whether or not it hears the drag's beginning.
            else if (this.HasComp<IDragHandler>())
                SubscribeToEvent<IMgDragStartArgs, IDragHandler       >(ControlEvents.DragSourceStart, (handler, eventData) => { });

            if (this.HasComp<IEndDragHandler    >())
                SubscribeToEvent<IMgDragEndArgs,   IEndDragHandler    >(ControlEvents.DragSourceEnd,   ExecuteEvents.endDragHandler);

            // Drag ticks are subscribed whenever IDragHandler exists, whatever was chosen for drag
            // start above.
            if (this.HasComp<IDragHandler       >())
                SubscribeToEvent<IMgDragTickArgs,  IDragHandler       >(ControlEvents.DragSourceTick,  ExecuteEvents.dragHandler);

            if (this.HasComp<IDropHandler       >())
                SubscribeToEvent<IMgDragDropArgs,  IDropHandler       >(ControlEvents.DragDestDrop,    ExecuteEvents.dropHandler);

            if (this.HasComp<IScrollHandler     >())
                SubscribeToEvent<IMgScrollArgs,    IScrollHandler     >(ControlEvents.ScrollEvent,     ExecuteEvents.scrollHandler);

            if (this.HasComp<ISelectHandler        >())
                SubscribeToEvent<IMgFocusGainedArgs, ISelectHandler        >(ControlEvents.FocusGained, ExecuteEvents.selectHandler);

            if (this.HasComp<IDeselectHandler      >())
                SubscribeToEvent<IMgFocusLostArgs,   IDeselectHandler      >(ControlEvents.FocusLost,   ExecuteEvents.deselectHandler);

            if (this.HasComp<IUpdateSelectedHandler >())
                SubscribeToEvent<IMgFocusUpdateArgs, IUpdateSelectedHandler >(ControlEvents.FocusTick, ExecuteEvents.updateSelectedHandler);

            // True when at least one subscription was added.
            return !_subscriptions.IsEmpty;
        }

        void SubscribeToEvent<TArgs, TEventHandler>(IObservableRx<TArgs> @event, ExecuteEvents.EventFunction<TEventHandler> functor)
            where TArgs : IMgEventArgs
            where TEventHandler : IEventSystemHandler
        {
            @event.Subscribe(args =>
                {
                    // Relies on args being MgEventArgs; any other type makes this line throw.
                    var eventData = (args as MgEventArgs).RawEventData;
                    var pointerEventData = eventData as IPointerEventData;
                    var originalPosition = default(Vector2);
                    if (pointerEventData != null)
                    {
                        originalPosition = pointerEventData.position;
                        // Handlers see the local position; the finally block restores the screen
                        // position even if a handler throws, so later chain entries see the
                        // original value.
                        pointerEventData.position = ResolvePosition(pointerEventData);
                    }

                    try
                    {
                        // ExecuteEvents.Execute is true when a handler on this object ran; a
                        // handler that only sets eventData.used also counts.
                        if (ExecuteEvents.Execute(gameObject, eventData, functor) || eventData.used)
                        {
                            if (args is IMgEventUsage eventUsage)
                            {
                                // The args target must be this dispatcher's GameObject, as Use
                                // records it in UsedBy.
                                Assert.That(gameObject == args.EventTarget);
                                eventUsage.Use();
                            }
                        }
                    }
                    finally
                    {
                        if (pointerEventData != null)
                            pointerEventData.position = originalPosition;
                    }
                }).AddTo(_subscriptions);
        }

        /// <summary>
        /// Scans the bubble chain for entries on this GameObject with valid hits and returns their
        /// localPointerPosition. Entries that disagree throw; with no such entry the screen
        /// position is returned unchanged.
        /// </summary>
        Vector2 ResolvePosition(IPointerEventData eventData)
        {
            Assert.IsNotNull(eventData);
            bool found = false;
            Vector2 localPosition = default;
            for (int i = 0; i < eventData.eventBubbleChain.Count; i++)
            {
                var eventTarget = eventData.eventBubbleChain[i];
                if (eventTarget.gameObject != gameObject)
                    continue;

                var hit = eventTarget.Hit;
                if (hit != null && hit.IsValid())
                {
                    var position = eventTarget.Hit.Context.localPointerPosition;
                    if (!found)
                    {
                        found = true;
                        localPosition = position;
                    }
                    if (position != localPosition)
                        throw Assert.CreateException("Raycast hit localPointerPosition differs for same GameObject.");
                }
            }
            return found ? localPosition : eventData.position;
        }
    }
}
