/*
 * Gives a UI control a tag store and two parallel ways to observe its input: ordinary C# events,
 * and UniRx Subjects exposed as read-only streams. An outside dispatcher calls a public Trigger
 * method, which forwards to a protected virtual On method. That On method asserts that the args
 * name this control (as Control, DragSource or DragDest), raises the matching event, and then
 * pushes the same args into the matching subject. Trigger methods that return bool report
 * args.IsUsed after every handler has run, so the caller can see whether one set it. Tags are a
 * dictionary keyed by arbitrary objects, kept apart from the single MainTag.
 */
using System;
using System.Collections.Generic;
using UniRx;
using ModestTree;

namespace ModestTree.Dalrelor
{
    public partial class MgControl : MgControlBase, IMgControl
    {
        /// <summary>
        /// Each event has a subject with the same args type below, and both receive the same args
        /// instance. Event handlers run first and stream subscribers second, so a subscriber can
        /// see changes an event handler made to the args.
        /// </summary>
        public event Action<MgMouseRaycastArgs> MouseRaycast;
        public event Action<MgMouseEnterArgs> MouseEnter;
        public event Action<MgMouseExitArgs> MouseExit;
        public event Action<MgMouseDownArgs> MouseDown;
        public event Action<MgMouseUpArgs> MouseUp;
        public event Action<MgMouseWheelArgs> MouseWheel;
        public event Action<MgMouseClickArgs> MouseClick;
        public event Action<MgMouseClickArgs> MouseDoubleClick;
        public event Action<MgDragStartArgs> DragSourceStart;
        public event Action<MgDragEndArgs> DragSourceEnd;
        public event Action<MgDragTickArgs> DragSourceTick;
        public event Action<MgDragTickArgs> DragDestTick;
        public event Action<MgDragEnterArgs> DragSourceEnter;
        public event Action<MgDragExitArgs> DragSourceExit;
        public event Action<MgDragDropArgs> DragSourceDrop;
        public event Action<MgDragDropArgs> DragDestDrop;
        public event Action<MgDragEnterArgs> DragDestEnter;
        public event Action<MgDragExitArgs> DragDestExit;
        public event Action<MgKeyDownArgs> KeyDown;
        public event Action<MgKeyUpArgs> KeyUp;
        public event Action<MgKeyPressArgs> KeyPress;
        public event Action<IMgControl> FocusGained;
        public event Action<IMgControl> FocusLost;

        /// <summary>
        /// Changed only by OnFocusGained and OnFocusLost, which assert that gained and lost calls
        /// alternate.
        /// </summary>
        private bool _hasFocus;
        private string _toolTip;

        /// <summary>
        /// Keys are compared with their default equality, so two different key objects that compare
        /// equal share one slot. MainTag is stored separately and is not part of this dictionary.
        /// </summary>
        private readonly Dictionary<object, object> _tags = new Dictionary<object, object>();
        /// <summary>
        /// Subjects are never completed here, so each stream stays open for the life of the
        /// control.
        /// </summary>
        private readonly Subject<MgMouseRaycastArgs> _mouseRaycastSubject = new Subject<MgMouseRaycastArgs>();
        private readonly Subject<MgMouseEnterArgs> _mouseEnterSubject = new Subject<MgMouseEnterArgs>();
        private readonly Subject<MgMouseExitArgs> _mouseExitSubject = new Subject<MgMouseExitArgs>();
        private readonly Subject<MgMouseDownArgs> _mouseDownSubject = new Subject<MgMouseDownArgs>();
        private readonly Subject<MgMouseUpArgs> _mouseUpSubject = new Subject<MgMouseUpArgs>();
        private readonly Subject<MgMouseWheelArgs> _mouseWheelSubject = new Subject<MgMouseWheelArgs>();
        private readonly Subject<MgMouseClickArgs> _mouseClickSubject = new Subject<MgMouseClickArgs>();
        private readonly Subject<MgMouseClickArgs> _mouseDoubleClickSubject = new Subject<MgMouseClickArgs>();
        private readonly Subject<MgDragStartArgs> _dragSourceStartSubject = new Subject<MgDragStartArgs>();
        private readonly Subject<MgDragEndArgs> _dragSourceEndSubject = new Subject<MgDragEndArgs>();
        private readonly Subject<MgDragTickArgs> _dragSourceTickSubject = new Subject<MgDragTickArgs>();
        private readonly Subject<MgDragTickArgs> _dragDestTickSubject = new Subject<MgDragTickArgs>();
        private readonly Subject<MgDragEnterArgs> _dragSourceEnterSubject = new Subject<MgDragEnterArgs>();
        private readonly Subject<MgDragExitArgs> _dragSourceExitSubject = new Subject<MgDragExitArgs>();
        private readonly Subject<MgDragDropArgs> _dragSourceDropSubject = new Subject<MgDragDropArgs>();
        private readonly Subject<MgDragDropArgs> _dragDestDropSubject = new Subject<MgDragDropArgs>();
        private readonly Subject<MgDragEnterArgs> _dragDestEnterSubject = new Subject<MgDragEnterArgs>();
        private readonly Subject<MgDragExitArgs> _dragDestExitSubject = new Subject<MgDragExitArgs>();
        private readonly Subject<MgKeyDownArgs> _keyDownSubject = new Subject<MgKeyDownArgs>();
        private readonly Subject<MgKeyUpArgs> _keyUpSubject = new Subject<MgKeyUpArgs>();
        private readonly Subject<MgKeyPressArgs> _keyPressSubject = new Subject<MgKeyPressArgs>();
        private readonly Subject<IMgControl> _focusGainedSubject = new Subject<IMgControl>();
        private readonly Subject<IMgControl> _focusLostSubject = new Subject<IMgControl>();

