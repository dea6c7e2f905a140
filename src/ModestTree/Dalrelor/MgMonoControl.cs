/*
 * Receives mouse, key, drag and focus input for one Unity UI control and passes each event on to
 * both a plain C# event and a UniRx subject. Callers enter through the public Trigger methods,
 * each of which calls a virtual OnMg method; that method checks the args name this control, raises
 * the event if any handler is attached, and then pushes the args into the matching subject. Most
 * Trigger methods return the args' IsUsed flag afterwards so the caller can see whether a handler
 * set it. The class also holds a tag dictionary plus a MainTag, and it gathers lists of controls
 * on the same GameObject and its parents for event bubbling. It collects disposables that are
 * released by Flush or OnDestroy, and OnDestroy then warns about any handlers or subscribers still
 * attached.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Dalrelor
{
    public partial class MgMonoControl : MgMonoBehaviourEvents, IMgControl, IDisposableCollector
    {
        /// <summary>
        /// Keyed by any object. SetTag overwrites an existing key, AddTag asserts the key is new,
        /// and RemoveTag goes through RemoveWithConfirm. It is exposed read-only to callers as an
        /// enumerable through Tags.
        /// </summary>
        readonly Dictionary<object, object> _tags = new Dictionary<object, object>();

        /// <summary>
        /// Set in the Unity inspector and reachable through the Tooltip property. It is protected
        /// so subclasses can read or write it directly.
        /// </summary>
        [SerializeField]
        protected string _toolTip;

        /// <summary>
        /// Defaults to true and is exposed through UseRaycastEvent. Nothing else in this class
        /// reads it.
        /// </summary>
        [SerializeField]
        bool _useRaycastEvent = true;

        /// <summary>
        /// Inspector-set flag exposed through IsFocusable. The focus methods below do not check it.
        /// </summary>
        [SerializeField]
        bool _isFocusable;

        /// <summary>
        /// Changed only by OnMgFocusGained and OnMgFocusLost, which assert that gain and loss
        /// alternate: gain requires false and loss requires true.
        /// </summary>
        bool _hasFocus;
        
        /// <summary>
        /// Each event pairs with a subject of the same argument type below. The OnMg method raises
        /// the event first and feeds the subject second. OnDestroy warns for every event that still
        /// has handlers.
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
        /// Subjects are never completed or disposed here. The Stream properties hand them out typed
        /// as IObservableRx, so subscribers only see the observable side.
        /// </summary>
        readonly Subject<MgMouseRaycastArgs> _mouseRaycastSubject = new Subject<MgMouseRaycastArgs>();
        readonly Subject<MgMouseEnterArgs> _mouseEnterSubject = new Subject<MgMouseEnterArgs>();
        readonly Subject<MgMouseExitArgs> _mouseExitSubject = new Subject<MgMouseExitArgs>();
        readonly Subject<MgMouseDownArgs> _mouseDownSubject = new Subject<MgMouseDownArgs>();
        readonly Subject<MgMouseUpArgs> _mouseUpSubject = new Subject<MgMouseUpArgs>();
        readonly Subject<MgMouseWheelArgs> _mouseWheelSubject = new Subject<MgMouseWheelArgs>();
        readonly Subject<MgMouseClickArgs> _mouseClickSubject = new Subject<MgMouseClickArgs>();
        readonly Subject<MgMouseClickArgs> _mouseDoubleClickSubject = new Subject<MgMouseClickArgs>();
        readonly Subject<MgDragStartArgs> _dragSourceStartSubject = new Subject<MgDragStartArgs>();
        readonly Subject<MgDragEndArgs> _dragSourceEndSubject = new Subject<MgDragEndArgs>();
        readonly Subject<MgDragTickArgs> _dragSourceTickSubject = new Subject<MgDragTickArgs>();
        readonly Subject<MgDragTickArgs> _dragDestTickSubject = new Subject<MgDragTickArgs>();
        readonly Subject<MgDragEnterArgs> _dragSourceEnterSubject = new Subject<MgDragEnterArgs>();
        readonly Subject<MgDragExitArgs> _dragSourceExitSubject = new Subject<MgDragExitArgs>();
        readonly Subject<MgDragDropArgs> _dragSourceDropSubject = new Subject<MgDragDropArgs>();
        readonly Subject<MgDragDropArgs> _dragDestDropSubject = new Subject<MgDragDropArgs>();
        readonly Subject<MgDragEnterArgs> _dragDestEnterSubject = new Subject<MgDragEnterArgs>();
        readonly Subject<MgDragExitArgs> _dragDestExitSubject = new Subject<MgDragExitArgs>();
        readonly Subject<MgKeyDownArgs> _keyDownSubject = new Subject<MgKeyDownArgs>();
        readonly Subject<MgKeyUpArgs> _keyUpSubject = new Subject<MgKeyUpArgs>();
        readonly Subject<MgKeyPressArgs> _keyPressSubject = new Subject<MgKeyPressArgs>();
        readonly Subject<IMgControl> _focusGainedSubject = new Subject<IMgControl>();
        readonly Subject<IMgControl> _focusLostSubject = new Subject<IMgControl>();

        public bool HasFocus
        {
            get { return _hasFocus; }
        }

        public string Tooltip
        {
            get { return _toolTip; }
            set { _toolTip = value; }
        }

        /// <summary>
        /// Returns the subject itself, so every subscription made through this property is counted
        /// by the HasObservers check in OnDestroy.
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
        /// The Unity object name. GetTag uses it in its error message and the destroy warnings also
        /// print it.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Kept apart from the tag dictionary. GetTag&lt;T&gt;() with no key reads only this value.
        /// </summary>
        public object MainTag
        {
            get; set;
        }

        public IEnumerable<KeyValuePair<object, object>> Tags
        {
            get { return _tags; }
        }

        public Transform Transform
        {
            get { return transform; }
        }

        /// <summary>
        /// Direct cast, so it throws InvalidCastException when the GameObject has a plain Transform
        /// instead of a RectTransform.
        /// </summary>
        public RectTransform RectTransform
        {
            get { return (RectTransform)transform; }
        }

        /// <summary>
        /// Appends to buffer without clearing it. Every other MgMonoControl on the same GameObject
        /// adds itself through its own GetEventBubbleControlsSelf, and because that method is
        /// virtual a sibling may add nothing or other controls.
        /// </summary>
        public virtual void GetEventBubbleControlsInSiblings(bool isRaycast, List<IMgControl> buffer)
        {
            // The list comes from a pool and goes back when the block is disposed, so it must not
            // be kept past the using scope.
            using (var block = DisposeBlock.Spawn())
            {
                var components = block.Spawn<List<MgMonoControl>>(ListPool<MgMonoControl>.Instance);
                // GetComponents also returns this component and subclasses of MgMonoControl, which
                // is why the loop below skips this one.
                transform.GetComponents(components);

                for (int i = 0; i < components.Count; i++)
                {
                    var component = components[i];

                    if (component != this)
                    {
                        component.GetEventBubbleControlsSelf(isRaycast, buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the transforms that GetParents puts in the pooled list, in list order. All
        /// MgMonoControl components on each transform are added through GetEventBubbleControlsSelf,
        /// and buffer is appended, not cleared.
        /// </summary>
        public virtual void GetEventBubbleControlsInParents(bool isRaycast, List<IMgControl> buffer)
        {
            using (var block1 = DisposeBlock.Spawn())
            {
                var pool = block1.Spawn<List<Transform>>(ListPool<Transform>.Instance);
                transform.GetParents(pool);

                for (int i = 0; i < pool.Count; i++)
                {
                    var graphic = pool[i];

                    // A separate block for each transform, so each component list goes back to the
                    // pool before the next transform is visited.
                    using (var block2 = DisposeBlock.Spawn())
                    {
                        var components = block2.Spawn<List<MgMonoControl>>(ListPool<MgMonoControl>.Instance);
                        graphic.GetComponents(components);

                        for (int j = 0; j < components.Count; j++)
                        {
                            var component = components[j];
                            component.GetEventBubbleControlsSelf(isRaycast, buffer);
                        }
                    }

                    // The Canvas check runs after that transform's controls were added, so
                    // controls on the canvas transform itself are still included. Only raycast
                    // lookups stop here; otherwise the whole parent list is walked.
                    if (isRaycast && graphic.TryGetComp<Canvas>() != null)
                    {
                        // Ignore any controls outside of the parent canvas
                        // They might overlap the canvas but we should ignore them
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// False once IsDestroyed is true or the component is disabled, so such controls are left
        /// out of bubble lists.
        /// </summary>
        public bool IsEnabled
        {
            get { return !IsDestroyed && enabled; }
        }

        /// <summary>
        /// Default bubbling adds only this control, and only while IsEnabled. Subclasses can
        /// override it to add nothing or to add other controls in its place.
        /// </summary>
        public virtual void GetEventBubbleControlsSelf(bool isRaycast, List<IMgControl> buffer)
        {
            if (IsEnabled)
            {
                buffer.Add(this);
            }
        }

        public bool UseRaycastEvent
        {
            get { return _useRaycastEvent; }
            set { _useRaycastEvent = value; }
        }

        public bool IsFocusable
        {
            get { return _isFocusable; }
            set { _isFocusable = value; }
        }

        /// <summary>
        /// The disposable is released by Flush or by OnDestroy, whichever comes first.
        /// </summary>
        public void AddDisposable(IDisposable disposable)
        {
            _disposeGroup.Add(disposable);
        }

        /// <summary>
        /// Inserts a new key or replaces an existing value. A null key makes Dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public void SetTag(object key, object value)
        {
            _tags[key] = value;
        }

        /// <summary>
        /// The assertion gives a readable message for a duplicate key. Dictionary.Add would throw
        /// on a duplicate anyway.
        /// </summary>
        public void AddTag(object key, object value)
        {
            Assert.That(!_tags.ContainsKey(key), "Tried to add multiple tags with key '{0}'", key);
            _tags.Add(key, value);
        }

        public void RemoveTag(object key)
        {
            _tags.RemoveWithConfirm(key);
        }

        /// <summary>
        /// Casts MainTag directly. If MainTag is null this returns null for a reference type and
        /// throws NullReferenceException for a value type; a mismatched type throws
        /// InvalidCastException.
        /// </summary>
        public T GetTag<T>()
        {
            return (T)MainTag;
        }

        /// <summary>
        /// A missing key always throws. A stored null passes the type assertion and comes back as
        /// null for reference types.
        /// </summary>
        public T GetTag<T>(object key)
        {
            object obj;
            if (!_tags.TryGetValue(key, out obj))
            {
                throw Assert.CreateException("Could not find tag with key '{0}' on control '{1}'", key, Name);
            }

            Assert.That(obj == null || obj is T, "Expected tag with key '{0}' to be type '{1}'", key, typeof(T).Name);
            return (T)obj;
        }

        /// <summary>
        /// Compares the GameObject's Unity tag string and has no link to the _tags dictionary or
        /// MainTag.
        /// </summary>
        public bool HasUnityTag(string key)
        {
            return tag == key;
        }

        public bool HasTag(object key)
        {
            return _tags.ContainsKey(key);
        }

        /// <summary>
        /// Returns null both when the key is missing and when the value is null or of another type,
        /// so callers cannot tell these cases apart; use HasTag for that.
        /// </summary>
        public T TryGetTag<T>(object key) where T : class
        {
            object obj;
            if (!_tags.TryGetValue(key, out obj))
            {
                return null;
            }

            return obj as T;
        }

        /// <summary>
        /// Must alternate with TriggerFocusLost. Calling it twice in a row fails the assertion in
        /// OnMgFocusGained.
        /// </summary>
        public void TriggerFocusGained()
        {
            OnMgFocusGained();
        }

        public void TriggerFocusLost()
        {
            OnMgFocusLost();
        }

        /// <summary>
        /// Void triggers such as this one report nothing back. The bool triggers below return
        /// args.IsUsed, read after every event handler and subject subscriber has run.
        /// </summary>
        public void TriggerMouseUp(MgMouseUpArgs args)
        {
            OnMgMouseUp(args);
        }

        public void TriggerKeyUp(MgKeyUpArgs args)
        {
            OnMgKeyUp(args);
        }

        public void TriggerDragSourceExit(MgDragExitArgs args)
        {
            OnMgDragSourceExit(args);
        }

        /// <summary>
        /// Returns IsUsed from the same args object the handlers received, so a handler marks the
        /// drop as taken by setting it on those args.
        /// </summary>
        public bool TriggerDragDestDrop(MgDragDropArgs args)
        {
            OnMgDragDestDrop(args);
            return args.IsUsed;
        }

        public bool TriggerDragSourceDrop(MgDragDropArgs args)
        {
            OnMgDragSourceDrop(args);
            return args.IsUsed;
        }

        public void TriggerDragSourceEnd(MgDragEndArgs args)
        {
            OnMgDragSourceEnd(args);
        }

        public void TriggerMouseExit(MgMouseExitArgs args)
        {
            OnMgMouseExit(args);
        }

        public void TriggerDragSourceTick(MgDragTickArgs args)
        {
            OnMgDragSourceTick(args);
        }

        public void TriggerDragDestTick(MgDragTickArgs args)
        {
            OnMgDragDestTick(args);
        }

        public bool TriggerDragDestEnter(MgDragEnterArgs args)
        {
            OnMgDragDestEnter(args);
            return args.IsUsed;
        }

        public void TriggerDragDestExit(MgDragExitArgs args)
        {
            OnMgDragDestExit(args);
        }

        public bool TriggerDragSourceEnter(MgDragEnterArgs args)
        {
            OnMgDragSourceEnter(args);
            return args.IsUsed;
        }

        public bool TriggerMouseEnter(MgMouseEnterArgs args)
        {
            OnMgMouseEnter(args);
            return args.IsUsed;
        }

        public bool TriggerDragSourceStart(MgDragStartArgs args)
        {
            OnMgDragSourceStart(args);
            return args.IsUsed;
        }

        public bool TriggerMouseDoubleClick(MgMouseClickArgs args)
        {
            OnMgMouseDoubleClick(args);
            return args.IsUsed;
        }

        public bool TriggerMouseWheel(MgMouseWheelArgs args)
        {
            OnMgMouseWheel(args);
            return args.IsUsed;
        }

        public bool TriggerMouseClick(MgMouseClickArgs args)
        {
            OnMgMouseClick(args);
            return args.IsUsed;
        }

        public bool TriggerKeyPress(MgKeyPressArgs args)
        {
            OnMgKeyPress(args);
            return args.IsUsed;
        }

        public bool TriggerKeyDown(MgKeyDownArgs args)
        {
            OnMgKeyDown(args);
            return args.IsUsed;
        }

        public bool TriggerMouseDown(MgMouseDownArgs args)
        {
            OnMgMouseDown(args);
            return args.IsUsed;
        }

        public bool TriggerMouseRaycast(MgMouseRaycastArgs args)
        {
            OnMgMouseRaycast(args);
            return args.IsUsed;
        }

        /// <summary>
        /// The flag is set before the handlers run, so a handler that reads HasFocus already sees
        /// true.
        /// </summary>
        protected virtual void OnMgFocusGained()
        {
            Assert.That(!_hasFocus);

            _hasFocus = true;

            // The event field is null when no handler is attached, so the call is guarded. The
            // subject is pushed either way.
            if (FocusGained != null)
            {
                FocusGained(this);
            }

            _focusGainedSubject.OnNext(this);
        }

        /// <summary>
        /// The mirror of focus gain: the flag is cleared first, so FocusLost handlers see HasFocus
        /// as false.
        /// </summary>
        protected virtual void OnMgFocusLost()
        {
            Assert.That(_hasFocus);

            _hasFocus = false;

            if (FocusLost != null)
            {
                FocusLost(this);
            }

            _focusLostSubject.OnNext(this);
        }

        /// <summary>
        /// The args must name this control, so the dispatcher has to build args per control. An
        /// override should call base, or the event and the stream stop firing.
        /// </summary>
        protected virtual void OnMgMouseUp(MgMouseUpArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseUp != null)
            {
                MouseUp(args);
            }

            _mouseUpSubject.OnNext(args);
        }

        protected virtual void OnMgKeyUp(MgKeyUpArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (KeyUp != null)
            {
                KeyUp(args);
            }

            _keyUpSubject.OnNext(args);
        }

        /// <summary>
        /// Drag source methods check args.DragSource, while drag dest methods check args.DragDest.
        /// The same args type is built for the control in the matching role.
        /// </summary>
        protected virtual void OnMgDragSourceExit(MgDragExitArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceExit != null)
            {
                DragSourceExit(args);
            }

            _dragSourceExitSubject.OnNext(args);
        }

        /// <summary>
        /// Checks the destination role, unlike OnMgDragSourceDrop, which uses the same
        /// MgDragDropArgs type but checks DragSource.
        /// </summary>
        protected virtual void OnMgDragDestDrop(MgDragDropArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestDrop != null)
            {
                DragDestDrop(args);
            }

            _dragDestDropSubject.OnNext(args);
        }

        protected virtual void OnMgDragSourceEnd(MgDragEndArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceEnd != null)
            {
                DragSourceEnd(args);
            }

            _dragSourceEndSubject.OnNext(args);
        }

        protected virtual void OnMgDragSourceDrop(MgDragDropArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceDrop != null)
            {
                DragSourceDrop(args);
            }

            _dragSourceDropSubject.OnNext(args);
        }

        protected virtual void OnMgMouseExit(MgMouseExitArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseExit != null)
            {
                MouseExit(args);
            }

            _mouseExitSubject.OnNext(args);
        }

        protected virtual void OnMgDragDestEnter(MgDragEnterArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestEnter != null)
            {
                DragDestEnter(args);
            }

            _dragDestEnterSubject.OnNext(args);
        }

        /// <summary>
        /// Tick is raised repeatedly while a drag runs, and each call pushes one value into the
        /// source tick stream.
        /// </summary>
        protected virtual void OnMgDragSourceTick(MgDragTickArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceTick != null)
            {
                DragSourceTick(args);
            }

            _dragSourceTickSubject.OnNext(args);
        }

        protected virtual void OnMgDragDestTick(MgDragTickArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestTick != null)
            {
                DragDestTick(args);
            }

            _dragDestTickSubject.OnNext(args);
        }

        protected virtual void OnMgDragDestExit(MgDragExitArgs args)
        {
            Assert.IsEqual(args.DragDest, this);

            if (DragDestExit != null)
            {
                DragDestExit(args);
            }

            _dragDestExitSubject.OnNext(args);
        }

        protected virtual void OnMgDragSourceEnter(MgDragEnterArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceEnter != null)
            {
                DragSourceEnter(args);
            }

            _dragSourceEnterSubject.OnNext(args);
        }

        /// <summary>
        /// Its args carry IsUsed, which TriggerMouseEnter returns once these handlers have run.
        /// </summary>
        protected virtual void OnMgMouseEnter(MgMouseEnterArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseEnter != null)
            {
                MouseEnter(args);
            }

            _mouseEnterSubject.OnNext(args);
        }

        protected virtual void OnMgDragSourceStart(MgDragStartArgs args)
        {
            Assert.IsEqual(args.DragSource, this);

            if (DragSourceStart != null)
            {
                DragSourceStart(args);
            }

            _dragSourceStartSubject.OnNext(args);
        }

        protected virtual void OnMgMouseDoubleClick(MgMouseClickArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseDoubleClick != null)
            {
                MouseDoubleClick(args);
            }

            _mouseDoubleClickSubject.OnNext(args);
        }

        protected virtual void OnMgMouseWheel(MgMouseWheelArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseWheel != null)
            {
                MouseWheel(args);
            }

            _mouseWheelSubject.OnNext(args);
        }

        protected virtual void OnMgMouseClick(MgMouseClickArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseClick != null)
            {
                MouseClick(args);
            }

            _mouseClickSubject.OnNext(args);
        }

        protected virtual void OnMgKeyPress(MgKeyPressArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (KeyPress != null)
            {
                KeyPress(args);
            }

            _keyPressSubject.OnNext(args);
        }

        protected virtual void OnMgKeyDown(MgKeyDownArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (KeyDown != null)
            {
                KeyDown(args);
            }

            _keyDownSubject.OnNext(args);
        }

        protected virtual void OnMgMouseDown(MgMouseDownArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseDown != null)
            {
                MouseDown(args);
            }

            _mouseDownSubject.OnNext(args);
        }

        /// <summary>
        /// The raycast notification sent through TriggerMouseRaycast. Handlers can mark the args
        /// used, and the trigger returns that flag.
        /// </summary>
        protected virtual void OnMgMouseRaycast(MgMouseRaycastArgs args)
        {
            Assert.IsEqual(args.Control, this);

            if (MouseRaycast != null)
            {
                MouseRaycast(args);
            }

            _mouseRaycastSubject.OnNext(args);
        }

        /// <summary>
        /// Holds everything registered through AddDisposable. It is flushed both by Flush and at
        /// the start of OnDestroy.
        /// </summary>
        readonly DisposeGroup _disposeGroup = new DisposeGroup();

        /// <summary>
        /// Releases the collected disposables before the control is destroyed. It is virtual, so a
        /// subclass can release more of its own.
        /// </summary>
        public virtual void Flush()
        {
            _disposeGroup.Flush();
        }

        /// <summary>
        /// Flushing first lets subscriptions registered through AddDisposable be released before
        /// the checks below count what is still attached. Those checks only warn; they do not
        /// detach anything.
        /// </summary>
        protected override void OnDestroy()
        {
            // Flush all disposables
            _disposeGroup.Flush();

            // Check for "zombie" event handlers
            MouseRaycast.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseRaycast"));
            // Called as an extension method, so it also runs when the event field is null, meaning
            // no handlers are attached.
            MouseEnter.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseEnter"));
            MouseExit.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseExit"));
            MouseDown.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseDown"));
            MouseUp.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseUp"));
            MouseWheel.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseWheel"));
            MouseClick.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseClick"));
            MouseDoubleClick.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("MouseDoubleClick"));
            DragSourceStart.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragSourceStart"));
            DragSourceEnd.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragSourceEnd"));
            DragSourceTick.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragSourceTick"));
            DragDestTick.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragDestTick"));
            DragSourceEnter.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragSourceEnter"));
            DragSourceExit.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragSourceExit"));
            DragSourceDrop.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragSourceDrop"));
            DragDestDrop.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragDestDrop"));
            DragDestEnter.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragDestEnter"));
            DragDestExit.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("DragDestExit"));
            KeyDown.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("KeyDown"));
            KeyUp.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("KeyUp"));
            KeyPress.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("KeyPress"));
            FocusGained.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("FocusGained"));
            FocusLost.WarnIfNonEmpty(GetNonEmptyObserversWarnMessage("FocusLost"));

            // Check for "zombie" UniRx observers
            Assert.Warn(!_mouseRaycastSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseRaycastStream"));
            // Assert.Warn warns when the condition is false, so a subject that still has
            // subscribers produces a warning.
            Assert.Warn(!_mouseEnterSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseEnterStream"));
            Assert.Warn(!_mouseExitSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseExitStream"));
            Assert.Warn(!_mouseDownSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseDownStream"));
            Assert.Warn(!_mouseUpSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseUpStream"));
            Assert.Warn(!_mouseWheelSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseWheelStream"));
            Assert.Warn(!_mouseClickSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseClickStream"));
            Assert.Warn(!_mouseDoubleClickSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("MouseDoubleClickStream"));
            Assert.Warn(!_dragSourceStartSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragSourceStartStream"));
            Assert.Warn(!_dragSourceEndSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragSourceEndStream"));
            Assert.Warn(!_dragSourceTickSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragSourceTickStream"));
            Assert.Warn(!_dragDestTickSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragDestTickStream"));
            Assert.Warn(!_dragSourceEnterSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragSourceEnterStream"));
            Assert.Warn(!_dragSourceExitSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragSourceExitStream"));
            Assert.Warn(!_dragSourceDropSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragSourceDropStream"));
            Assert.Warn(!_dragDestDropSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragDestDropStream"));
            Assert.Warn(!_dragDestEnterSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragDestEnterStream"));
            Assert.Warn(!_dragDestExitSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("DragDestExitStream"));
            Assert.Warn(!_keyDownSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("KeyDownStream"));
            Assert.Warn(!_keyUpSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("KeyUpStream"));
            Assert.Warn(!_keyPressSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("KeyPressStream"));
            Assert.Warn(!_focusGainedSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("FocusGainedStream"));
            Assert.Warn(!_focusLostSubject.HasObservers, GetUniRxNonEmptyObserversWarnMessage("FocusLostStream"));

            // Called last, so the base class cleanup runs after all flushing and checks.
            base.OnDestroy();
        }

        /// <summary>
        /// Builds the text for event warnings. For example, eventName "KeyDown" on a GameObject
        /// named "Ok" gives "'KeyDown'. When destroying mg control 'Ok' (" followed by the pretty
        /// type name and ")".
        /// </summary>
        string GetNonEmptyObserversWarnMessage(string eventName)
        {
            return "'{0}'. When destroying mg control '{1}' ({2})".Fmt(
                eventName, name, GetType().PrettyName());
        }

        /// <summary>
        /// Builds the warning text for subjects that still have subscribers. It names the stream
        /// property, the GameObject name and the control's pretty type name.
        /// </summary>
        string GetUniRxNonEmptyObserversWarnMessage(string eventName)
        {
            return "Found non empty event list for event '{0}' when destroying mg control '{1}' ({2})".Fmt(
                eventName, name, GetType().PrettyName());
        }
    }
}
