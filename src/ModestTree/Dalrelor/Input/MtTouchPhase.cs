namespace ModestTree.Dalrelor.Input
{
    /// <summary>
    /// Mgui's representation of touch phases
    ///
    /// This exists to avoid conflicting with other libraries
    /// that also have a representation for touch phases (e.g. UnityEngine).
    /// </summary>
    public enum MtTouchPhase
    {
        // For when a touch phase wasn't provided.
        None,
        
        /// <summary>
        ///   <para>A finger touched the screen.</para>
        /// </summary>
        Began,
        /// <summary>
        ///   <para>A finger moved on the screen.</para>
        /// </summary>
        Moved,
        /// <summary>
        ///   <para>A finger was lifted from the screen. This is the final phase of a touch.</para>
        /// </summary>
        Ended,
        /// <summary>
        ///   <para>The system cancelled tracking for the touch.</para>
        /// </summary>
        Canceled,
        /// <summary>
        ///   <para>The finger is touching the screen but hasn't moved.</para>
        /// </summary>
        Stationary,
    }
}
