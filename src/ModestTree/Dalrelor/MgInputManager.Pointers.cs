using System.Collections.Generic;
using System.Linq;
using System.Text;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The input manager as its pointer-based callers see it: one pointer (the mouse, or whatever
    /// provider overrides it), the focus chain together with the engine's selection, the current
    /// hits and drag, and the preview and fallback event sets.
    /// </summary>
    public partial class MgInputManager : IMgInputManager
    {
        [Inject(Optional = true)]
        CursorManager _cursorManager;

        MgControlEvents _previewEvents;
        MgControlEvents _fallbackEvents;
        IMgDragProvider _dragProvider;
        IMgPointerStateProvider _pointerProvider;
        readonly MgPointerInfo _pointerInfo = new MgPointerInfo();
        readonly EventBubbleChain _pointerBubbleChain = new EventBubbleChain();
        readonly EventBubbleChain _pointerEnterChain = new EventBubbleChain();
        readonly EventBubbleChain _dragEnterChain = new EventBubbleChain();
        object _lastOfferedArgs;
        GameObject _pointerOver;
        GameObject _pointerEnterTarget;
        GameObject _selected;

        public CursorManager CursorManager => _cursorManager;

        public object DragData => _dragData;

        public IMgControlEvents PreviewEvents => _previewEvents ??= new MgControlEvents(this);

        /// <summary>
        /// The keys and pointer presses that no control used, and the drags such a press asked: the
        /// global root ends the focus chain and every bubble chain, so what it hears is passed on
        /// here; used here, it counts as used by the root.
        /// </summary>
        public IMgControlEvents FallbackEvents
        {
            get
            {
                if (_fallbackEvents == null)
                {
                    _fallbackEvents = new MgControlEvents(this);
                    _rootControl.KeyDown += args => RaiseFallbackKey(new MgKeyDownEventArgs(), MgControlEventsEnum.KeyDown, args, args.Use);
                    _rootControl.KeyUp += args => RaiseFallbackKey(new MgKeyUpEventArgs(), MgControlEventsEnum.KeyUp, args, null);
                    _rootControl.KeyPress += args => RaiseFallbackKey(new MgKeyPressEventArgs(), MgControlEventsEnum.KeyPress, args, args.Use);
                    _rootControl.MouseDown += RaiseFallbackPointerDown;
                    _rootControl.DragSourceTick += args => RaiseFallbackDrag(new MgDragTickEventArgs { DragDelta = args.Mouse.ScreenDelta },
                        MgControlEventsEnum.DragSourceTick, args, null);
                    _rootControl.DragSourceDrop += args => RaiseFallbackDrag(new MgDragDropEventArgs(), MgControlEventsEnum.DragSourceDrop, args, args.Use);
                }
                return _fallbackEvents;
            }
        }

        void RaiseFallbackPointerDown(MgMouseDownArgs args)
        {
            var fallbackArgs = PointerArgs(new MgPointerDownArgs(), args, args.Button);
            // The root stands on no object; the event system's is the target a drag asked here
            // starts from, and the drag goes on with the root as its source.
            fallbackArgs.SetEventTarget(EventSystem.current);
            _fallbackEvents.TriggerEvent(MgControlEventsEnum.PointerDown, fallbackArgs);
            var eventData = (Internal.IPointerEventData)fallbackArgs.RawEventData;
            if (eventData.pendingDrag)
            {
                args.UseForDrag(eventData.pendingDragData);
            }
            else if (fallbackArgs.IsUsed)
            {
                args.Use();
            }
        }

        // The ticks and the drop of a drag that the root took (asked by a fallback press).
        void RaiseFallbackDrag(MgDragEventArgs dragArgs, MgControlEventsEnum kind, MgDragArgsBase args, System.Action use)
        {
            PointerArgs(dragArgs, args, args.Button);
            dragArgs.DragData = args.DragData;
            _fallbackEvents.TriggerEvent(kind, dragArgs);
            if (dragArgs.IsUsed)
            {
                use?.Invoke();
            }
        }

        // The pointer arguments of the newer events for a press or drag found here: its hits,
        // place, button and keys.
        static T PointerArgs<T>(T pointerArgs, MgMouseArgsBase args, MouseButtons button) where T : MgPointerEventArgs
        {
            var eventData = new ModestTree.Dalrelor.Unity.ExtendedPointerEventData(EventSystem.current);
            eventData.allRaycastHits.AddRange(args.AllRaycastHits);
            eventData.position = args.Mouse.ScreenPosition;
            eventData.button = button == MouseButtons.Right ? PointerEventData.InputButton.Right
                : button == MouseButtons.Middle ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left;
            pointerArgs.RawEventData = eventData;
            pointerArgs.PointerScreenPosition = args.Mouse.ScreenPosition;
            pointerArgs.Button = button;
            pointerArgs.KeyMods = ModifiersOf(args);
            return pointerArgs;
        }

        static MgKeyModifiers ModifiersOf(MgArgsBase args)
        {
            return new MgKeyModifiers
            {
                IsAltDown = args.IsAltDown,
                IsControlDown = args.IsControlDown,
                IsShiftDown = args.IsShiftDown,
                IsCapsLockOn = args.IsCapsLockOn,
            };
        }

        void RaiseFallbackKey(MgKeyEventArgs fallbackArgs, MgControlEventsEnum kind, MgKeyArgsBase args, System.Action use)
        {
            RaiseKey(fallbackArgs, kind, args, use, null);
        }

        // The focused control's own event set hears its keys too, as its pointer and focus events
        // reach it; used there, the key counts as used.
        bool RaiseKeyOnControlEvents(MgKeyEventArgs keyArgs, MgControlEventsEnum kind, MgKeyArgsBase args, System.Action use)
        {
            var target = ObjectOf(args.Control);
            return target != null && RaiseKey(keyArgs, kind, args, use, target.transform);
        }

        // To the fallback events when there is no target.
        bool RaiseKey(MgKeyEventArgs fallbackArgs, MgControlEventsEnum kind, MgKeyArgsBase args, System.Action use, Component target)
        {
            var key = ModestTree.Dalrelor.Input.KeyConversions.ConvertKeyCode(args.KeyCode);
            fallbackArgs.InputControl = key != UnityEngine.InputSystem.Key.None ? UnityEngine.InputSystem.Keyboard.current?[key] : null;
            fallbackArgs.RawEventData = new BaseEventData(EventSystem.current);
            fallbackArgs.KeyMods = ModifiersOf(args);
            if (target != null)
            {
                MgInputDispatcherUtil.Execute(target, kind, fallbackArgs);
            }
            else
            {
                _fallbackEvents.TriggerEvent(kind, fallbackArgs);
            }
            if (fallbackArgs.IsUsed)
            {
                use?.Invoke();
            }
            return fallbackArgs.IsUsed;
        }

        /// <summary>
        /// The drags found here reach the newer event set of the control they start from (a scene
        /// part's): each control the start bubbles to is offered it there too, and the one that
        /// takes it gets the ticks and the end.
        /// </summary>
        [Inject]
        void RaiseDragsOnControlEvents()
        {
            AllControlEvents.DragStart += args => RaiseDrag(new MgDragStartEventArgs(), MgControlEventsEnum.DragSourceStart, args,
                used => args.Use(used.DragData));
            AllControlEvents.DragTick += args => RaiseDrag(new MgDragTickEventArgs { DragDelta = args.Mouse.ScreenDelta },
                MgControlEventsEnum.DragSourceTick, args, null);
            AllControlEvents.DragEnd += args => RaiseDrag(new MgDragEndEventArgs(), MgControlEventsEnum.DragSourceEnd, args, null);
        }

        void RaiseDrag<TArgs>(TArgs dragArgs, MgControlEventsEnum kind, MgDragArgsBase args, System.Action<TArgs> use)
            where TArgs : MgDragEventArgs
        {
            // Virtual controls (the roots) stand on no object.
            if (!(args.DragSource is Component source) || source == null || source.gameObject == null)
            {
                return;
            }

            PointerArgs(dragArgs, args, args.Button);
            dragArgs.DragSource = source.gameObject.TryGetControl();
            dragArgs.DragData = args.DragData;
            _previewEvents?.TriggerEvent(kind, dragArgs);
            if (!dragArgs.IsUsed)
            {
                MgInputDispatcherUtil.Execute(source, kind, dragArgs);
            }
            if (dragArgs.IsUsed)
            {
                use?.Invoke(dragArgs);
            }
        }

        /// <summary>
        /// The pointer's presses, clicks, wheel, hover and drag-over found here reach the newer event
        /// sets too, once each (the older events are offered control by control): PreviewEvents
        /// first, then the objects under the pointer from the innermost out
        /// (MgInputDispatcherUtil.ExecuteHierarchy; a click only the nearest that takes clicks). Used
        /// there, the older event counts as used by the control it was offered to, and goes no
        /// further (nor to FallbackEvents).
        /// </summary>
        [Inject]
        void RaisePointerEventsOnControlEvents()
        {
            AllControlEvents.MouseDown += args =>
            {
                var down = new MgPointerDownArgs();
                if (!IsFirstOffer(args))
                {
                    return;
                }
                DeselectIfSelectionChanged(GetEventBubbleChain());
                if (RaisePointer(down, MgControlEventsEnum.PointerDown, args, args.Button, GetEventBubbleChain()))
                {
                    var eventData = (Internal.IPointerEventData)down.RawEventData;
                    if (eventData.pendingDrag)
                    {
                        args.UseForDrag(eventData.pendingDragData);
                    }
                    else
                    {
                        args.Use();
                    }
                }
            };
            AllControlEvents.MouseUp += args => RaisePointer(new MgPointerUpArgs(), MgControlEventsEnum.PointerUp, args, args.Button, GetEventBubbleChain());
            AllControlEvents.MouseClick += args => RaiseClick(args, new MgPointerClickArgs(), (taker, click) => taker.TriggerMouseClick(click));
            AllControlEvents.MouseDoubleClick += args => RaiseClick(args, new MgPointerClickArgs { IsDoubleClick = true },
                (taker, click) => taker.TriggerMouseDoubleClick(click));
            AllControlEvents.MouseWheel += args => RaiseUsable(args, new MgScrollEventArgs { ScrollDelta = args.WheelDelta },
                MgControlEventsEnum.ScrollEvent, MouseButtons.None, args.Use);
            AllControlEvents.MouseEnter += args =>
            {
                if (IsFirstOffer(args))
                {
                    RaisePointerEnterExit(args);
                }
            };
            AllControlEvents.DragEnter += args =>
            {
                if (IsFirstOffer(args) && RaisePointer(DragArgs(new MgDragEnterEventArgs(), args), MgControlEventsEnum.DragDestEnter, args, args.Button, GetEventBubbleChain()))
                {
                    _dragEnterChain.CopyFrom(_pointerBubbleChain);
                    args.Use();
                }
            };
            AllControlEvents.DragExit += args =>
            {
                RaisePointer(DragArgs(new MgDragExitEventArgs(), args), MgControlEventsEnum.DragDestExit, args, args.Button, _dragEnterChain);
                _dragEnterChain.Clear();
            };
            AllControlEvents.DragDrop += args => RaiseUsable(args, DragArgs(new MgDragDropEventArgs(), args), MgControlEventsEnum.DragDestDrop, args.Button, args.Use);
        }

        // As the engine's input module does before a press goes out: a press off the selected
        // object (on another control, a button, or nothing) clears the engine's selection, so the
        // selected input field's edit ends; a selectable pressed then takes the selection itself.
        static void DeselectIfSelectionChanged(EventBubbleChain chain)
        {
            var over = chain.Count > 0 ? chain[0].gameObject : null;
            var handler = over != null ? over.GetComponentInParent<ISelectHandler>() as Component : null;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != (handler != null ? handler.gameObject : null))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        // A click taken by an object out from the control it was offered to (a button over its
        // image) is that object's: its control's older click is raised too, which its listeners
        // subscribe to (with their own arguments, which a queued listener reads later).
        void RaiseClick(MgMouseClickArgs args, MgPointerClickArgs pointerArgs, System.Action<IMgControl, MgMouseClickArgs> raise)
        {
            RaiseUsable(args, pointerArgs, MgControlEventsEnum.PointerClick, args.Button, () =>
            {
                args.Use();
                if (pointerArgs.UsedBy != null && pointerArgs.UsedBy.TryGetFirstComp<IMgControl>() is IMgControl taker && taker != args.Control)
                {
                    raise(taker, new MgMouseClickArgs(args.TopRaycastHit, args.AllRaycastHits, args.EventBubbleChain, args.Mouse, this,
                        args.Button, taker, ModifiersOf(args)));
                }
            });
        }

        // The older events are offered to each control up their chain with the same arguments.
        bool IsFirstOffer(object args)
        {
            if (ReferenceEquals(args, _lastOfferedArgs))
            {
                return false;
            }
            _lastOfferedArgs = args;
            return true;
        }

        void RaiseUsable<T>(MgMouseArgsBase args, T pointerArgs, MgControlEventsEnum kind, MouseButtons button, System.Action use)
            where T : MgPointerEventArgs
        {
            if (IsFirstOffer(args) && RaisePointer(pointerArgs, kind, args, button, GetEventBubbleChain()))
            {
                use();
            }
        }

        static T DragArgs<T>(T dragArgs, MgDragArgsBase args) where T : MgDragEventArgs
        {
            dragArgs.RawEventData = new ModestTree.Dalrelor.Unity.ExtendedPointerEventData(EventSystem.current);
            dragArgs.DragSource = ObjectOf(args.DragSource)?.TryGetControl();
            dragArgs.DragData = args.DragData;
            return dragArgs;
        }

        // Virtual controls (the roots) stand on no object.
        static GameObject ObjectOf(object control)
        {
            return control is Component component && component != null && component.gameObject != null ? component.gameObject : null;
        }

        // True when a preview handler or an object up the chain used it.
        bool RaisePointer<T>(T pointerArgs, MgControlEventsEnum kind, MgMouseArgsBase args, MouseButtons button, EventBubbleChain chain)
            where T : MgPointerEventArgs
        {
            var dragData = (pointerArgs as MgDragEventArgs)?.DragData;
            PointerArgs(pointerArgs, args, button);
            var eventData = (Internal.IPointerEventData)pointerArgs.RawEventData;
            eventData.dragging = pointerArgs is MgDragEventArgs;
            eventData.dragData = dragData;
            eventData.eventBubbleChain.CopyFrom(chain);
            // A click goes to the nearest object under the pointer that takes clicks and no
            // further, as the engine's event system sends it (MgInputDispatcherUtil.GetEventHandler):
            // a part's click is not its model's.
            var clicked = eventData.eventBubbleChain;
            while (kind == MgControlEventsEnum.PointerClick && clicked.Count > 1)
            {
                clicked.RemoveAt(MgInputDispatcherUtil.GetEventHandler(clicked[0].gameObject, kind) == clicked[0].gameObject ? 1 : 0);
            }
            if (pointerArgs is MgDragEventArgs dragArgs && chain.Count > 0 && chain[0].gameObject != null)
            {
                // The drag's target is what lies under the pointer.
                dragArgs.DragTarget = chain[0].gameObject.TryGetControl();
            }
            _previewEvents?.TriggerEvent(kind, pointerArgs);
            return pointerArgs.IsUsed || MgInputDispatcherUtil.ExecuteHierarchy(eventData.eventBubbleChain, kind, pointerArgs) != null;
        }

        // The objects offered the pointer's enter hear its exit once the pointer is over neither
        // the one that took it nor what lies inside it (over another object, when none took
        // it); then the objects newly under the pointer are offered the enter.
        void RaisePointerEnterExit(MgMouseEnterArgs args)
        {
            var chain = GetEventBubbleChain();
            var over = chain.Count > 0 ? chain[0].gameObject : null;
            if (over == _pointerOver)
            {
                return;
            }
            _pointerOver = over;
            if (_pointerEnterTarget != null && chain.Contains(_pointerEnterTarget))
            {
                return;
            }
            if (_pointerEnterChain.Count > 0)
            {
                RaisePointer(new MgPointerExitArgs(), MgControlEventsEnum.PointerExit, args, MouseButtons.None, _pointerEnterChain);
            }
            _pointerEnterChain.CopyFrom(chain);
            _pointerEnterTarget = null;
            var enterArgs = new MgPointerEnterArgs();
            if (RaisePointer(enterArgs, MgControlEventsEnum.PointerEnter, args, MouseButtons.None, _pointerEnterChain))
            {
                _pointerEnterTarget = enterArgs.UsedBy;
            }
        }

        /// <summary>
        /// Focus given is previewed too (PreviewEvents), as the pointer's events are: the focus
        /// chain's, and the engine's selection (an input field, a button), seen each frame, which
        /// then reaches the selected object's own focus events (an input field's editor hears
        /// them) unless a preview handler used it.
        /// </summary>
        [Inject]
        void RaiseFocusOnPreviewEvents()
        {
            AllControlEvents.FocusLost += control => PreviewFocus(new MgFocusLostArgs(), MgControlEventsEnum.FocusLost, ObjectOf(control));
            AllControlEvents.FocusGained += control => PreviewFocus(new MgFocusGainedArgs(), MgControlEventsEnum.FocusGained, ObjectOf(control));
        }

        void PreviewSelection()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != _selected)
            {
                PreviewFocus(new MgFocusLostArgs(), MgControlEventsEnum.FocusLost, _selected, true);
                PreviewFocus(new MgFocusGainedArgs(), MgControlEventsEnum.FocusGained, _selected = selected, true);
            }
        }

        void PreviewFocus(MgFocusEventArgs focusArgs, MgControlEventsEnum kind, GameObject target, bool onTarget = false)
        {
            if (target == null)
            {
                return;
            }
            focusArgs.RawEventData = new BaseEventData(EventSystem.current);
            focusArgs.SetEventTarget(target.transform);
            _previewEvents?.TriggerEvent(kind, focusArgs);
            if (onTarget && !focusArgs.IsUsed)
            {
                MgInputDispatcherUtil.Execute(target.transform, kind, focusArgs);
            }
        }

        /// <summary>
        /// The pointer as last read: its state, and Dragging while a drag goes on, Down while a
        /// button is held, else None.
        /// </summary>
        public MgPointerInfo PointerInfo
        {
            get
            {
                var mouse = Mouse;
                var buttons = (MgPointerButtonStates)(int)mouse.ButtonState;
                _pointerInfo.State = new MgPointerState(mouse.ScreenPosition, mouse.WheelDelta, buttons, mouse.IsPositionValid);
                _pointerInfo.ButtonState = DragStatus != MgDragStatus.NotDragging
                    ? MgPointerButtonStates.Dragging
                    : buttons != MgPointerButtonStates.None ? MgPointerButtonStates.Down : MgPointerButtonStates.None;
                return _pointerInfo;
            }
        }

        /// <summary>
        /// The head of the focus chain; when only the root holds focus, the control the engine
        /// has selected (an input field, a button), if any.
        /// </summary>
        public IMgControlBase FocusedControl
        {
            get
            {
                if (ControlWithFocus != _rootControl)
                {
                    return ControlWithFocus;
                }

                var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                return selected != null ? selected.GetComponent<IMgControlBase>() : null;
            }
        }

        IReadOnlyList<IMgControlBase> IMgInputManager.GetFocusedControls()
        {
            return FocusedControls;
        }

        public void ClearFocus(IMgControlBase control)
        {
            if (control is IMgControl mgControl)
            {
                if (_focusedControls.Contains(mgControl))
                {
                    UnFocus(mgControl);
                }
                return;
            }

            if (EventSystem.current != null && control != null
                && EventSystem.current.currentSelectedGameObject == control.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public Vector2? TryGetPointerViewportPosition(Camera camera)
        {
            return TryGetMouseViewportPosition(camera);
        }

        // There is one pointer, so the pointer or touch id picks nothing.
        public MgRaycastHit GetLastRaycastResult(int pointerOrTouchId = -1)
        {
            return TopRaycastHit;
        }

        public IEnumerable<MgRaycastHit> GetAllRaycastHits(int pointerOrTouchId = -1)
        {
            return AllRaycastHits;
        }

        /// <summary>
        /// The objects under the pointer from the innermost out, each with the hit it was found
        /// by: from the top hit's object up to its canvas, then on from the hit it was found
        /// within (a viewport's); the global root, which is no scene object, is left out.
        /// </summary>
        public EventBubbleChain GetEventBubbleChain(int pointerOrTouchId = -1)
        {
            _pointerBubbleChain.Clear();
            for (var hit = TopRaycastHit; hit != null; hit = hit.ParentHit)
            {
                for (var t = ObjectOf(hit.Control)?.transform; t != null; t = t.parent)
                {
                    if (t.gameObject.activeInHierarchy)
                    {
                        _pointerBubbleChain.Add(EventTarget.Spawn(t.gameObject, hit));
                    }
                    if (t.TryGetComponent<Canvas>(out _))
                    {
                        break;
                    }
                }
            }
            return _pointerBubbleChain;
        }

        public IMgDragProvider GetDragProvider()
        {
            return _dragProvider;
        }

        public void OverrideDragProvider(IMgDragProvider dragProvider)
        {
            _dragProvider = dragProvider;
        }

        /// <summary>
        /// The provider whose state is read as the pointer; until one overrides it, the mouse
        /// state provider seen as a pointer.
        /// </summary>
        public IMgPointerStateProvider GetPointerProvider()
        {
            return _pointerProvider ??= new MouseAsPointer(_mouseStateGetter);
        }

        /// <summary>
        /// From now on the pointer is read from this provider; giving back the one GetPointerProvider
        /// returned restores the mouse.
        /// </summary>
        public void OverridePointerStateProvider(IMgPointerStateProvider pointerStateProvider)
        {
            _pointerProvider = pointerStateProvider;
            OverrideMouseStateProvider(pointerStateProvider is MouseAsPointer mouse
                ? mouse.Mouse
                : pointerStateProvider != null ? new PointerAsMouse(pointerStateProvider) : null);
        }

        /// <summary>
        /// The drag as one line, with what is dragged while a drag goes on.
        /// </summary>
        public string GenerateDragStatusText()
        {
            var sb = new StringBuilder();
            sb.Append("Drag Status: ").Append(DragStatus);
            if (_currentDragInfo != null)
            {
                sb.Append(", Source: ").Append(_currentDragInfo.DragSource?.ToString() ?? "null");
                sb.Append(", Data: ").Append(_dragData?.GetType().Name ?? "null");
            }
            return sb.ToString();
        }

        class MouseAsPointer : IMgPointerStateProvider
        {
            public MouseAsPointer(IMgMouseStateProvider mouse)
            {
                Mouse = mouse;
            }

            public IMgMouseStateProvider Mouse { get; }

            public MgPointerState GetPointerState()
            {
                var state = Mouse.GetMouseState();
                return new MgPointerState(state.ScreenPosition, state.WheelDelta,
                    (MgPointerButtonStates)(int)state.ButtonState, state.IsPositionValid);
            }
        }

        class PointerAsMouse : IMgMouseStateProvider
        {
            readonly IMgPointerStateProvider _pointer;

            public PointerAsMouse(IMgPointerStateProvider pointer)
            {
                _pointer = pointer;
            }

            public MgMouseState GetMouseState()
            {
                var state = _pointer.GetPointerState();
                // Only the three button bits are buttons; Down and Dragging are phases.
                var buttons = (MgMouseButtonState)((int)state.ButtonStates & 7);
                return new MgMouseState(state.ScreenPosition, state.ScrollDelta, buttons, state.IsPositionValid);
            }
        }
    }
}