        protected MgControl()
        {
        }

        /// <summary>
        /// Read-only to callers; it changes only through TriggerFocusGained and TriggerFocusLost.
        /// </summary>
        public bool HasFocus
        {
            get { return _hasFocus; }
        }

        /// <summary>
        /// Untyped single tag read back by the parameterless GetTag&lt;T&gt;; cleared by ClearTags
        /// along with the keyed tags.
        /// </summary>
        public object MainTag
        {
            get;
            set;
        }

        public string Tooltip
        {
            get { return _toolTip; }
            set { _toolTip = value; }
        }

        /// <summary>
        /// Exposes the live dictionary as an enumerable, so enumerating it while tags are added or
        /// removed fails as any Dictionary enumeration would.
        /// </summary>
        public IEnumerable<KeyValuePair<object, object>> Tags
        {
            get { return _tags; }
        }

        /// <summary>
        /// Each Stream property returns the subject itself typed as an observable, so outside code
        /// can subscribe but is not handed an OnNext method through this type.
        /// </summary>
        public IObservableRx<MgMouseRaycastArgs> MouseRaycastStream
        {
            get { return _mouseRaycastSubject; }
        }

        public IObservableRx<MgMouseEnterArgs> MouseEnterStream
        {
            get { return _mouseEnterSubject; }
        }

        public IObservableRx<MgMouseExitArgs> MouseExitStream
        {
            get { return _mouseExitSubject; }
        }

        public IObservableRx<MgMouseDownArgs> MouseDownStream
        {
            get { return _mouseDownSubject; }
        }

        public IObservableRx<MgMouseUpArgs> MouseUpStream
        {
            get { return _mouseUpSubject; }
        }

        public IObservableRx<MgMouseWheelArgs> MouseWheelStream
        {
            get { return _mouseWheelSubject; }
        }

        public IObservableRx<MgMouseClickArgs> MouseClickStream
        {
            get { return _mouseClickSubject; }
        }

        public IObservableRx<MgMouseClickArgs> MouseDoubleClickStream
        {
            get { return _mouseDoubleClickSubject; }
        }

        public IObservableRx<MgDragStartArgs> DragSourceStartStream
        {
            get { return _dragSourceStartSubject; }
        }

        public IObservableRx<MgDragEndArgs> DragSourceEndStream
        {
            get { return _dragSourceEndSubject; }
        }

        public IObservableRx<MgDragTickArgs> DragSourceTickStream
        {
            get { return _dragSourceTickSubject; }
        }

        public IObservableRx<MgDragTickArgs> DragDestTickStream
        {
            get { return _dragDestTickSubject; }
        }

        public IObservableRx<MgDragEnterArgs> DragSourceEnterStream
        {
            get { return _dragSourceEnterSubject; }
        }

        public IObservableRx<MgDragExitArgs> DragSourceExitStream
        {
            get { return _dragSourceExitSubject; }
        }

