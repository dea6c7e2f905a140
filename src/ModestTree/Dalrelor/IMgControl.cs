using System;
using System.Collections.Generic;

using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Contract every control exposes to the input system: paired C# events and Rx streams for each
    /// input kind, tags for attaching data, and Trigger methods to raise events from outside.
    /// </summary>
    public interface IMgControl : IMgControlBase, IMgElement
    {
        // In order of most likely to be used
        event Action<MgMouseRaycastArgs> MouseRaycast;
        event Action<MgMouseEnterArgs> MouseEnter;
        event Action<MgMouseExitArgs> MouseExit;

        /// <summary>
        /// Down, up and wheel are separate events; a click is reported through MouseClick rather
        /// than inferred by handlers from down and up.
        /// </summary>
        event Action<MgMouseDownArgs> MouseDown;
        event Action<MgMouseUpArgs> MouseUp;
        event Action<MgMouseWheelArgs> MouseWheel;

        event Action<MgMouseClickArgs> MouseClick;
        event Action<MgMouseClickArgs> MouseDoubleClick;

        /// <summary>
        /// Source events fire on the control being dragged, Dest events on the control under the
        /// drag.
        /// </summary>
        event Action<MgDragStartArgs> DragSourceStart;
        event Action<MgDragEndArgs> DragSourceEnd;
        event Action<MgDragTickArgs> DragSourceTick;

        event Action<MgDragTickArgs> DragDestTick;

        event Action<MgDragEnterArgs> DragSourceEnter;
        event Action<MgDragExitArgs> DragSourceExit;
        event Action<MgDragDropArgs> DragSourceDrop;

        event Action<MgDragDropArgs> DragDestDrop;
        event Action<MgDragEnterArgs> DragDestEnter;
        event Action<MgDragExitArgs> DragDestExit;

        event Action<IMgControl> FocusGained;
        event Action<IMgControl> FocusLost;

        event Action<MgKeyDownArgs> KeyDown;
        event Action<MgKeyUpArgs> KeyUp;
        event Action<MgKeyPressArgs> KeyPress;

        bool IsDestroyed
        {
            get;
        }

        // This should probably not be used directly in any code
        // Normally, you should use Tooltip module instead, to handle showing tooltips in a single,
        // consistent location
        string Tooltip
        {
            get;
            set;
        }

        bool IsEnabled
        {
            get;
        }

        bool HasFocus
        {
            get;
        }

        // Sometimes we need to cast an IMgControl to an implementing class
        // The MainTag property makes this possible
        //
        // The reason we don't just use the tag stuff is that casting from IMgControl to the concrete class is useless
        // because when bound to an interface, we won't have an instance of the concrete class at all
        object MainTag
        {
            get;
            set;
        }

        IEnumerable<KeyValuePair<object, object>> Tags
        {
            get;
        }

        // Important: Do not return null in any of these
        // WHen there are are no child/sibling controls
        // You can return an empty list if you like to be more explicit
        void GetEventBubbleControlsInSiblings(bool isRaycast, List<IMgControl> buffer);
        /// <summary>
        /// isRaycast lets an implementation return a different bubble chain for raycast events than
        /// for other events.
        /// </summary>
        void GetEventBubbleControlsInParents(bool isRaycast, List<IMgControl> buffer);
        void GetEventBubbleControlsSelf(bool isRaycast, List<IMgControl> buffer);

        /// <summary>
        /// Settable so a control can opt in or out of receiving MouseRaycast at runtime.
        /// </summary>
        bool UseRaycastEvent
        {
            get;
            set;
        }

        string Name
        {
            get;
        }

        // Determines whether we can set focus with this control
        // By default, text inputs are focusable while everything else is not
        bool IsFocusable
        {
            get;
            set;
        }

        // Exposed in a way that can support AsObservable for those who are using the reactive approach
        IObservableRx<MgMouseRaycastArgs> MouseRaycastStream { get; }
        IObservableRx<MgMouseEnterArgs> MouseEnterStream { get; }
        IObservableRx<MgMouseExitArgs> MouseExitStream { get; }

        IObservableRx<MgMouseDownArgs> MouseDownStream { get; }
        IObservableRx<MgMouseUpArgs> MouseUpStream { get; }
        IObservableRx<MgMouseWheelArgs> MouseWheelStream { get; }

        IObservableRx<MgMouseClickArgs> MouseClickStream { get; }
        IObservableRx<MgMouseClickArgs> MouseDoubleClickStream { get; }

        IObservableRx<MgDragStartArgs> DragSourceStartStream { get; }
        IObservableRx<MgDragEndArgs> DragSourceEndStream { get; }
        IObservableRx<MgDragTickArgs> DragSourceTickStream { get; }
        IObservableRx<MgDragTickArgs> DragDestTickStream { get; }
        IObservableRx<MgDragEnterArgs> DragSourceEnterStream { get; }
        IObservableRx<MgDragExitArgs> DragSourceExitStream { get; }
        IObservableRx<MgDragDropArgs> DragSourceDropStream { get; }
        IObservableRx<MgDragDropArgs> DragDestDropStream { get; }
        IObservableRx<MgDragEnterArgs> DragDestEnterStream { get; }
        IObservableRx<MgDragExitArgs> DragDestExitStream { get; }

        IObservableRx<MgKeyDownArgs> KeyDownStream { get; }
        IObservableRx<MgKeyUpArgs> KeyUpStream { get; }
        IObservableRx<MgKeyPressArgs> KeyPressStream { get; }

        IObservableRx<IMgControl> FocusGainedStream { get; }
        IObservableRx<IMgControl> FocusLostStream { get; }

        /// <summary>
        /// The overload without a key reads a tag whose key is implied by T.
        /// </summary>
        T GetTag<T>(object key);
        T GetTag<T>();

        /// <summary>
        /// Constrained to reference types so a missing tag can come back as null instead of
        /// failing.
        /// </summary>
        T TryGetTag<T>(object key) where T : class;

        bool HasUnityTag(string key);
        bool HasTag(object key);
        void RemoveTag(object key);

        /// <summary>
        /// AddTag and SetTag are both offered because adding and replacing a tag are kept as
        /// separate operations.
        /// </summary>
        void AddTag(object key, object value);
        void SetTag(object key, object value);

        // These are only here so that external users can still call these event triggers
        void TriggerFocusGained();
        void TriggerFocusLost();
        void TriggerMouseUp(MgMouseUpArgs args);
        void TriggerKeyUp(MgKeyUpArgs args);
        void TriggerDragSourceExit(MgDragExitArgs args);
        /// <summary>
        /// Bool-returning triggers report an outcome to the caller, while void triggers only
        /// notify.
        /// </summary>
        bool TriggerDragDestDrop(MgDragDropArgs args);
        bool TriggerDragSourceDrop(MgDragDropArgs args);
        void TriggerDragSourceEnd(MgDragEndArgs args);
        void TriggerMouseExit(MgMouseExitArgs args);
        void TriggerDragSourceTick(MgDragTickArgs args);
        void TriggerDragDestTick(MgDragTickArgs args);
        bool TriggerDragDestEnter(MgDragEnterArgs args);
        void TriggerDragDestExit(MgDragExitArgs args);
        bool TriggerDragSourceEnter(MgDragEnterArgs args);
        bool TriggerMouseEnter(MgMouseEnterArgs args);
        bool TriggerDragSourceStart(MgDragStartArgs args);
        bool TriggerMouseDoubleClick(MgMouseClickArgs args);
        bool TriggerMouseWheel(MgMouseWheelArgs args);
        bool TriggerMouseClick(MgMouseClickArgs args);
        bool TriggerKeyPress(MgKeyPressArgs args);
        bool TriggerKeyDown(MgKeyDownArgs args);
        bool TriggerMouseDown(MgMouseDownArgs args);
        bool TriggerMouseRaycast(MgMouseRaycastArgs args);
    }
}
