using ModestTree.Dalrelor.Internal;
using UniRx;

namespace ModestTree.Dalrelor
{
    // This interface defines global-level hooks into the control
    // It's effectively an extension of the Unity event system
    // The advantage of using this approach is that you can subscribe to
    // events even if your component doesn't implement the Unity interfaces
    //
    // See IMgDragEvents.cs, IMgPointerEvents.cs, and below for what these event streams contain
    public interface IMgControlEvents : IMgDragEvents, IMgPointerEvents
    {
        IObservableRx<IMgKeyDownArgs> KeyDown
        {
            get;
        }

        IObservableRx<IMgKeyUpArgs> KeyUp
        {
            get;
        }

        IObservableRx<IMgKeyPressArgs> KeyPress
        {
            // Key streams carry MgKeys codes through IMgKeyEventArgs.
            get;
        }

        IObservableRx<IMgScrollArgs> ScrollEvent
        {
            get;
        }

        IObservableRx<IMgFocusGainedArgs> FocusGained
        {
            get;
        }

        IObservableRx<IMgFocusLostArgs> FocusLost
        {
            get;
        }

        /// <summary>
        /// Focus streams pair with IMgInputManager.SetFocus and ClearFocus.
        /// </summary>
        IObservableRx<IMgFocusUpdateArgs> FocusTick
        {
            get;
        }

        IObservableRx<IMgControlPressArgs> ControlPress
        {
            get;
        }

        /// <summary>
        /// Lets callers skip building event args for an event nobody subscribes to.
        /// </summary>
        bool HasObservers(MgControlEventsEnum eventEnum);
    }
}
