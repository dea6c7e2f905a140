using System;
using ModestTree.Dalrelor.Internal;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UniRx;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Holds every event stream of one control; each stream is created only when first asked for.
    /// </summary>
    public sealed class MgControlEvents :
        IMgControlEvents, IMgDragEvents, IMgPointerEvents
    {
        static MgControlEvents()
        {
            // Caches the event kinds once, without Invalid, so OnCompleted can walk every stream.
            s_EventsEnumValues = ((MgControlEventsEnum[]) Enum.GetValues(typeof(MgControlEventsEnum)))
                .Except(MgControlEventsEnum.Invalid)
                .ToArray();
        }
        public MgControlEvents([NotNull] object owner)
        {
            _owner = owner;
        }

        #region Drag Events
        public IObservableRx<IMgDragSetupArgs> DragSourceSetup => GetStream(ref _dragSourceSetup);
        public IObservableRx<IMgDragStartArgs> DragSourceStart => GetStream(ref _dragSourceStart);
        public IObservableRx<IMgDragEndArgs> DragSourceEnd => GetStream(ref _dragSourceEnd);
        public IObservableRx<IMgDragTickArgs> DragSourceTick => GetStream(ref _dragSourceTick);
        public IObservableRx<IMgDragDropArgs> DragSourceDrop => GetStream(ref _dragSourceDrop);
        public IObservableRx<IMgDragEnterArgs> DragDestEnter => GetStream(ref _dragDestEnter);
        public IObservableRx<IMgDragExitArgs> DragDestExit => GetStream(ref _dragDestExit);
        public IObservableRx<IMgDragTickArgs> DragDestTick => GetStream(ref _dragDestTick);
        public IObservableRx<IMgDragDropArgs> DragDestDrop => GetStream(ref _dragDestDrop);
        #endregion

        #region Pointer Events
        public IObservableRx<IMgPointerEnterArgs> PointerEnter => GetStream(ref _pointerEnter);
        public IObservableRx<IMgPointerExitArgs> PointerExit => GetStream(ref _pointerExit);
        public IObservableRx<IMgPointerDownArgs> PointerDown => GetStream(ref _pointerDown);
        public IObservableRx<IMgPointerUpArgs> PointerUp => GetStream(ref _pointerUp);
        public IObservableRx<IMgPointerClickArgs> PointerClick => GetStream(ref _pointerClick).Where(x => !x.IsDoubleClick);

        /// <summary>
        /// The double clicks, which PointerClick leaves to it (one that none uses comes again as a
        /// click). Built from the click event, so subscribing to it creates the click stream.
        /// </summary>
        public IObservableRx<IMgPointerClickArgs> PointerDoubleClick => GetStream(ref _pointerClick).DoubleClick();
        #endregion

        #region Keyboard Events
        public IObservableRx<IMgKeyDownArgs> KeyDown => GetStream(ref _keyDown);
        public IObservableRx<IMgKeyUpArgs> KeyUp => GetStream(ref _keyUp);
        public IObservableRx<IMgKeyPressArgs> KeyPress => GetStream(ref _keyPress);
        #endregion

        #region UpdateSelected Event
        public IObservableRx<IMgFocusGainedArgs> FocusGained => GetStream(ref _focusGained);
        public IObservableRx<IMgFocusLostArgs> FocusLost => GetStream(ref _focusLost);
        public IObservableRx<IMgFocusUpdateArgs> FocusTick => GetStream(ref _focusTick);
        #endregion

        public IObservableRx<IMgScrollArgs> ScrollEvent => GetStream(ref _scrollEvent);

        // Generic click events which are more about reaction than input
        public IObservableRx<IMgControlPressArgs> ControlPress => PointerClick.LeftButton().Select(MgUtils.MakeControlPressArgs);


        // These methods are not meant for users of the API.
        // They are 'internal' but since internal members aren't supported
        // in interfaces they must be made public.
        #region Event Triggering
        
        /// <summary>
        /// Triggers the specified event on the control.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public void TriggerEvent<TArgs>(MgControlEventsEnum eventEnum, TArgs eventArgs)
        {
            // Null events can't trigger
            GetControlEvent(eventEnum)?.Trigger(eventArgs);
        }
        
        /// <summary>
        /// Returns false for a stream that was never created, without creating it.
        /// </summary>
        public bool HasObservers(MgControlEventsEnum eventEnum)
        {
            switch (eventEnum)
            {
                case MgControlEventsEnum.Invalid:
                    return false;
                case MgControlEventsEnum.PointerDown:
                    // Click implies down so we add the check here for performance
                    // and because UniRx doesn't 'HasObservers' on derived streams.
                    return _pointerDown != null && _pointerDown.HasObservers || 
                           _pointerClick != null && _pointerClick.HasObservers;
                default:
                    return GetControlEvent(eventEnum)?.HasObservers ?? false;
            }
        }
        #endregion
        #region public Methods
        /// <summary>
        /// Completes only the streams that already exist; missing ones are skipped.
        /// </summary>
        public void OnCompleted()
        {
            foreach (var eventEnum in s_EventsEnumValues)
            {
                GetControlEvent(eventEnum)?.OnCompleted();
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Returns null for streams not created yet; throwIfMissing is never read, and unknown
        /// values throw anyway.
        /// </summary>
        private IMgEvent GetControlEvent(MgControlEventsEnum eventEnum, bool throwIfMissing = true)
        {
            switch (eventEnum)
            {
                case MgControlEventsEnum.Invalid:
                    return null;
                case MgControlEventsEnum.DragSourceSetup:
                    return _dragSourceSetup;
                case MgControlEventsEnum.DragSourceStart:
                    return _dragSourceStart;
                case MgControlEventsEnum.DragSourceEnd:
                    return _dragSourceEnd;
                case MgControlEventsEnum.DragSourceTick:
                    return _dragSourceTick;
                case MgControlEventsEnum.DragSourceDrop:
                    return _dragSourceDrop;
                case MgControlEventsEnum.DragDestEnter:
                    return _dragDestEnter;
                case MgControlEventsEnum.DragDestExit:
                    return _dragDestExit;
                case MgControlEventsEnum.DragDestTick:
                    return _dragDestTick;
                case MgControlEventsEnum.DragDestDrop:
                    return _dragDestDrop;
                case MgControlEventsEnum.PointerEnter:
                    return _pointerEnter;
                case MgControlEventsEnum.PointerExit:
                    return _pointerExit;
                case MgControlEventsEnum.PointerDown:
                    return _pointerDown;
                case MgControlEventsEnum.PointerUp:
                    return _pointerUp;
                case MgControlEventsEnum.PointerClick:
                    return _pointerClick;
                case MgControlEventsEnum.KeyDown:
                    return _keyDown;
                case MgControlEventsEnum.KeyUp:
                    return _keyUp;
                case MgControlEventsEnum.KeyPress:
                    return _keyPress;
                case MgControlEventsEnum.ScrollEvent:
                    return _scrollEvent;
                case MgControlEventsEnum.FocusGained:
                    return _focusGained;
                case MgControlEventsEnum.FocusLost:
                    return _focusLost;
                case MgControlEventsEnum.FocusUpdate:
                    return _focusTick;
                default:
                    throw new ArgumentOutOfRangeException($"{nameof(eventEnum)} = {eventEnum}");
            }
        }
        
        /// <summary>
        /// Creates the stream on first use and stores it through the ref, so later calls return the
        /// same instance.
        /// </summary>
        private IObservableRx<TArgs> GetStream<TArgs>(ref MgEvent<TArgs> memberVar) where TArgs : IMgEventArgs
        {
            return memberVar ?? (memberVar = new MgEvent<TArgs>());
        }
        #endregion
        #region Data Members

        private static readonly MgControlEventsEnum[] s_EventsEnumValues;

        /// <summary>
        /// The owner of this event block. Not utilized but can be used
        /// for debugging or modified breakpoints.
        /// </summary>
        private readonly object _owner;
        
        /* NOTE: These must not be directly accessible to the user and
        * will be heavily type-constrained by specific events to help
        * eliminate accidentally subscribing to the wrong thing.
        * NOTE: Virtually all of these are lazy by default, they are only
        * allocated if the user does ::Subscribe to whatever they want. This is
        * especially important because we have so damn many and most will not end up
        * being used for many or most controls.
        */
        #region Events
        private MgEvent<IMgDragSetupArgs> _dragSourceSetup;
        private MgEvent<IMgDragStartArgs> _dragSourceStart;
        private MgEvent<IMgDragEndArgs> _dragSourceEnd;
        private MgEvent<IMgDragTickArgs> _dragSourceTick;
        private MgEvent<IMgDragDropArgs> _dragSourceDrop;

        private MgEvent<IMgDragEnterArgs> _dragDestEnter;
        private MgEvent<IMgDragExitArgs> _dragDestExit;
        private MgEvent<IMgDragTickArgs> _dragDestTick;
        private MgEvent<IMgDragDropArgs> _dragDestDrop;

        private MgEvent<IMgPointerEnterArgs> _pointerEnter;
        private MgEvent<IMgPointerExitArgs> _pointerExit;
        private MgEvent<IMgPointerDownArgs> _pointerDown;
        private MgEvent<IMgPointerUpArgs> _pointerUp;
        private MgEvent<IMgPointerClickArgs> _pointerClick;

        private MgEvent<IMgKeyDownArgs> _keyDown;
        private MgEvent<IMgKeyUpArgs> _keyUp;
        private MgEvent<IMgKeyPressArgs> _keyPress;

        private MgEvent<IMgFocusGainedArgs> _focusGained;
        private MgEvent<IMgFocusLostArgs> _focusLost;
        private MgEvent<IMgFocusUpdateArgs> _focusTick;

        private MgEvent<IMgScrollArgs> _scrollEvent;
        #endregion

        #endregion
    }
}
