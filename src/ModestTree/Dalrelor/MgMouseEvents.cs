/*
 * Mouse event argument objects share one base that holds the topmost raycast hit, every hit, the
 * bubble chain, mouse info, the input manager and the modifiers. The Use methods differ by event
 * type. Click and wheel only raise a flag, and enter notifies the input manager on its first use
 * only. Down notifies the manager with a use kind and optional drag data, and refuses to be used
 * for both drag and down. Raycast records which hit was used.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Zenject;
using ModestTree.Util.Debugging;

namespace ModestTree.Dalrelor
{
	public abstract class MgMouseArgsBase : MgArgsBase
	{
	    public MgMouseArgsBase(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MgKeyModifiers modifiers) : base(modifiers)
	    {
            // A null top hit trips this assert; UsedHit on raycast arguments relies on it as the
            // fallback hit.
            Assert.IsNotNull(topRaycastHit);

            TopRaycastHit = topRaycastHit;
            Mouse = mouseState;
            InputManager = inputManager;
            EventBubbleChain = eventBubbleChain;
            AllRaycastHits = allRaycastHits;
        }

        public ReadOnlyCollection<MgRaycastHit> AllRaycastHits { get; private set; }
        public ReadOnlyCollection<IMgControl> EventBubbleChain { get; private set; }
        /// <summary>
        /// Protected, so subclasses can call back into the manager when an event is used, as down
        /// and enter arguments do.
        /// </summary>
        protected MgInputManager InputManager { get; private set; }
        public MgRaycastHit TopRaycastHit { get; private set; }
        public MgMouseInfo Mouse { get; private set; }

        /// <summary>
        /// Calls .Value on the nullable result, so it throws InvalidOperationException when
        /// TryGetMouseCanvasPosition finds no position for the canvas; use the Try form when the
        /// canvas may not be under the mouse.
        /// </summary>
        public UnityEngine.Vector2 GetMouseCanvasPosition(MgCanvas canvas)
        {
            return TryGetMouseCanvasPosition(canvas).Value;
        }

        /// <summary>
        /// FirstOrDefault on a sequence of Nullable Vector2 yields null when no hit matches, so a
        /// missing canvas reads as no value; the first match wins when the canvas appears more
        /// than once.
        /// </summary>
        public Nullable<UnityEngine.Vector2> TryGetMouseCanvasPosition(MgCanvas canvas)
        {
            return AllRaycastHits
                .Where(x => x.Control == canvas)
                .Select(x => x.CanvasPosition)
                .FirstOrDefault();
        }
	}

	public class MgMouseClickArgs : MgMouseArgsBase, IMgUsableArgs, IMgControlProvider
	{
        public MgMouseClickArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            Zenject.MouseButtons button,
            IMgControl control,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
            Button = button;
            Control = control;
	    }

		public IMgControl Control
        {
            get;
            set;
        }

	    public MouseButtons Button
	    {
	        get;
	        private set;
	    }

	    public bool IsUsed
	    {
	        get;
	        private set;
	    }

		/// <summary>
		/// Only raises the flag; no input manager callback happens, and repeated calls change
		/// nothing.
		/// </summary>
		public void Use()
        {
            IsUsed = true;
        }
	}

	public class MgMouseRaycastArgs : MgMouseArgsBase, IMgControlProvider
	{
		/// <summary>
		/// Stays null when Use was called without a hit; UsedHit then substitutes TopRaycastHit.
		/// </summary>
		MgRaycastHit _usedHit;

	    public MgMouseRaycastArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
	    }

        public IMgControl Control
        {
            get;
            set;
        }

	    public bool IsUsed
	    {
	        get;
	        private set;
	    }

        // If no hit was given when used, the top hit is returned
        public MgRaycastHit UsedHit
        {
            get
            {
                // Reading UsedHit before Use trips this assert, because there is no used hit yet.
                Assert.That(IsUsed);
                return _usedHit ?? TopRaycastHit;
            }
        }

        public void Use(MgRaycastHit usedHit = null)
        {
            if (IsUsed)
            {
                // A second Use must pass the same hit as the first. For example, Use(h) followed
                // by Use() asserts, because null differs from h. A matching call just returns and
                // keeps the first value.
                Assert.IsEqual(_usedHit, usedHit);
                return;
            }

            IsUsed = true;
            _usedHit = usedHit;
        }
    }

	public class MgMouseDownArgs : MgMouseArgsBase, IMgUsableArgs, IMgControlProvider
	{
	    public enum UseTypes
	    {
	        ForDown,
	        ForDrag,
	    }

        public MgMouseDownArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            Zenject.MouseButtons button,
            IMgControl control,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
            Button = button;
            Control = control;
	    }

		public IMgControl Control
        {
            get;
            set;
        }

	    public MouseButtons Button
	    {
	        get;
	        private set;
	    }

        /// <summary>
        /// Null until the event is used; afterwards it records whether it was claimed for the down
        /// itself or to begin a drag.
        /// </summary>
        public Nullable<UseTypes> UseMethod
        {
            get;
            private set;
        }

	    public bool IsUsed
	    {
            get
            {
                // Being used is derived from UseMethod rather than a separate flag, so the two
                // cannot disagree.
                return UseMethod.HasValue;
            }
	    }

        /// <summary>
        /// Assigned only by UseForDrag and keeps its default otherwise. It is set before
        /// UseInternal runs, so it changes even when that call returns early.
        /// </summary>
        public MgDragAcceptMethods DragAcceptMethod
        {
            get;
            private set;
        }

        public void UseForDrag(object data = null, MgDragAcceptMethods acceptMethod = MgDragAcceptMethods.Silent)
        {
            DragAcceptMethod = acceptMethod;
            UseInternal(UseTypes.ForDrag, data);
        }

        public void Use()
        {
            UseInternal(UseTypes.ForDown, null);
        }

        void UseInternal(UseTypes method, object data)
        {
            // A repeat use of the same kind returns without notifying the manager again, while
            // switching between drag and down asserts.
            if (UseMethod.HasValue)
            {
                Assert.IsEqual(UseMethod.Value, method, "Cannot use mouse down event for both drag and down");
                return;
            }

            // Data may only come with a drag use; Use always passes null, so down uses carry no
            // payload.
            Assert.That(method == UseTypes.ForDrag || data == null);

            // Set before the callback, so the manager already sees IsUsed as true when it is
            // notified.
            UseMethod = method;

            // Called without a null check, so a down event built with a null input manager fails
            // here on first use.
            InputManager.OnMouseEventUsed(this, method, data);
        }
    }

	public class MgMouseUpArgs : MgMouseArgsBase, IMgControlProvider
	{
        public MgMouseUpArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            Zenject.MouseButtons button,
            MgRaycastHit mouseDownHit,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
            Button = button;
            MouseDownHit = mouseDownHit;
	    }

		public IMgControl Control
        {
            get;
            set;
        }

	    public MouseButtons Button
	    {
	        get;
	        private set;
	    }

        // The hit that was recorded when the mouse went down
        // Useful for determining whether the mouse was released over the same image that it was clicked on
        public MgRaycastHit MouseDownHit
        {
            get;
            private set;
        }
    }

	public class MgMouseEnterArgs : MgMouseArgsBase, IMgUsableArgs, IMgControlProvider
	{
        public MgMouseEnterArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            IMgControl control,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
            Control = control;
	    }

		public IMgControl Control
        {
            get;
            set;
        }

	    public bool IsUsed
	    {
	        get;
	        private set;
	    }

		public void Use()
        {
            // The guard makes the manager hear of an enter use only once, however many handlers
            // call Use. A null InputManager just skips the notification.
            if (!IsUsed)
            {
                IsUsed = true;
                InputManager?.OnMouseEventUsed(this);
            }
        }
    }

	public class MgMouseExitArgs : MgMouseArgsBase, IMgControlProvider
	{
	    public MgMouseExitArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
	    }

        public IMgControl Control
        {
            get;
            set;
        }
    }

	public class MgMouseWheelArgs : MgMouseArgsBase, IMgUsableArgs, IMgControlProvider
	{
        public MgMouseWheelArgs(
            MgRaycastHit topRaycastHit,
            ReadOnlyCollection<MgRaycastHit> allRaycastHits,
            ReadOnlyCollection<IMgControl> eventBubbleChain,
            MgMouseInfo mouseState,
            MgInputManager inputManager,
            IMgControl control,
            MgKeyModifiers modifiers) : base(topRaycastHit, allRaycastHits, eventBubbleChain, mouseState, inputManager, modifiers)
	    {
            Control = control;
        }

        public IMgControl Control
        {
            get;
            set;
        }

	    public bool IsUsed
	    {
	        get;
	        private set;
	    }

	    public UnityEngine.Vector2 WheelDelta
	    {
	        get
	        {
	            // Read from Mouse on each access rather than copied at construction.
	            return Mouse.WheelDelta;
	        }
	    }

		public void Use()
        {
            // Only raises the flag; unlike enter and down, the input manager is not told of the
            // use.
            IsUsed = true;
        }
	}
}
