using System.Collections.ObjectModel;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    // the base of all mgui event args
    public abstract class MgArgsBase
    {
        /// <summary>
        /// The modifier state is copied at construction, so it reflects the keys when the event was
        /// created, not when a handler reads it.
        /// </summary>
        public MgArgsBase(MgKeyModifiers modifiers)
        {
            IsAltDown = modifiers.IsAltDown;
            IsControlDown = modifiers.IsControlDown;
            IsShiftDown = modifiers.IsShiftDown;
            IsCapsLockOn = modifiers.IsCapsLockOn;
        }

        public bool IsCapsLockOn { get; private set; }
        public bool IsAltDown { get; private set; }
        public bool IsControlDown { get; private set; }
        public bool IsShiftDown { get; private set; }
    }

    /// <summary>
    /// Button, mouse-down hit and drag data have private setters, so handlers cannot change them.
    /// DragSource, however, can be reassigned.
    /// </summary>
    public abstract class MgDragArgsBase : MgMouseArgsBase
    {
        public MgDragArgsBase(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            object dragData,
            IMgControl dragSource,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
        {
            DragSource = dragSource;
            Button = button;
            MouseDownTopRaycastHit = mouseDownHit;
            DragData = dragData;
        }

        public MouseButtons Button { get; private set; }
        public IMgControl DragSource { get; set; }

        // this is the control that the mouse went down on to start the drag - note
        // that this may not be the same control as the DragSource.  For example,
        // the user can hold down the left mouse button and drag multiple controls
        // in succession without releasing the mouse button
        public MgRaycastHit MouseDownTopRaycastHit { get; private set; }
        /// <summary>
        /// Holds whatever data was supplied to the drag start. It may be null if no data was given.
        /// </summary>
        public object DragData { get; private set; }
    }

    // called when user mouse down and a drag starts, and no control called Use yet
    // any objects can call args.Use inside this event handler to begin the drag sequence
    // the control that calls Use first, in the event bubble chain, is the event source for
    // the rest of the drag sequence
    //
    // ex:
    //    void HandleDragStart(object sender, MgDragStartArgs args)
    //    {
    //        if (args.IsControlDown && args.Button == MouseButtons.Left)
    //        {
    //            args.Use();
    //        }
    //    }
    public class MgDragStartArgs : MgDragArgsBase
    {
        /// <summary>
        /// Drag data is always null here. Data passed to Use goes to the input manager and does not
        /// appear on this instance.
        /// </summary>
        public MgDragStartArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            IMgControl dragSource,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, button, mouseDownHit, null, dragSource, modifiers)
        {
        }

        /// <summary>
        /// AcceptMethod and IsUsed keep their default values until Use is called.
        /// </summary>
        public MgDragAcceptMethods AcceptMethod { get; private set; }
        public bool IsUsed { get; private set; }

        // one of the controls in the event bubble chain can call this function to
        // signal that that control is providing drag data (for example, window does
        // this when the user mouse-down-drags on the window's titlebar)
        //
        // this means that subsequent drag handlers like OnDragTick, OnDragExit, etc
        // will have access to this data here, and can determine what to do based on
        // the data
        // ex:
        //    if (args.DragData is MgWindow)
        //    {
        //        ...do custom drop logic here...
        //    }
        //
        // for the rest of the drag sequence, DragData for every drag event
        // will be the data passed in
        public void Use(object data = null, MgDragAcceptMethods acceptMethod = MgDragAcceptMethods.Silent)
        {
            // Only the first call counts. Later calls, even with different data or a different
            // accept method, are ignored, so the input manager is notified at most once.
            if (!IsUsed)
            {
                AcceptMethod = acceptMethod;
                IsUsed = true;
                InputManager.OnMouseEventUsed(this, data);
            }
        }
    }

    // occurs when the mouse button was down previously, and the mouse moves
    // to a new location after OnDragStart was called
    public class MgDragTickArgs : MgDragArgsBase
    {
        /// <summary>
        /// Unlike exit, tick carries the current drag destination.
        /// </summary>
        public MgDragTickArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            object dragData,
            IMgControl dragSource,
            IMgControl dragdest,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, button, mouseDownHit, dragData, dragSource, modifiers)
        {
            DragDest = dragdest;
        }

        public IMgControl DragDest { get; set; }
    }

    // occurs when the mouse moves over a new control during a drag
    // One of the event targets must call Use to inidicate that the
    // new control should be treated as the current drag target.
    // Note that this event will also fire the very first time the mouse moves
    // or hovers over a new control after a drag is started
    //
    // this event will never get called if there was no OnDragStart event
    // that was Used
    public class MgDragEnterArgs : MgDragArgsBase, IMgUsableArgs
    {
        public MgDragEnterArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            object dragData,
            IMgControl dragSource,
            IMgControl dragdest,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, button, mouseDownHit, dragData, dragSource, modifiers)
        {
            DragDest = dragdest;
        }

        public IMgControl DragDest { get; set; }
        public bool IsUsed { get; private set; }
        public void Use()
        {
            // Only the first call notifies the input manager, so the first control in the bubble
            // chain to call Use becomes the target.
            if (!IsUsed)
            {
                IsUsed = true;
                InputManager.OnMouseEventUsed(this);
            }
        }
    }

    // occurs when the mouse moves off the current drag target
    public class MgDragExitArgs : MgDragArgsBase
    {
        /// <summary>
        /// There is no destination parameter, so DragDest stays null unless a handler assigns it.
        /// </summary>
        public MgDragExitArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            object dragData,
            IMgControl dragSource,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, button, mouseDownHit, dragData, dragSource, modifiers)
        {
        }

        public IMgControl DragDest { get; set; }
    }

    // called after the mouse was released and while this control is a valid drop target
    // Any control can call Use() to signify that the drop was handled.
    public class MgDragDropArgs : MgDragArgsBase, IMgUsableArgs
    {
        public MgDragDropArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            object dragData,
            IMgControl dragSource,
            IMgControl dragDest,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, button, mouseDownHit, dragData, dragSource, modifiers)
        {
            DragDest = dragDest;
        }

        public IMgControl DragDest { get; set; }
        public bool IsUsed { get; private set; }
        /// <summary>
        /// Unlike MgDragEnterArgs.Use, this does not notify the input manager. Only IsUsed records
        /// that the drop was handled.
        /// </summary>
        public void Use()
        {
            if (!IsUsed)
            {
                IsUsed = true;
            }
        }
    }

    // called at the end of the drag event, after the mouse is released, whether
    // or not the drop was handled and OnDragDrop Used
    public class MgDragEndArgs : MgDragArgsBase
    {
        /// <summary>
        /// This is raised whether or not the drop was used; dropWasUsed carries that result.
        /// </summary>
        public MgDragEndArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MouseButtons button,
            MgRaycastHit mouseDownHit,
            object dragData,
            bool dropWasUsed,
            IMgControl dragSource,
            IMgControl dragdest,
            MgKeyModifiers modifiers)
            : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, button, mouseDownHit, dragData, dragSource, modifiers)
        {
            DragDest = dragdest;
            DropWasUsed = dropWasUsed;
        }

        /// <summary>
        /// Both properties are read-only here, unlike DragDest on the other drag args.
        /// </summary>
        public bool DropWasUsed { get; private set; }
        public IMgControl DragDest { get; private set; }
    }
}
