using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    // This component is sort of like the engine level EventSystem
    //
    // You will typically never need to modify anything here except if you want to handle
    // input in a different way and not dispatch input events at all
    public interface IMgInputManager
    {
        // If set to true, this component will no longer send events to its dispatcher
        // and its other bahviours will also be paused
        bool IsPaused
        {
            get;
            set;
        }

        // Info about all buttons of the pointer (mouse or finger)
        // You can supply your own implementation of pointer state by using OverridePointerStateProvider
        MgPointerInfo PointerInfo
        {
            get;
        }

        CursorManager CursorManager
        {
            get;
        }

        // Control which has focus
        IMgControlBase FocusedControl
        {
            // Returns a single control even though several may be focused. GetFocusedControls
            // returns all of them.
            get;
        }

        MgDragStatus DragStatus
        {
            get;
        }

        object DragData
        {
            get;
        }

        // A global event dispatcher that allows subscribed to events
        // before all other handlers
        IMgControlEvents PreviewEvents
        {
            get;
        }

        // Receives input events after all other handlers
        // Use as fallback if no other handler claimed it
        IMgControlEvents FallbackEvents
        {
            get;
        }

        /// <summary>
        /// Carries only Unit, so subscribers read FocusedControl or GetFocusedControls for the new
        /// state.
        /// </summary>
        IObservableRx<Unit> FocusChangeStream
        {
            get;
        }

        /// <summary>
        /// Delivers each new drag status. DragStatus holds the current one.
        /// </summary>
        IObservableRx<MgDragStatus> DragStatusChangeStream
        {
            get;
        }

        void SetFocus(IMgControlBase focusedControl);

        /// <summary>
        /// The overload with a control names a specific control. The one without takes none.
        /// </summary>
        void ClearFocus(IMgControlBase control);
        void ClearFocus();

        /// <summary>
        /// Nullable: null means there is no position to report for that camera.
        /// </summary>
        Vector2? TryGetPointerViewportPosition(Camera camera);

        /// <summary>
        /// Methods taking a pointer or touch id default to -1 when none is given.
        /// </summary>
        EventBubbleChain GetEventBubbleChain(int pointerOrTouchId = -1);

        // NOTE: There can potentially be multiple focused controls
        IReadOnlyList<IMgControlBase> GetFocusedControls();

        // The last pointer details that were sent to OnPointerEnter
        // This is not cumulative when using multiple cameras (only top camera result will be shown)
        MgRaycastHit GetLastRaycastResult(int pointerOrTouchId = -1);

        IEnumerable<MgRaycastHit> GetAllRaycastHits(int pointerOrTouchId = -1);

        /// <summary>
        /// Each Override call replaces the provider in use, and the matching Get returns the
        /// current one.
        /// </summary>
        IMgDragProvider GetDragProvider();
        void OverrideDragProvider(IMgDragProvider dragProvider);

        IMgPointerStateProvider GetPointerProvider();
        void OverridePointerStateProvider(IMgPointerStateProvider pointerStateProvider);
    }
}