        public IObservableRx<MgDragDropArgs> DragSourceDropStream
        {
            get { return _dragSourceDropSubject; }
        }

        public IObservableRx<MgDragDropArgs> DragDestDropStream
        {
            get { return _dragDestDropSubject; }
        }

        public IObservableRx<MgDragEnterArgs> DragDestEnterStream
        {
            get { return _dragDestEnterSubject; }
        }

        public IObservableRx<MgDragExitArgs> DragDestExitStream
        {
            get { return _dragDestExitSubject; }
        }

        public IObservableRx<MgKeyDownArgs> KeyDownStream
        {
            get { return _keyDownSubject; }
        }

        public IObservableRx<MgKeyUpArgs> KeyUpStream
        {
            get { return _keyUpSubject; }
        }

        public IObservableRx<MgKeyPressArgs> KeyPressStream
        {
            get { return _keyPressSubject; }
        }

        public IObservableRx<IMgControl> FocusGainedStream
        {
            get { return _focusGainedSubject; }
        }

        public IObservableRx<IMgControl> FocusLostStream
        {
            get { return _focusLostSubject; }
        }

        /// <summary>
        /// Inserts or overwrites; unlike AddTag, an existing key is replaced without complaint.
        /// </summary>
        public void SetTag(object key, object value)
        {
            _tags[key] = value;
        }

        public void AddTag(object key, object value)
        {
            // Checked before Add so a duplicate key reports this message, which names the key.
            Assert.That(!_tags.ContainsKey(key), "Tried to add multiple tags with key '{0}'", key);
            _tags.Add(key, value);
        }

        /// <summary>
        /// Removal goes through RemoveWithConfirm rather than a plain Remove.
        /// </summary>
        public void RemoveTag(object key)
        {
            _tags.RemoveWithConfirm(key);
        }

        public void ClearTags()
        {
            // Resets MainTag as well as the keyed tags, so GetTag<T>() after this fails its type
            // check, because null is not of type T.
            MainTag = null;
            _tags.Clear();
        }

        public T GetTag<T>()
        {
            // A null MainTag fails this check for any T, because `is` is false for null.
            Assert.That(this.MainTag is T, "Expected MainTag to be type '{0}'", typeof(T).Name);
            return (T)this.MainTag;
        }

        public T GetAndRemoveTag<T>(object key)
        {
            // The entry is taken out before the type check, so a tag of the wrong type is removed
            // even when the assertion rejects it.
            var tag = _tags.GetValueAndRemove(key);
            Assert.IsType<T>(tag);
            return (T)tag;
        }

        public T GetTag<T>(object key)
        {
            var tag = default(object);

            // A missing key throws, unlike TryGetTag, which returns a default instead.
            if (!_tags.TryGetValue(key, out tag))
            {
                throw Assert.CreateException(
                    "Could not find tag with key '{0}' on control '{1}'", key, this.Name);
            }

            // Null is let through, so a key that was stored with a null value returns null or
            // default rather than failing.
            Assert.That(tag == null || tag is T, "Expected tag with key '{0}' to be type '{1}'", key, typeof(T).Name);
            return (T)tag;
        }

        // Just for compatibility with IMgControl
        public bool HasUnityTag(string key)
        {
            // Tags here live only in the object-keyed dictionary, so this check always answers
            // false.
            return false;
        }

        public bool HasTag(object key)
        {
            // True even when the stored value is null.
            return _tags.ContainsKey(key);
        }

        /// <summary>
        /// Reports only whether the key exists; the value is converted with a direct cast.
        /// </summary>
        public bool TryGetTag<T>(object key, out T result)
        {
            var tag = default(object);

            if (_tags.TryGetValue(key, out tag))
            {
                // A stored value of another type makes this cast throw instead of returning false,
                // unlike the overload that uses `as`.
                result = (T)tag;
                return true;
            }

            result = default(T);
            return false;
        }

        /// <summary>
        /// Restricted to reference types so it can use `as`: a missing key and a value of the wrong
        /// type both give null.
        /// </summary>
        public T TryGetTag<T>(object key)
            where T : class
        {
            var tag = default(object);

            if (!_tags.TryGetValue(key, out tag))
            {
                return default(T);
            }

            return tag as T;
        }

