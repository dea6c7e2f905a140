/*
 * Exposes each stream of the inherited _controlEvents as a public observable, so preview code can
 * subscribe directly. Every property is a plain pass-through with no filtering, and HasObservers
 * reports on the same object.
 */
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// Simple forward-all IMgControlEvents to IMgControlEvents, for previewing MgControl's
    public class MgPreviewInputDispatcher : MgInputDispatcherBase, IMgControlEvents, IMgDragEvents, IMgPointerEvents
    {
        /// <summary>
        /// The keyboard key has been pressed down
        /// </summary>
        public IObservableRx<IMgKeyDownArgs> KeyDown        => _controlEvents.KeyDown;

        /// <summary>
        /// The keyboard key has been released
        /// </summary>
        public IObservableRx<IMgKeyUpArgs> KeyUp            => _controlEvents.KeyUp;

        /// <summary>
        /// The keyboard key has been pressed
        /// </summary>
        public IObservableRx<IMgKeyPressArgs> KeyPress      => _controlEvents.KeyPress;

        /// <summary>
        /// Mouse scroll wheel
        /// </summary>
        public IObservableRx<IMgScrollArgs> ScrollEvent     => _controlEvents.ScrollEvent;

        /// <summary>
        /// Focus streams follow the same pass-through pattern as the key streams above.
        /// </summary>
        public IObservableRx<IMgFocusGainedArgs> FocusGained => _controlEvents.FocusGained;

        public IObservableRx<IMgFocusLostArgs> FocusLost    => _controlEvents.FocusLost;

        public IObservableRx<IMgFocusUpdateArgs> FocusTick => _controlEvents.FocusTick;

        public IObservableRx<IMgDragSetupArgs> DragSourceSetup  => _controlEvents.DragSourceSetup;

        public IObservableRx<IMgDragStartArgs> DragSourceStart  => _controlEvents.DragSourceStart;

        public IObservableRx<IMgDragEndArgs> DragSourceEnd      => _controlEvents.DragSourceEnd;

        /// <summary>
        /// DragSourceTick and DragDestTick share IMgDragTickArgs, so source and destination ticks
        /// differ only by the stream they come from.
        /// </summary>
        public IObservableRx<IMgDragTickArgs> DragSourceTick    => _controlEvents.DragSourceTick;

        public IObservableRx<IMgDragDropArgs> DragSourceDrop    => _controlEvents.DragSourceDrop;

        public IObservableRx<IMgDragEnterArgs> DragDestEnter    => _controlEvents.DragDestEnter;

        public IObservableRx<IMgDragExitArgs> DragDestExit      => _controlEvents.DragDestExit;

        public IObservableRx<IMgDragTickArgs> DragDestTick      => _controlEvents.DragDestTick;

        public IObservableRx<IMgDragDropArgs> DragDestDrop      => _controlEvents.DragDestDrop;

        public IObservableRx<IMgPointerEnterArgs> PointerEnter          => _controlEvents.PointerEnter;

        public IObservableRx<IMgPointerExitArgs> PointerExit            => _controlEvents.PointerExit;

        public IObservableRx<IMgPointerDownArgs> PointerDown            => _controlEvents.PointerDown;

        public IObservableRx<IMgPointerUpArgs> PointerUp                => _controlEvents.PointerUp;

        public IObservableRx<IMgPointerClickArgs> PointerClick          => _controlEvents.PointerClick;

        /// <summary>
        /// Double clicks use the same args type as single clicks, so handlers tell them apart only
        /// by subscribing to this stream.
        /// </summary>
        public IObservableRx<IMgPointerClickArgs> PointerDoubleClick    => _controlEvents.PointerDoubleClick;

        public IObservableRx<IMgControlPressArgs> ControlPress          => _controlEvents.ControlPress;

        /// <summary>
        /// Answers from _controlEvents, the same object every property above reads.
        /// </summary>
        public bool HasObservers(MgControlEventsEnum eventEnum)         => _controlEvents.HasObservers(eventEnum);
    }
}
