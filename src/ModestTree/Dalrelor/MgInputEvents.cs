/*
 * Fans each input event out to two channels, plain C# events and UniRx subjects exposed as
 * streams. Each Trigger method takes one args object or control, runs the event handlers, then
 * pushes the same object to the subject. Because listeners on both channels share one args
 * instance, a Use made on either channel is seen by later listeners. Most Trigger methods whose
 * args carry a used flag return it, and the caller reads that result after every listener has run.
 * Nothing here orders triggers against each other; the caller decides when and in what sequence
 * each one fires.
 */
using System;
using ModestTree.Util;
using ModestTree.Util.Debugging;

using UniRx;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Central dispatcher; each Trigger method calls the plain event first and then pushes to the
    /// matching stream, so stream subscribers see any Use already made by event handlers.
    /// </summary>
    public class MgInputEvents
    {
        /// <summary>
        /// Each subject is created once with the instance, and this class never completes or
        /// replaces it, so a subscription taken from a stream property stays on the same subject
        /// for the object's lifetime.
        /// </summary>
        readonly Subject<MgMouseRaycastArgs> _mouseRaycastSubject = new Subject<MgMouseRaycastArgs>();
        readonly Subject<MgMouseEnterArgs> _mouseEnterSubject = new Subject<MgMouseEnterArgs>();
        readonly Subject<MgMouseExitArgs> _mouseExitSubject = new Subject<MgMouseExitArgs>();
        readonly Subject<MgMouseDownArgs> _mouseDownSubject = new Subject<MgMouseDownArgs>();
        readonly Subject<MgMouseUpArgs> _mouseUpSubject = new Subject<MgMouseUpArgs>();
        readonly Subject<MgMouseWheelArgs> _mouseWheelSubject = new Subject<MgMouseWheelArgs>();
        readonly Subject<MgMouseClickArgs> _mouseClickSubject = new Subject<MgMouseClickArgs>();
        /// <summary>
        /// Double click uses the same args type as single click, so one handler method can serve
        /// both; only the channel it arrives on tells them apart.
        /// </summary>
        readonly Subject<MgMouseClickArgs> _mouseDoubleClickSubject = new Subject<MgMouseClickArgs>();
        readonly Subject<MgDragStartArgs> _dragStartSubject = new Subject<MgDragStartArgs>();
        readonly Subject<MgDragEndArgs> _dragEndSubject = new Subject<MgDragEndArgs>();
        readonly Subject<MgDragTickArgs> _dragTickSubject = new Subject<MgDragTickArgs>();
        readonly Subject<MgDragEnterArgs> _dragEnterSubject = new Subject<MgDragEnterArgs>();
        readonly Subject<MgDragExitArgs> _dragExitSubject = new Subject<MgDragExitArgs>();
        readonly Subject<MgDragDropArgs> _dragDropSubject = new Subject<MgDragDropArgs>();
        readonly Subject<MgKeyDownArgs> _keyDownSubject = new Subject<MgKeyDownArgs>();
        readonly Subject<MgKeyUpArgs> _keyUpSubject = new Subject<MgKeyUpArgs>();
        readonly Subject<MgKeyPressArgs> _keyPressSubject = new Subject<MgKeyPressArgs>();
        /// <summary>
        /// Focus streams carry the control itself rather than an args object, so focus changes
        /// cannot be marked as used.
        /// </summary>
        readonly Subject<IMgControl> _focusGainedSubject = new Subject<IMgControl>();
        readonly Subject<IMgControl> _focusLostSubject = new Subject<IMgControl>();

        /// <summary>
        /// Events and streams are separate listener lists, so a listener attached to both is called
        /// twice for one trigger, first as a handler and then as an observer.
        /// </summary>
        public event Action<MgMouseRaycastArgs> MouseRaycast;
        public event Action<IMgControl> FocusGained;
        public event Action<IMgControl> FocusLost;
        public event Action<MgMouseDownArgs> MouseDown;
        public event Action<MgMouseUpArgs> MouseUp;
        public event Action<MgMouseEnterArgs> MouseEnter;
        public event Action<MgMouseExitArgs> MouseExit;
        public event Action<MgMouseClickArgs> MouseClick;
        public event Action<MgMouseClickArgs> MouseDoubleClick;
        public event Action<MgMouseWheelArgs> MouseWheel;
        public event Action<MgDragStartArgs> DragStart;
        public event Action<MgDragEndArgs> DragEnd;
        public event Action<MgDragDropArgs> DragDrop;
        public event Action<MgDragTickArgs> DragTick;
        public event Action<MgDragEnterArgs> DragEnter;
        public event Action<MgDragExitArgs> DragExit;
        public event Action<MgKeyDownArgs> KeyDown;
        public event Action<MgKeyPressArgs> KeyPress;
        public event Action<MgKeyUpArgs> KeyUp;

        /// <summary>
        /// Each call returns the same private subject, so repeated subscriptions all attach to one
        /// subject and receive the same pushes.
        /// </summary>
        public IObservableRx<MgMouseRaycastArgs> MouseRaycastStream
        {
            get
            {
                return _mouseRaycastSubject;
            }
        }

        public IObservableRx<MgMouseEnterArgs> MouseEnterStream
        {
            get
            {
                return _mouseEnterSubject;
            }
        }

        public IObservableRx<MgMouseExitArgs> MouseExitStream
        {
            get
            {
                return _mouseExitSubject;
            }
        }

        public IObservableRx<MgMouseDownArgs> MouseDownStream
        {
            get
            {
                return _mouseDownSubject;
            }
        }

        public IObservableRx<MgMouseUpArgs> MouseUpStream
        {
            get
            {
                return _mouseUpSubject;
            }
        }

        public IObservableRx<MgMouseWheelArgs> MouseWheelStream
        {
            get
            {
                return _mouseWheelSubject;
            }
        }

        public IObservableRx<MgMouseClickArgs> MouseClickStream
        {
            get
            {
                return _mouseClickSubject;
            }
        }

        public IObservableRx<MgMouseClickArgs> MouseDoubleClickStream
        {
            get
            {
                return _mouseDoubleClickSubject;
            }
        }

        public IObservableRx<MgDragStartArgs> DragStartStream
        {
            get
            {
                return _dragStartSubject;
            }
        }

        public IObservableRx<MgDragEndArgs> DragEndStream
        {
            get
            {
                return _dragEndSubject;
            }
        }

        public IObservableRx<MgDragTickArgs> DragTickStream
        {
            get
            {
                return _dragTickSubject;
            }
        }

        public IObservableRx<MgDragEnterArgs> DragEnterStream
        {
            get
            {
                return _dragEnterSubject;
            }
        }

        public IObservableRx<MgDragExitArgs> DragExitStream
        {
            get
            {
                return _dragExitSubject;
            }
        }

        public IObservableRx<MgDragDropArgs> DragDropStream
        {
            get
            {
                return _dragDropSubject;
            }
        }

        public IObservableRx<MgKeyDownArgs> KeyDownStream
        {
            get
            {
                return _keyDownSubject;
            }
        }

        public IObservableRx<MgKeyUpArgs> KeyUpStream
        {
            get
            {
                return _keyUpSubject;
            }
        }

        public IObservableRx<MgKeyPressArgs> KeyPressStream
        {
            get
            {
                return _keyPressSubject;
            }
        }

        public IObservableRx<IMgControl> FocusGainedStream
        {
            get
            {
                return _focusGainedSubject;
            }
        }

        public IObservableRx<IMgControl> FocusLostStream
        {
            get
            {
                return _focusLostSubject;
            }
        }

        /// <summary>
        /// Returns whether any listener used the event, so the caller can decide whether to keep
        /// passing it along the bubble chain.
        /// </summary>
        public bool TriggerMouseRaycast(MgMouseRaycastArgs args)
        {
            // The args object must not be null: only its Control is asserted, and reading Control
            // on a null args throws before the assertion can run.
            Assert.IsNotNull(args.Control);

            // A null check is needed because invoking an event with no subscribers throws.
            if (MouseRaycast != null)
            {
                // Handlers run synchronously in the order they were added; if one throws, the
                // exception leaves this method and the stream push and return below are skipped.
                MouseRaycast(args);
            }

            // The stream is pushed even when a handler has already used the event; subscribers
            // should check IsUsed themselves.
            _mouseRaycastSubject.OnNext(args);

            // Because the flag is read after both channels have run, a Use by a stream subscriber
            // also makes this true, even when no event handler touched the args.
            return args.IsUsed;
        }

        /// <summary>
        /// Focus triggers return nothing, since a bare control carries no used flag to report.
        /// </summary>
        public void TriggerFocusGained(IMgControl control)
        {
            Assert.IsNotNull(control);

            if (FocusGained != null)
            {
                FocusGained(control);
            }

            // Subscribers receive the same control instance the event handlers were given.
            _focusGainedSubject.OnNext(control);
        }

        public void TriggerFocusLost(IMgControl control)
        {
            Assert.IsNotNull(control);

            if (FocusLost != null)
            {
                FocusLost(control);
            }

            _focusLostSubject.OnNext(control);
        }

        /// <summary>
        /// The return value covers both kinds of use, drag or plain down.
        /// </summary>
        public bool TriggerMouseDown(MgMouseDownArgs args)
        {
            Assert.IsNotNull(args.Control);

            if (MouseDown != null)
            {
                MouseDown(args);
            }

            // For example, if a MouseDown handler calls UseForDrag, stream subscribers see
            // UseMethod set to ForDrag and IsUsed true. The input manager was already told inside
            // that call, and this method then returns true.
            _mouseDownSubject.OnNext(args);

            return args.IsUsed;
        }

        /// <summary>
        /// Mouse up is not usable, so there is no result to hand back and every listener on both
        /// channels runs.
        /// </summary>
        public void TriggerMouseUp(MgMouseUpArgs args)
        {
            Assert.IsNotNull(args.Control);

            if (MouseUp != null)
            {
                MouseUp(args);
            }

            _mouseUpSubject.OnNext(args);
        }

        /// <summary>
        /// Unlike most mouse triggers, enter and exit do not assert a control, so args with no
        /// control are passed on as they are.
        /// </summary>
        public bool TriggerMouseEnter(MgMouseEnterArgs args)
        {
            if (MouseEnter != null)
            {
                MouseEnter(args);
            }

            _mouseEnterSubject.OnNext(args);

            // MgMouseEnterArgs.Use notifies the input manager on its first call, so when this
            // returns true that notice has already gone out during the handlers.
            return args.IsUsed;
        }

        /// <summary>
        /// Returns void because exit args have no used flag; every listener is reached whatever the
        /// earlier ones did.
        /// </summary>
        public void TriggerMouseExit(MgMouseExitArgs args)
        {
            if (MouseExit != null)
            {
                MouseExit(args);
            }

            _mouseExitSubject.OnNext(args);
        }

        public bool TriggerMouseClick(MgMouseClickArgs args)
        {
            Assert.IsNotNull(args.Control);

            if (MouseClick != null)
            {
                MouseClick(args);
            }

            _mouseClickSubject.OnNext(args);

            return args.IsUsed;
        }

        /// <summary>
        /// This goes only through the double-click event and stream; MouseClick listeners are not
        /// called here and must subscribe to this channel too to see double clicks.
        /// </summary>
        public bool TriggerMouseDoubleClick(MgMouseClickArgs args)
        {
            Assert.IsNotNull(args.Control);

            if (MouseDoubleClick != null)
            {
                MouseDoubleClick(args);
            }

            _mouseDoubleClickSubject.OnNext(args);

            return args.IsUsed;
        }

        public bool TriggerMouseWheel(MgMouseWheelArgs args)
        {
            Assert.IsNotNull(args.Control);

            if (MouseWheel != null)
            {
                MouseWheel(args);
            }

            _mouseWheelSubject.OnNext(args);

            // Wheel Use only sets the flag and tells no one else, so this return value is the
            // caller's only sign that a listener claimed the scroll.
            return args.IsUsed;
        }

        /// <summary>
        /// Drag triggers assert DragSource instead of Control; every drag event needs a source.
        /// </summary>
        public void TriggerDragTick(MgDragTickArgs args)
        {
            Assert.IsNotNull(args.DragSource);

            if (DragTick != null)
            {
                DragTick(args);
            }

            // Each call pushes exactly once; this method does no throttling or merging of repeated
            // ticks.
            _dragTickSubject.OnNext(args);
        }

        public bool TriggerDragStart(MgDragStartArgs args)
        {
            Assert.IsNotNull(args.DragSource);

            if (DragStart != null)
            {
                DragStart(args);
            }

            _dragStartSubject.OnNext(args);

            return args.IsUsed;
        }

        public bool TriggerDragDrop(MgDragDropArgs args)
        {
            Assert.IsNotNull(args.DragSource);

            if (DragDrop != null)
            {
                DragDrop(args);
            }

            _dragDropSubject.OnNext(args);

            return args.IsUsed;
        }

        /// <summary>
        /// Drag end reports no result, so every listener on both channels runs for every call.
        /// </summary>
        public void TriggerDragEnd(MgDragEndArgs args)
        {
            Assert.IsNotNull(args.DragSource);

            if (DragEnd != null)
            {
                DragEnd(args);
            }

            _dragEndSubject.OnNext(args);
        }

        public bool TriggerDragEnter(MgDragEnterArgs args)
        {
            Assert.IsNotNull(args.DragSource);

            if (DragEnter != null)
            {
                DragEnter(args);
            }

            _dragEnterSubject.OnNext(args);

            return args.IsUsed;
        }

        public void TriggerDragExit(MgDragExitArgs args)
        {
            Assert.IsNotNull(args.DragSource);

            if (DragExit != null)
            {
                DragExit(args);
            }

            _dragExitSubject.OnNext(args);
        }

	    public bool TriggerKeyDown(MgKeyDownArgs args)
	    {
            Assert.IsNotNull(args.Control);

	        if (KeyDown != null)
	        {
	            KeyDown(args);
	        }

            _keyDownSubject.OnNext(args);

	        // As with the mouse triggers, a Use made by a stream subscriber after the handlers
	        // still makes this return true.
	        return args.IsUsed;
	    }

	    public bool TriggerKeyPress(MgKeyPressArgs args)
	    {
            Assert.IsNotNull(args.Control);

	        if (KeyPress != null)
	        {
	            KeyPress(args);
	        }

            _keyPressSubject.OnNext(args);

	        return args.IsUsed;
	    }

	    /// <summary>
	    /// Key up asserts no control, unlike key down and press.
	    /// </summary>
	    public void TriggerKeyUp(MgKeyUpArgs args)
	    {
	        // Key up returns nothing, so the caller cannot learn whether any listener used it.
	        if (KeyUp != null)
	        {
	            KeyUp(args);
	        }

            _keyUpSubject.OnNext(args);
	    }
	}
}