        /// <summary>
        /// Focus triggers return nothing and take no args; the control passes itself to listeners.
        /// </summary>
        public void TriggerFocusGained()
        {
            OnFocusGained();
        }

        public void TriggerFocusLost()
        {
            OnFocusLost();
        }

        public void TriggerMouseUp(MgMouseUpArgs args)
        {
            OnMouseUp(args);
        }

        public void TriggerKeyUp(MgKeyUpArgs args)
        {
            OnKeyUp(args);
        }

        public void TriggerDragSourceExit(MgDragExitArgs args)
        {
            OnDragSourceExit(args);
        }

        /// <summary>
        /// Returns args.IsUsed as it stands after the DragDestDrop event and stream have both run.
        /// </summary>
        public bool TriggerDragDestDrop(MgDragDropArgs args)
        {
            OnDragDestDrop(args);
            return args.IsUsed;
        }

        public bool TriggerDragSourceDrop(MgDragDropArgs args)
        {
            OnDragSourceDrop(args);
            return args.IsUsed;
        }

        public void TriggerDragSourceEnd(MgDragEndArgs args)
        {
            OnDragSourceEnd(args);
        }

        public void TriggerMouseExit(MgMouseExitArgs args)
        {
            OnMouseExit(args);
        }

        public void TriggerDragSourceTick(MgDragTickArgs args)
        {
            OnDragSourceTick(args);
        }

        public void TriggerDragDestTick(MgDragTickArgs args)
        {
            OnDragDestTick(args);
        }

        public bool TriggerDragDestEnter(MgDragEnterArgs args)
        {
            OnDragDestEnter(args);
            return args.IsUsed;
        }

        public void TriggerDragDestExit(MgDragExitArgs args)
        {
            OnDragDestExit(args);
        }

        public bool TriggerDragSourceEnter(MgDragEnterArgs args)
        {
            OnDragSourceEnter(args);
            return args.IsUsed;
        }

        public bool TriggerMouseEnter(MgMouseEnterArgs args)
        {
            OnMouseEnter(args);
            return args.IsUsed;
        }

        public bool TriggerDragSourceStart(MgDragStartArgs args)
        {
            OnDragSourceStart(args);
            return args.IsUsed;
        }

        public bool TriggerMouseDoubleClick(MgMouseClickArgs args)
        {
            OnMouseDoubleClick(args);
            return args.IsUsed;
        }

        public bool TriggerMouseWheel(MgMouseWheelArgs args)
        {
            OnMouseWheel(args);
            return args.IsUsed;
        }

        public bool TriggerMouseClick(MgMouseClickArgs args)
        {
            OnMouseClick(args);
            return args.IsUsed;
        }

        public bool TriggerKeyPress(MgKeyPressArgs args)
        {
            OnKeyPress(args);
            return args.IsUsed;
        }

        public bool TriggerKeyDown(MgKeyDownArgs args)
        {
            OnKeyDown(args);
            return args.IsUsed;
        }

        public bool TriggerMouseDown(MgMouseDownArgs args)
        {
            OnMouseDown(args);
            return args.IsUsed;
        }

        public bool TriggerMouseRaycast(MgMouseRaycastArgs args)
        {
            OnMouseRaycast(args);
            return args.IsUsed;
        }

        /// <summary>
        /// The assertion means a second gained call without a lost call in between is rejected
        /// before any listener is notified.
        /// </summary>
        protected virtual void OnFocusGained()
        {
            Assert.That(!_hasFocus);
            // Set before listeners run, so a handler that reads HasFocus already sees true.
            _hasFocus = true;

            // Null when no handler is attached; raising a null event would throw.
            if (FocusGained != null)
            {
                FocusGained(this);
            }
            _focusGainedSubject.OnNext(this);
        }

        protected virtual void OnFocusLost()
        {
            Assert.That(_hasFocus);
            // Cleared before listeners run, so handlers already see HasFocus as false.
            _hasFocus = false;

            if (FocusLost != null)
            {
                FocusLost(this);
            }
            _focusLostSubject.OnNext(this);
        }

        protected virtual void OnMouseUp(MgMouseUpArgs args)
        {
            // The args must name this control as Control; dispatching one control's args to
            // another fails here.
            Assert.IsEqual(args.Control, this);

            if (MouseUp != null)
            {
                MouseUp(args);
            }
            _mouseUpSubject.OnNext(args);
        }

