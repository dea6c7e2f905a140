namespace ModestTree.Dalrelor
{
    // Responds to any widget with a MgDebuggingPointer attached
    // The pointer is registered with a method on this interface, to be sent back to us in the event of some debugging occurrence by each IMgControl
    public interface IMgDebuggingHandler
    {
        /// <summary>
        /// Called with the control involved in each debugging event type.
        /// </summary>
        void SetControl(MgDebuggingEventTypes type, IMgControl control);
        void SetTopRaycastHit(MgRaycastHit topRaycastHit);

        /// <summary>
        /// Checked so reporting can be skipped when debugging is off.
        /// </summary>
        bool IsEnabled { get; }
    }
}
