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
            var key = ModestTree.Dalrelor.Input.KeyConversions.ConvertKeyCode(args.KeyCode);
            fallbackArgs.InputControl = key != UnityEngine.InputSystem.Key.None ? UnityEngine.InputSystem.Keyboard.current?[key] : null;
            fallbackArgs.RawEventData = new BaseEventData(EventSystem.current);
            fallbackArgs.KeyMods = ModifiersOf(args);
            _fallbackEvents.TriggerEvent(kind, fallbackArgs);
            if (fallbackArgs.IsUsed)
            {
                use?.Invoke();
            }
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
            MgInputDispatcherUtil.Execute(source, kind, dragArgs);
            if (dragArgs.IsUsed)
            {
                use?.Invoke(dragArgs);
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

        /// <summary>
        /// A camera that renders into a viewport's texture is reached through that viewport: it is
        /// raycast at the pointer's place within the viewport (0..1 across it).
        /// </summary>
        void RaycastViewportCamera(Camera camera, Vector2 screenPos, List<MgRaycastHit> buffer)
        {
            var subRaycaster = camera.GetComponent<ISubRaycaster>();
            if (subRaycaster == null)
            {
                return;
            }

            foreach (var viewport in UnityEngine.Object.FindObjectsOfType<Internal.MgViewportGraphic>())
            {
                if (viewport.ViewportCamera == camera && viewport.isActiveAndEnabled)
                {
                    var rect = viewport.rectTransform.GetWorldCornersRect();
                    var viewportPos = new Vector2((screenPos.x - rect.x) / rect.width, (screenPos.y - rect.y) / rect.height);
                    subRaycaster.Raycast(viewportPos, null, null, null, _rootRaycastHit, buffer);
                }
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
        /// The controls under the pointer from the innermost out, each with the hit it was found
        /// by; the global root, which is no scene object, is left out.
        /// </summary>
        public EventBubbleChain GetEventBubbleChain(int pointerOrTouchId = -1)
        {
            _pointerBubbleChain.Clear();
            foreach (var control in EventBubbleChain)
            {
                if (control is Component component && component != null)
                {
                    var hit = AllRaycastHits.FirstOrDefault(x => x.Control == control);
                    _pointerBubbleChain.Add(hit != null
                        ? EventTarget.Spawn(component.gameObject, hit)
                        : EventTarget.Spawn(component));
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