        protected virtual void OnKeyUp(MgKeyUpArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (KeyUp != null)
            {
                KeyUp(args);
            }
            _keyUpSubject.OnNext(args);
        }

        protected virtual void OnDragSourceExit(MgDragExitArgs args)
        {
            // Source-side drag handlers check DragSource, while dest-side ones such as
            // OnDragDestDrop check DragDest, so one drag args object can be routed to both
            // controls.
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceExit != null)
            {
                DragSourceExit(args);
            }
            _dragSourceExitSubject.OnNext(args);
        }

        protected virtual void OnDragDestDrop(MgDragDropArgs args)
        {
            // Shares its args type with OnDragSourceDrop, but here the args must name this control
            // as DragDest.
            Assert.IsEqual(args.DragDest, this);

            if (DragDestDrop != null)
            {
                DragDestDrop(args);
            }
            _dragDestDropSubject.OnNext(args);
        }

        protected virtual void OnDragSourceEnd(MgDragEndArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceEnd != null)
            {
                DragSourceEnd(args);
            }
            _dragSourceEndSubject.OnNext(args);
        }


        protected virtual void OnDragSourceDrop(MgDragDropArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceDrop != null)
            {
                DragSourceDrop(args);
            }
            _dragSourceDropSubject.OnNext(args);
        }

        protected virtual void OnMouseExit(MgMouseExitArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseExit != null)
            {
                MouseExit(args);
            }
            _mouseExitSubject.OnNext(args);
        }


        protected virtual void OnDragDestEnter(MgDragEnterArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestEnter != null)
            {
                DragDestEnter(args);
            }
            _dragDestEnterSubject.OnNext(args);
        }

        protected virtual void OnDragSourceTick(MgDragTickArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceTick != null)
            {
                DragSourceTick(args);
            }
            _dragSourceTickSubject.OnNext(args);
        }

        protected virtual void OnDragDestTick(MgDragTickArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestTick != null)
            {
                DragDestTick(args);
            }
            _dragDestTickSubject.OnNext(args);
        }

        protected virtual void OnDragDestExit(MgDragExitArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestExit != null)
            {
                DragDestExit(args);
            }
            _dragDestExitSubject.OnNext(args);
        }

        protected virtual void OnDragSourceEnter(MgDragEnterArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceEnter != null)
            {
                DragSourceEnter(args);
            }
            _dragSourceEnterSubject.OnNext(args);
        }

        protected virtual void OnMouseEnter(MgMouseEnterArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseEnter != null)
            {
                MouseEnter(args);
            }
            _mouseEnterSubject.OnNext(args);
        }

        protected virtual void OnDragSourceStart(MgDragStartArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceStart != null)
            {
                DragSourceStart(args);
            }
            _dragSourceStartSubject.OnNext(args);
        }

        protected virtual void OnMouseDoubleClick(MgMouseClickArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseDoubleClick != null)
            {
                MouseDoubleClick(args);
            }
            _mouseDoubleClickSubject.OnNext(args);
        }

        protected virtual void OnMouseWheel(MgMouseWheelArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseWheel != null)
            {
                MouseWheel(args);
            }
            _mouseWheelSubject.OnNext(args);
        }

        protected virtual void OnMouseClick(MgMouseClickArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseClick != null)
            {
                MouseClick(args);
            }
            _mouseClickSubject.OnNext(args);
        }

        protected virtual void OnKeyPress(MgKeyPressArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (KeyPress != null)
            {
                KeyPress(args);
            }
            _keyPressSubject.OnNext(args);
        }

        protected virtual void OnKeyDown(MgKeyDownArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (KeyDown != null)
            {
                KeyDown(args);
            }
            _keyDownSubject.OnNext(args);
        }

        protected virtual void OnMouseDown(MgMouseDownArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseDown != null)
            {
                MouseDown(args);
            }
            _mouseDownSubject.OnNext(args);
        }

        /// <summary>
        /// Raycast follows the same order as the rest: assert ownership, raise the event, then push
        /// to the stream. TriggerMouseRaycast then returns IsUsed.
        /// </summary>
        protected virtual void OnMouseRaycast(MgMouseRaycastArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseRaycast != null)
            {
                MouseRaycast(args);
            }
            _mouseRaycastSubject.OnNext(args);
        }
    }
}
