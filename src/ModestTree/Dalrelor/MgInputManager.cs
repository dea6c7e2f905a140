/*
 * Polls keyboard and mouse input once per unpaused Tick and turns it into GUI events for controls.
 * The events are raycast, mouse enter and exit, down, up, click, double click, wheel, drag start,
 * enter, exit, drop, end and tick, and key down, press and up. Each such Tick swaps the two key
 * states and samples a new MgMouseInfo. It then gathers pooled raycast hits from custom
 * raycasters, screen-space overlay canvases and cameras, with the root hit appended last, picks a
 * top hit and builds the event bubble chain from it. Mouse and drag events walk that chain from
 * child to parent and stop at the first control that uses them; key events walk the focused
 * controls, innermost first, ending at the root. Press, click and drag state lives between ticks
 * in snapshot objects whose pooled hits are despawned only when the snapshot is cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public partial class MgInputManager : ITickable, IInitializable, IDisposable
    {
        public const string RaycastPriorityTag = "RaycastPriority";

        // Last key state and mouse state polled
        MgKeyState _previousKeyState = new MgKeyState();
        /// <summary>
        /// The two key states are swapped at the start of every unpaused Tick and the newer one is
        /// refilled. Comparing them per key yields down, held and up transitions without allocating
        /// new arrays.
        /// </summary>
        MgKeyState _currentKeyState = new MgKeyState();
        /// <summary>
        /// Shared scratch buffer for debug text; every writer clears it first, so its contents are
        /// only meaningful until the next debug message is built.
        /// </summary>
        readonly StringBuilder _stringBuilder = new StringBuilder();
        bool _isApplicationFocused = true;
        /// <summary>
        /// False when this frame's hits were handed to a mouse-down or click snapshot. The next
        /// UpdateAllRaycastHits then skips despawning them and resets the flag, and the snapshot
        /// despawns them when it is cleared. Mouse down and click each assert it is still true, so
        /// at most one snapshot can take a given frame's hits.
        /// </summary>
        bool _shouldDespawnRaycasts = true;

        /// <summary>
        /// Filled from Unity GUI events by OnGui rather than polled, and passed into every event
        /// args object created here.
        /// </summary>
        MgKeyModifiers _keyModifiers;

        readonly MgInputEvents _allControlEvents = new MgInputEvents();

        /// <summary>
        /// Per key, the realtimeSinceStartup after which a held key repeats its KeyPress. The
        /// constructor seeds every key in AllKeys with 0, so lookups never miss.
        /// </summary>
        readonly Dictionary<KeyCode, float> _nextKeyPressTime = new Dictionary<KeyCode, float>();
        readonly List<IMgControl> _focusControlsTempList = new List<IMgControl>();
        /// <summary>
        /// Keys whose KeyDown was used, mapped to the control that used it. Such keys get no
        /// KeyPress or repeats, and their KeyUp is aimed at that control. The entry is removed on
        /// key up, so each key is in the map at most once.
        /// </summary>
        readonly Dictionary<KeyCode, IMgControl> _usedKeyDowns = new Dictionary<KeyCode, IMgControl>();
        /// <summary>
        /// Valid hits from the latest raycast in priority order, with the root hit always appended
        /// last; exposed read-only through AllRaycastHits.
        /// </summary>
        readonly List<MgRaycastHit> _allRaycastHits = new List<MgRaycastHit>();
        /// <summary>
        /// Scratch buffer that the raycasters fill; it is asserted empty at the start of
        /// UpdateAllRaycastHits and emptied at its end.
        /// </summary>
        readonly List<MgRaycastHit> _tempRaycastList = new List<MgRaycastHit>();
        readonly List<MgRaycastHit> _tempRaycastList2 = new List<MgRaycastHit>();
        List<ICustomRaycaster> _customRaycasters;

        /// <summary>
        /// Controls that mouse events bubble through this frame. Each Tick rebuilds it from the top
        /// hit and its parent hits and strips out destroyed controls.
        /// </summary>
        readonly List<IMgControl> _eventBubbleChain = new List<IMgControl>();
        /// <summary>
        /// Emits once per focus change made through SetFocusInternal; exposed as FocusChangeStream.
        /// </summary>
        readonly Subject _focusChanged = new Subject();

        /// <summary>
        /// Recomputed at the end of each unpaused Tick; subscribers to DragStatusChangeStream are
        /// notified through this reactive property.
        /// </summary>
        readonly ReactiveProperty<MgDragStatus> _dragStatus =
            new ReactiveProperty<MgDragStatus>(MgDragStatus.NotDragging);

        readonly ReactiveProperty<bool> _isPaused = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Fallback control that receives raycasts, events and focus when nothing else does. It is
        /// focusable, opts into raycast events and is kept as the last entry of the focus list.
        /// </summary>
        readonly MgVirtualControl _rootControl;
        readonly MgRaycastHit _rootRaycastHit;
        readonly ReadOnlyCollection<MgRaycastHit> _readOnlyAllRaycastHits;
        readonly ReadOnlyCollection<IMgControl> _readOnlyEventBubbleChain;

        /// <summary>
        /// Pool for raycast hits. Every hit except the root one is returned here once no live list
        /// or snapshot still refers to it.
        /// </summary>
        readonly MgRaycastHit.Pool _hitPool;

        /// <summary>
        /// Optional; null when no debugging handler is bound, and every use checks for that.
        /// </summary>
        readonly IMgDebuggingHandler _debuggingHandler;
        readonly Settings _settings;
        readonly MgCanvasRegistry _canvasRegistry;
        readonly MgCameraRegistry _cameraRegistry;
        readonly UnityEventManager _unityEventManager;

        /// <summary>
        /// Focused controls from innermost to the root. It starts as just the root control, and
        /// SetFocusInternal keeps the root as the final entry.
        /// </summary>
        readonly List<IMgControl> _focusedControls;
        IMgMouseStateProvider _mouseStateGetter;
        /// <summary>
        /// Current and previous mouse samples. The previous one is null until a second sample
        /// exists, and Tick shifts current into previous before sampling again.
        /// </summary>
        MgMouseInfo _currentMouseInfo;
        MgMouseInfo _previousMouseInfo;
        bool _previousPositionValid;

        /// <summary>
        /// Snapshot taken when a button went down, kept until that button comes up. While it
        /// exists, Tick looks for no other new press.
        /// </summary>
        MouseDownInfo _previousMouseDownInfo;
        /// <summary>
        /// Snapshot of the last click, compared by the next mouse up to detect a double click.
        /// </summary>
        MouseDownInfo _previousMouseClickInfo;
        /// <summary>
        /// Control currently receiving mouse-over, or null. It is asserted null whenever a drag
        /// starts and while one runs.
        /// </summary>
        MouseOverInfo _currentMouseOverInfo;
        /// <summary>
        /// Non-null only while a drag is running; during that time drag enter and exit replace
        /// mouse enter and exit.
        /// </summary>
        MouseDragInfo _currentDragInfo;

        /// <summary>
        /// Hit chosen by TriggerRaycastEvent this frame, falling back to the root hit. The previous
        /// frame's choice is kept next to it for change checks.
        /// </summary>
        MgRaycastHit _topRaycastHit;
        MgRaycastHit _previousTopRaycastHit;

        /// <summary>
        /// Payload supplied when a drag start is used. It is handed to drag args and cleared when
        /// the drag ends.
        /// </summary>
        object _dragData;
        /// <summary>
        /// Guards SetFocusInternal against being re-entered from a focus handler.
        /// </summary>
        bool _isSettingFocus;

        /// <summary>
        /// When set, event triggers describe each call in _stringBuilder.
        /// </summary>
        public static bool VerboseLogging { get; set; }

        // Keyboard characters based on keycode and shift/caps lock state
        // Only valid for 100 keyboard (104 for US)
        // Even then this doesn't cover numpad, and some others mappings which need to be done manually
        static readonly KeyCode[] AllKeys = GetUniqueKeyCodes();
        /// <summary>
        /// Only these three buttons are checked for a new press each Tick, in this order, and the
        /// first newly pressed one wins.
        /// </summary>
        static readonly MouseButtons[] AllMouseButtons = GetUniqueMouseButtons();

        /// <summary>
        /// Four lookup tables, one per shift and caps lock combination. They are built once from
        /// GetKeyCharacters, and GetKeyCharacter chooses among them.
        /// </summary>
        static readonly Dictionary<KeyCode, char> CharactersUnshiftedUnlocked
            = GetKeyCharacters(false, false);

        static readonly Dictionary<KeyCode, char> CharactersUnshiftedLocked
            = GetKeyCharacters(false, true);

        static readonly Dictionary<KeyCode, char> CharactersShiftedUnlocked
            = GetKeyCharacters(true, false);

        static readonly Dictionary<KeyCode, char> CharactersShiftedLocked
            = GetKeyCharacters(true, true);

        /// <summary>
        /// Zenject constructor; the debugging handler is optional and may be null. It also sets the
        /// static Instance to the newest manager.
        /// </summary>
        [Inject]
        public MgInputManager(
            Settings settings,
            MgCanvasRegistry canvasRegistry,
            MgCameraRegistry cameraRegistry,
            UnityEventManager unityEventManager,
            [Inject(Optional = true)] IMgDebuggingHandler debuggingHandler,
            MgRaycastHit.Pool hitPool)
        {
            _debuggingHandler = debuggingHandler;
            _cameraRegistry = cameraRegistry;
            _canvasRegistry = canvasRegistry;
            _unityEventManager = unityEventManager;
            _hitPool = hitPool;

            Instance = this;
            _rootControl = new MgVirtualControl("Global Root");
            _rootControl.IsFocusable = true; // Allow root control to take key up/down events
            _rootControl.UseRaycastEvent = true;

            _focusedControls = new List<IMgControl>() { _rootControl };

            // The root hit has no camera, canvas or positions and is never despawned. It must be
            // valid because every raycast pass ends with it.
            _rootRaycastHit = hitPool.Spawn(_rootControl, null, null, null, null);
            Assert.That(IsValidRaycastHit(_rootRaycastHit));

            // Seeding every key with 0 lets CheckForKeyEvents index the dictionary without checks.
            foreach (var key in AllKeys)
            {
                _nextKeyPressTime.Add(key, 0.0f);
            }

            // Read-only views wrap the live lists, so args built from them see later changes to
            // those lists.
            _readOnlyAllRaycastHits = _allRaycastHits.AsReadOnly();
            _readOnlyEventBubbleChain = _eventBubbleChain.AsReadOnly();

            // The root hit starts in the list, so AllRaycastHits is never empty, even before the
            // first raycast.
            _allRaycastHits.Add(_rootRaycastHit);

            _settings = settings;

            // Both top hits start at the root, so the first Tick can compare their controls
            // without null checks.
            _topRaycastHit = _rootRaycastHit;
            _previousTopRaycastHit = _rootRaycastHit;
        }

        /// <summary>
        /// Zenject method injection, run after the constructor. The injected raycaster list is kept
        /// and mutated directly by AddCustomRaycaster and RemoveCustomRaycaster.
        /// </summary>
        [Inject]
        void Construct(
            [Inject(Optional = true)] IMgMouseStateProvider mouseStateGetter, List<ICustomRaycaster> customRaycasters)
        {
            // A touch-based default provider is used when none is bound.
            _mouseStateGetter = mouseStateGetter ?? new DefaultTouchMouseStateProvider();
            _customRaycasters = customRaycasters;
        }

        // Stream that is fired each time the current focus
        // changes
        public IObservableRx<Unit> FocusChangeStream
        {
            get
            {
                return _focusChanged;
            }
        }

        /// <summary>
        /// Control that used the last mouse enter, or null.
        /// </summary>
        public IMgControl CurrentMouseOverControl
        {
            get
            {
                if (_currentMouseOverInfo != null)
                {
                    return _currentMouseOverInfo.MouseOverControl;
                }

                return null;
            }
        }

        /// <summary>
        /// Control that used the current press; null when no button is held or when the press was
        /// not used.
        /// </summary>
        public IMgControl CurrentMouseDownControl
        {
            get
            {
                if (_previousMouseDownInfo != null)
                {
                    return _previousMouseDownInfo.UsedControl;
                }

                return null;
            }
        }

        /// <summary>
        /// The modifier properties reflect the last GUI event seen by OnGui, not a fresh poll of
        /// the keyboard.
        /// </summary>
        public bool IsShiftDown
        {
            get
            {
                return _keyModifiers.IsShiftDown;
            }
        }

        public bool IsAltDown
        {
            get
            {
                return _keyModifiers.IsAltDown;
            }
        }

        public bool IsControlDown
        {
            get
            {
                return _keyModifiers.IsControlDown;
            }
        }

        public bool IsCapsLockOn
        {
            get
            {
                return _keyModifiers.IsCapsLockOn;
            }
        }

        // Allow us to temporarily stop polling input from Unity
        public bool IsPaused
        {
            get
            {
                return _isPaused.Value;
            }
            // While true, Tick returns at once and samples no key or mouse state. A key pressed
            // and released during the pause therefore produces no events.
            set
            {
                _isPaused.Value = value;
            }
        }

        public IMgControl RootControl
        {
            get
            {
                return _rootControl;
            }
        }

        /// <summary>
        /// Global event hub. The trigger methods call it for each candidate control alongside the
        /// control's own handler, so a global handler can use an event meant for any control.
        /// </summary>
        public MgInputEvents AllControlEvents
        {
            get
            {
                return _allControlEvents;
            }
        }

        // This is for certain events that we wish to reserve specifically
        // FOR the control that has focus (eg. KeyUp)
        //
        // Can either be:
        // (a) The last control that was clicked within a given subtree
        // (b) A control that was programatically progressed into focus
        // (c) Ancestors of above types
        public IMgControl ControlWithFocus
        {
            // Innermost focused control. First() throws on an empty list; SetFocusInternal
            // prevents that by always ending the list with the root.
            get
            {
                return _focusedControls.First();
            }
        }

        // The list of controls that have focus in ascending nesting order
        public IReadOnlyList<IMgControl> FocusedControls
        {
            // Returns the live list itself, so callers see later focus changes.
            get
            {
                return _focusedControls;
            }
        }

        public MgRaycastHit RootRaycastHit
        {
            get
            {
                return _rootRaycastHit;
            }
        }

        // This can be the fallback root raycast hit
        public MgRaycastHit TopRaycastHit
        {
            // Refreshed by each unpaused Tick after the raycast pass.
            get
            {
                return _topRaycastHit;
            }
        }

        /// <summary>
        /// Live read-only view, valid until the next Tick replaces its contents.
        /// </summary>
        public ReadOnlyCollection<MgRaycastHit> AllRaycastHits
        {
            get
            {
                return _readOnlyAllRaycastHits;
            }
        }

        // Don't care about order - just that it goes from child to parent
        // Contains the controls that will recieve events based on a TopRaycastHit
        public ReadOnlyCollection<IMgControl> EventBubbleChain
        {
            get
            {
                return _readOnlyEventBubbleChain;
            }
        }

        public MgMouseInfo Mouse
        {
            // If this is read before any Tick, it samples the mouse with no previous info and gets
            // a zero delta. The following Tick then treats that sample as the previous frame and
            // runs the full update instead of returning early.
            get
            {
                // Normally set via Tick(), but compute it on demand if requested earlier
                return _currentMouseInfo ?? (_currentMouseInfo = GetMouseInfo(null));
            }
        }

        /// <summary>
        /// Custom raycasters run before canvases and cameras on every raycast pass, in list order,
        /// so their hits get the highest priority.
        /// </summary>
        public void AddCustomRaycaster(ICustomRaycaster raycaster)
        {
            _customRaycasters.Add(raycaster);
        }

        public void RemoveCustomRaycaster(ICustomRaycaster raycaster)
        {
            _customRaycasters.Remove(raycaster);
        }

        // Should be called at startup before the gui has begun querying input to avoid weirdness
        public void OverrideMouseStateProvider(IMgMouseStateProvider mouseProvider)
        {
            // Null restores the default touch provider instead of leaving no provider.
            _mouseStateGetter = mouseProvider ?? new DefaultTouchMouseStateProvider();
        }

        public IMgMouseStateProvider GetMouseStateProvider()
        {
            return _mouseStateGetter;
        }

        /// <summary>
        /// Emits through the reactive property that is set at the end of Tick.
        /// </summary>
        public IObservableRx<MgDragStatus> DragStatusChangeStream
        {
            get
            {
                return _dragStatus;
            }
        }

        public MgDragStatus DragStatus
        {
            get
            {
                return _dragStatus.Value;
            }
        }

        /// <summary>
        /// Subscribes to GUI and application focus events; Dispose removes the same handlers, so
        /// the two must be paired.
        /// </summary>
        public void Initialize()
        {
            _unityEventManager.Gui += OnGui;
            _unityEventManager.ApplicationFocusChanged += OnApplicationFocusChanged;
        }

        public void Dispose()
        {
            _unityEventManager.Gui -= OnGui;
            _unityEventManager.ApplicationFocusChanged -= OnApplicationFocusChanged;
        }

        /// <summary>
        /// Copies modifier state from each Unity GUI event; key events read these flags later in
        /// Tick.
        /// </summary>
        void OnGui(Event e)
        {
            _keyModifiers.IsCapsLockOn = e.capsLock;
            _keyModifiers.IsAltDown = e.alt;
            // On macOS the Command key is reported as control, so shortcut checks need no platform
            // branch.
            _keyModifiers.IsControlDown = UnityPlatformHelper.IsMacOSX ? e.command : e.control;
            _keyModifiers.IsShiftDown = e.shift;
        }

        void OnApplicationFocusChanged(bool focused)
        {
            _isApplicationFocused = focused;
        }

        /// <summary>
        /// A hit counts only if its control is enabled and not destroyed; the asserts make a hit
        /// without a control fail loudly instead.
        /// </summary>
        bool IsValidRaycastHit(MgRaycastHit hit)
        {
            Assert.IsNotNull(hit);
            Assert.IsNotNull(hit.Control);
            return hit.Control.IsEnabled && !hit.Control.IsDestroyed;
        }

        /// <summary>
        /// Each custom raycaster appends its hits to the shared buffer in turn.
        /// </summary>
        void RaycastCustomBindings(Vector2 screenPos, List<MgRaycastHit> buffer)
        {
            for (int i = 0; i < _customRaycasters.Count; i++)
            {
                _customRaycasters[i].Raycast(screenPos, buffer);
            }
        }

        /// <summary>
        /// Writes the control path and the world, canvas and viewport positions, printing null for
        /// each missing one.
        /// </summary>
        public static void GetHitDebugDisplayValue(MgRaycastHit hit, StringBuilder sb)
        {
            if (hit == null)
            {
                sb.Append("null");
            }
            else
            {
                sb.Append("Control: ");
                GetControlDebugDisplayValue(hit.Control, sb);
                sb.Append(", World: ");
                sb.Append(hit.WorldPosition.HasValue ? hit.WorldPosition.Value.ToString() : "null");
                sb.Append(", Canvas: ");
                sb.Append(hit.CanvasPosition.HasValue ? hit.CanvasPosition.Value.ToString() : "null");
                sb.Append(", Viewport: ");
                sb.Append(hit.CameraViewportPosition.HasValue ? hit.CameraViewportPosition.Value.ToString() : "null");
            }
        }

        // This can be useful for shaders etc.
        public Vector2 GetMouseViewportPosition(Camera camera)
        {
            // Throws InvalidOperationException when the camera had no hit with a viewport position
            // in the last raycast.
            return TryGetMouseViewportPosition(camera).Value;
        }

        //
        // Return null if this camera does not appear in the list of raycasts or
        // was not part of the last raycast
        public Vector2? TryGetMouseViewportPosition(Camera camera)
        {
            // Looks for the first hit from this camera that carries a viewport position.
            // FirstOrDefault over a sequence of Vector2? yields null when there is none.
            return AllRaycastHits
                .Where(x => x.Camera == camera && x.CameraViewportPosition != null)
                .Select(x => x.CameraViewportPosition).FirstOrDefault();
        }

        //
        // Return null if this canvas does not appear in the list of raycasts or
        // was not part of the last raycast
        public Vector2? TryGetMouseCanvasPosition(MgCanvas canvas)
        {
            // Matches the hit whose control is the canvas itself. It returns null when no hit
            // matches or when that hit has no canvas position.
            return AllRaycastHits
                .Where(x => x.Control == canvas)
                .Select(x => x.CanvasPosition).FirstOrDefault();
        }

        // Return null if this canvas does not appear in the list of raycasts or
        // was not part of the last raycast
        public Vector2? TryGetMouseNormalizedPosition(MgCanvas canvas)
        {
            // Same lookup as TryGetMouseCanvasPosition, but returns the normalized canvas
            // position.
            return AllRaycastHits
                .Where(x => x.Control == canvas)
                .Select(x => x.NormalizedCanvasPosition).FirstOrDefault();
        }

        // Return the position of the mouse within the given canvas
        // If the canvas was not part of the last raycast, then this method will throw an exception
        public Vector2 GetMouseCanvasPosition(MgCanvas canvas)
        {
            // Throws InvalidOperationException when TryGetMouseCanvasPosition returns null.
            return TryGetMouseCanvasPosition(canvas).Value;
        }

        /// <summary>
        /// Focuses a control together with its focusable ancestors, ending with the root.
        /// </summary>
        public void SetFocus(IMgControl focusedControl)
        {
            // Because the event chain is ordered from left to right
            int focusedControlIndex = _eventBubbleChain.IndexOf(focusedControl);

            // For a control outside the chain, the root is appended so SetFocusInternal's
            // assertion holds. For a control inside the chain, the tail of the chain already ends
            // with the root control. Example: chain [Button, Panel, Window, Root] with Panel not
            // focusable; SetFocus(Panel) finds index 1, skips to [Panel, Window, Root] and focuses
            // [Window, Root].
            if (focusedControlIndex == -1)
            {
                SetFocusInternal(
                    focusedControl
                    .GetEventBubbleControlsSelfSiblingsAndParents(false)
                    .Where(x => x.IsFocusable)
                    .Append(_rootControl).ToList());
            }
            else
            {
                // Skipping to controls to the right of it which should all be focusable
                SetFocusInternal(
                    _eventBubbleChain
                    .Skip(focusedControlIndex)
                    .Where(x => x.IsFocusable)
                    .ToList());
            }
        }

        /// <summary>
        /// Removes one control from the focus list and raises only its FocusLost. Unlike
        /// SetFocusInternal, it neither fires FocusChangeStream nor checks the re-entry guard.
        /// </summary>
        public void UnFocus(IMgControl control)
        {
            _focusedControls.RemoveWithConfirm(control);

            using (ProfileBlock.Start("Triggering Event FocusLost"))
            {
                _allControlEvents.TriggerFocusLost(control);
                control.TriggerFocusLost();
            }
        }

        /// <summary>
        /// Leaves only the root focused; every other focused control gets FocusLost.
        /// </summary>
        public void ClearFocus()
        {
            SetFocusInternal(new List<IMgControl>() { _rootControl });
        }

        /// <summary>
        /// Replaces the focus list, then raises FocusLost for controls dropped and FocusGained for
        /// controls added, each through the global events first and then the control. Example: old
        /// [A, B, Root] and new [C, B, Root] give FocusLost(A), FocusGained(C) and one
        /// FocusChangeStream notification. B and Root get nothing.
        /// </summary>
        void SetFocusInternal(List<IMgControl> focusedControls)
        {
            Assert.That(focusedControls.All(x => x.IsFocusable));
            Assert.That(focusedControls.Count > 0);
            Assert.IsEqual(focusedControls.Last(), _rootControl);

            // A focus handler that tries to change focus trips this assertion, because the flag is
            // still set.
            Assert.That(!_isSettingFocus, "Tried changing focus from within a synchronous Focus event handler");

            _isSettingFocus = true;

            try
            {
                // The old list is copied before clearing, since the diff needs both versions;
                // handlers already see the new list.
                var oldFocusedControls = _focusedControls.ToList();
                _focusedControls.Clear();
                _focusedControls.AddRange(focusedControls);

                bool anyModified = false;

                // Except is a set difference, so a control listed twice is handled once.
                foreach (var control in oldFocusedControls.Except(_focusedControls))
                {
                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called FocusLost for control '");
                        GetControlDebugDisplayValue(control, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    using (ProfileBlock.Start("Triggering Event FocusLost"))
                    {
                        _allControlEvents.TriggerFocusLost(control);
                        control.TriggerFocusLost();
                    }

                    anyModified = true;
                }

                foreach (var control in _focusedControls.Except(oldFocusedControls))
                {
                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called FocusGained for control '");
                        GetControlDebugDisplayValue(control, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    using (ProfileBlock.Start("Triggering Event FocusGained"))
                    {
                        _allControlEvents.TriggerFocusGained(control);
                        control.TriggerFocusGained();
                    }

                    anyModified = true;
                }

                // Setting the same focus again raises no stream notification.
                if (anyModified)
                {
                    _focusChanged.OnNext();
                }
            }
            finally
            {
                // The finally resets the guard even when a handler throws; the new list is already
                // installed by then.
                _isSettingFocus = false;
            }
        }

        /// <summary>
        /// Returns hits to the pool, skipping the root hit, which appears in every hit list and
        /// snapshot.
        /// </summary>
        void DespawnHits(IEnumerable<MgRaycastHit> hits)
        {
            foreach (var hit in hits)
            {
                // Since it is always added in both places, don't double despawn
                if (_rootRaycastHit != hit)
                {
                    _hitPool.Despawn(hit);
                }
            }
        }

        /// <summary>
        /// Rebuilds _allRaycastHits for a screen position in priority order: custom raycasters,
        /// then overlay canvases, then cameras, then the root hit.
        /// </summary>
        void UpdateAllRaycastHits(Vector2 screenPosition)
        {
            // Last frame's hits go back to the pool unless a mouse-down or click snapshot took
            // them; in that case the snapshot despawns them later.
            if (_shouldDespawnRaycasts)
            {
                DespawnHits(_allRaycastHits);
            }

            _shouldDespawnRaycasts = true;
            _allRaycastHits.Clear();

            Assert.That(_tempRaycastList.Count == 0);
            Assert.That(_tempRaycastList2.Count == 0);

            var raycasts = _tempRaycastList;

            using (ProfileBlock.Start("Raycasting custom bindings"))
            {
                // Do Custom Raycasting First so that it can take priority
                RaycastCustomBindings(screenPosition, raycasts);
            }

            using (ProfileBlock.Start("Raycasting canvases"))
            {
                RaycastRootCanvases(screenPosition, raycasts);
            }

            using (ProfileBlock.Start("Raycasting cameras"))
            {
                RaycastRootCameras(screenPosition, raycasts);
            }

            // Hits on disabled or destroyed controls are despawned at once; the rest keep the
            // raycasters' order.
            for (int i = 0; i < raycasts.Count; i++)
            {
                var raycast = raycasts[i];

                // Don't include raycasts of controls that haven't been set up yet
                // since they will break the event bubble chain
                if (IsValidRaycastHit(raycast))
                {
                    _allRaycastHits.Add(raycast);
                }
                else
                {
                    _hitPool.Despawn(raycast);
                }
            }

            // The root hit goes last, so TriggerRaycastEvent reaches it as the final candidate.
            _allRaycastHits.Add(_rootRaycastHit);
            _tempRaycastList.Clear();
            _tempRaycastList2.Clear();
        }

        /// <summary>
        /// Per-frame driver. Key and mouse state are sampled first, then raycasting and the bubble
        /// chain are rebuilt. After that come drag or hover, button transitions, wheel, keys, drag
        /// tick, drag status and debug state, so every event this frame sees the same hits and
        /// chain.
        /// </summary>
        public void Tick()
        {
            if (_isPaused.Value)
            {
                return;
            }

            PreviewSelection();

            // Move the current mouse info into the previous mouse info
            _previousMouseInfo = _currentMouseInfo;

            // Swap the key state so that we avoid array garbage allocations
            var tempKs = _previousKeyState;
            _previousKeyState = _currentKeyState;
            _currentKeyState = tempKs;

            // Update the contents of the current key state
            UpdateKeyState(_currentKeyState);

            // Set the current mouse position
            _currentMouseInfo = GetMouseInfo(_previousMouseInfo);

            // The first sample has nothing to diff against, so no raycasts or events happen until
            // the next Tick.
            if (_previousMouseInfo == null)
            {
                // Important to be able to call tick repeatedly in test situations
                return;
            }

            using (ProfileBlock.Start("Raycasting"))
            {
                UpdateAllRaycastHits(_currentMouseInfo.ScreenPosition);
            }

            Assert.That(_allRaycastHits.Count > 0);

            using (ProfileBlock.Start("Triggering Event MouseRaycast"))
            {
                // The previous top hit is kept only to detect a change of top control.
                _previousTopRaycastHit = _topRaycastHit;
                _topRaycastHit = TriggerRaycastEvent(_currentMouseInfo, _allRaycastHits);
            }

            using (ProfileBlock.Start("Updating EventBubbleChain"))
            {
                // Built from the top hit upward through its parent hits, so it ends with the
                // controls of the root hit.
                _eventBubbleChain.Clear();
                GetEventBubbleChain(_topRaycastHit, _eventBubbleChain);

                // Remove any destroyed controls
                _eventBubbleChain.RemoveAll(x => x.IsDestroyed);
            }

            // Every top hit must lead through ParentHit links to the root hit, or the chain would
            // miss the root control.
            Assert.That(GetRootParentHit(_topRaycastHit) == _rootRaycastHit,
                "Raycast hit parenting not set up correctly");

            if (_topRaycastHit.Control != _previousTopRaycastHit.Control && VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("USED RaycastEvent with control ");
                GetControlDebugDisplayValue(_topRaycastHit.Control, _stringBuilder);
            }

            // Note: Can't drag AND raise mouse over at the same time
            if (_currentDragInfo == null)
            {
                // A drag can only start from a held press. A drag started here suppresses hover
                // handling right below, in the same Tick.
                CheckForDragStart();
            }

            if (_currentDragInfo == null)
            {
                CheckForMouseEnterExit();
            }
            else
            {
                CheckForDragEnterExit();
            }

            // If mouse down process drag and any buttons released
            if (_previousMouseDownInfo != null)
            {
                // Only the button that started the press is watched for release; other buttons are
                // ignored until it is up.
                var button = _previousMouseDownInfo.Button;

                if (!_currentMouseInfo.ButtonState.IsDown(button))
                {
                    OnMouseUp(button);
                }
            }
            else
            {
                // New presses are looked for only while no press is held, and at most one per
                // Tick. If two buttons go down in the same frame, left beats right and right beats
                // middle. The other button is never reported as pressed, because it was already
                // down on the next frame.
                for (int i = 0; i < AllMouseButtons.Length; i++)
                {
                    var button = AllMouseButtons[i];

                    if (!_previousMouseInfo.ButtonState.IsDown(button) &&
                        _currentMouseInfo.ButtonState.IsDown(button))
                    {
                        OnMouseDown(button);
                        break;
                    }
                }
            }

            // Wheel and keys run after button handling, so they see any focus change made by a
            // mouse down this frame.
            CheckForMouseWheel();
            CheckForKeyEvents();

            if (_currentDragInfo != null)
            {
                using (ProfileBlock.Start("Triggering Event DragTick"))
                {
                    TriggerOnDragTick();
                }
            }

            // Assigned every Tick; the reactive property notifies subscribers only when the status
            // actually changes.
            _dragStatus.Value = CalculateDragStatus();

            // In debug builds the handler receives this frame's state while enabled, or nulls
            // while disabled, so it shows nothing then.
            if (Debug.isDebugBuild && _debuggingHandler != null)
            {
                using (ProfileBlock.Start("Updating Debugging"))
                {
                    if (_debuggingHandler.IsEnabled)
                    {
                        _debuggingHandler.SetTopRaycastHit(_topRaycastHit);
                        _debuggingHandler.SetControl(MgDebuggingEventTypes.Raycast, _topRaycastHit.Control);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.Focus, _focusedControls.FirstOrDefault());

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.DragOver,
                            _currentDragInfo == null ? null : _currentDragInfo.CurrentDragDest);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.MouseOver,
                            _currentMouseOverInfo == null ? null : _currentMouseOverInfo.MouseOverControl);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.MouseDown,
                            _previousMouseDownInfo == null ? null : _previousMouseDownInfo.UsedControl);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.DragStart,
                            _currentDragInfo == null ? null : _currentDragInfo.DragSource);
                    }
                    else
                    {
                        _debuggingHandler.SetTopRaycastHit(null);
                        _debuggingHandler.SetControl(MgDebuggingEventTypes.Raycast, null);
                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.Focus, null);
                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.DragOver,
                            null);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.MouseOver,
                            null);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.MouseDown,
                            null);

                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.DragStart,
                            null);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the drag's accept method to a status. Example: with DragEnterAccept the status is
        /// DraggingReject until some destination uses drag enter, then DraggingAccept.
        /// </summary>
        MgDragStatus CalculateDragStatus()
        {
            if (_currentDragInfo == null)
            {
                return MgDragStatus.NotDragging;
            }

            switch (_currentDragInfo.AcceptMethod)
            {
                case MgDragAcceptMethods.AlwaysAccept:
                {
                    return MgDragStatus.DraggingAccept;
                }
                case MgDragAcceptMethods.AlwaysReject:
                {
                    return MgDragStatus.DraggingReject;
                }
                case MgDragAcceptMethods.Silent:
                {
                    return MgDragStatus.Dragging;
                }
                case MgDragAcceptMethods.DragEnterAccept:
                {
                    if (!_currentDragInfo.CurrentDestWasUsed)
                    {
                        return MgDragStatus.DraggingReject;
                    }

                    return MgDragStatus.DraggingAccept;
                }
            }

            // Reached only for an accept method that none of the cases covers.
            throw Assert.CreateException();
        }

        /// <summary>
        /// Polls Unity's input for every key in AllKeys and writes the result into the given state.
        /// </summary>
        public void UpdateKeyState(MgKeyState keyState)
        {
            for (int i = 0; i < AllKeys.Length; i++)
            {
                var key = AllKeys[i];
                keyState[key] = UnityEngine.Input.GetKey(key);
            }

            // Nothing else, because we get modifier keys from OnGui instead
        }

        /// <summary>
        /// Overload for hits: prints null for a missing hit, otherwise the hit's control.
        /// </summary>
        public static void GetControlDebugDisplayValue(MgRaycastHit hit, StringBuilder sb)
        {
            if (hit == null)
            {
                sb.Append("null");
            }
            else
            {
                GetControlDebugDisplayValue(hit.Control, sb);
            }
        }

        /// <summary>
        /// Writes the control's path followed by its type name in parentheses, or null for a
        /// missing or destroyed control.
        /// </summary>
        public static void GetControlDebugDisplayValue(IMgControl control, StringBuilder sb)
        {
            if (control == null || control.IsDestroyed)
            {
                sb.Append("null");
            }
            else
            {
                GetFullDebugPath(control, sb);
                sb.Append(" (");
                sb.Append(control.GetType().PrettyName());
                sb.Append(")");
            }
        }

        /// <summary>
        /// Builds the scene and transform path for MgMonoControl controls; any other control gets
        /// an empty path, so only its type name follows. Example: a control named Button under
        /// Panel under Canvas in scene Main gives Main/Canvas/Panel/Button.
        /// </summary>
        static void GetFullDebugPath(IMgControl control, StringBuilder sb)
        {
            if (control is MgMonoControl)
            {
                var monoControl = (MgMonoControl)control;

                // Parents are gathered from the nearest one upward and then written in reverse,
                // root first. The list comes from a pool and goes back to it.
                var parents = ListPool<string>.Instance.Spawn();
                Transform parentTrans = monoControl.transform.parent;
                while (parentTrans != null)
                {
                    if (parentTrans != null)
                    {
                        parents.Add(parentTrans.name);
                    }

                    parentTrans = parentTrans.parent;
                }

                sb.Append(monoControl.gameObject.scene.name);
                sb.Append("/");

                for (int i = parents.Count - 1; i >= 0; i--)
                {
                    sb.Append(parents[i]);
                    sb.Append("/");
                }

                sb.Append(monoControl.name);
                ListPool<string>.Instance.Despawn(parents);
            }
        }

        /// <summary>
        /// Appends the controls for a hit, then recurses into its parent hit. The buffer therefore
        /// runs from child to parent and finishes with the controls of the root hit.
        /// </summary>
        void GetEventBubbleChain(MgRaycastHit raycastHit, List<IMgControl> buffer)
        {
            raycastHit.Control.GetEventBubbleControlsSelfSiblingsAndParents(true, buffer);

            if (raycastHit.ParentHit != null)
            {
                GetEventBubbleChain(raycastHit.ParentHit, buffer);
            }
        }

        /// <summary>
        /// Follows ParentHit links until a hit has none; Tick uses it to check that the top hit
        /// chains up to the root hit.
        /// </summary>
        MgRaycastHit GetRootParentHit(MgRaycastHit hit)
        {
            if (hit.ParentHit == null)
            {
                return hit;
            }

            return GetRootParentHit(hit.ParentHit);
        }

        /// <summary>
        /// Offers a click to each enabled control in the bubble chain, child first, and stops at
        /// the first control that uses it.
        /// </summary>
        bool TriggerMouseClickEvent(MgMouseClickArgs args)
        {
            Assert.That(!args.IsUsed);

            if (Debug.isDebugBuild)
            {
                // In a debug build, a click with Ctrl and the middle button logs the whole event
                // bubble chain, one control per line.
                if (_keyModifiers.IsControlDown && args.Button == MouseButtons.Middle)
                {
                    _stringBuilder.Clear();
                    _stringBuilder.Append("Full Event Bubble Chain:   \n");

                    for (int i = 0; i < _eventBubbleChain.Count; i++)
                    {
                        var control = _eventBubbleChain[i];
                        GetControlDebugDisplayValue(control, _stringBuilder);

                        if (i + 1 < _eventBubbleChain.Count)
                        {
                            _stringBuilder.Append(Environment.NewLine);
                            _stringBuilder.Append("   ");
                        }
                    }

                    Log.Info(_stringBuilder.ToString());
                }
            }

            foreach (var bubbleControl in args.EventBubbleChain)
            {
                // If a control clicks a control and disables itself, the new control
                // will be the next item in the list
                if (bubbleControl.IsEnabled)
                {
                    args.Control = bubbleControl;

                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called MouseClick for control '");
                        GetControlDebugDisplayValue(bubbleControl, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    // The single | makes both the global handler and the control handler run, even
                    // when the first one already used the event.
                    if (_allControlEvents.TriggerMouseClick(args)
                        | bubbleControl.TriggerMouseClick(args))
                    {
                        return true;
                    }
                }
            }

            Assert.That(!args.IsUsed);

            return false;
        }

        /// <summary>
        /// Mouse down bubbles the same way as click: enabled controls only, child first, global and
        /// control handlers both run, and the first use wins.
        /// </summary>
        bool TriggerMouseDown(MgMouseDownArgs args)
        {
            Assert.That(!args.IsUsed);

            foreach (var bubbleControl in args.EventBubbleChain)
            {
                if (bubbleControl.IsEnabled)
                {
                    args.Control = bubbleControl;
                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called MouseDown for control '");
                        GetControlDebugDisplayValue(bubbleControl, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    if (_allControlEvents.TriggerMouseDown(args)
                        | bubbleControl.TriggerMouseDown(args))
                    {
                        return true;
                    }
                }
            }

            Assert.That(!args.IsUsed);

            return false;
        }

        /// <summary>
        /// Double click bubbles like click. OnMouseUp only calls this when the previous click was
        /// on the same top control and within the double-click interval.
        /// </summary>
        bool TriggerMouseDoubleClickEvent(MgMouseClickArgs args)
        {
            Assert.That(!args.IsUsed);

            foreach (var bubbleControl in args.EventBubbleChain)
            {
                if (bubbleControl.IsEnabled)
                {
                    args.Control = bubbleControl;
                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called MouseDoubleClick for control '");
                        GetControlDebugDisplayValue(bubbleControl, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    if (_allControlEvents.TriggerMouseDoubleClick(args)
                        | bubbleControl.TriggerMouseDoubleClick(args))
                    {
                        return true;
                    }
                }
            }

            Assert.That(!args.IsUsed);
            return false;
        }

        /// <summary>
        /// Finishes a drag on mouse up. It exits the current destination, offers the drop along the
        /// current bubble chain, records the result, raises DragEnd and clears the drag.
        /// </summary>
        void OnDragEnded()
        {
            Assert.IsNull(_currentMouseOverInfo);
            Assert.IsNotNull(_currentDragInfo);
            Assert.IsNotNull(_previousMouseDownInfo);

            // A destination is only ever set together with CurrentDestWasUsed, which this
            // assertion checks.
            if (_currentDragInfo.CurrentDragDest != null)
            {
                Assert.That(_currentDragInfo.CurrentDestWasUsed);
            }

            // Drop events only get triggered for the drag destination
            // DragEnd events are triggered for the drag source as well
            if (_currentDragInfo.CurrentDestWasUsed)
            {
                // DragExit clears both destination fields, which is why the assertion below
                // expects them cleared before the drop.
                using (ProfileBlock.Start("Triggering Event DragExit"))
                {
                    TriggerDragExitEvent();
                }
            }

            // Built after the exit, so the destination passed in is already null;
            // TriggerDragDropEvent sets DragDest for each candidate control.
            var dropArgs = new MgDragDropArgs(
                _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                _currentMouseInfo, this, _currentDragInfo.Button,
                _previousMouseDownInfo.TopRaycastHit, _dragData,
                _currentDragInfo.DragSource, _currentDragInfo.CurrentDragDest,
                _keyModifiers);

            Assert.That(!_currentDragInfo.CurrentDestWasUsed);

            bool dropWasUsed;

            using (ProfileBlock.Start("Triggering Event DragDrop"))
            {
                dropWasUsed = TriggerDragDropEvent(dropArgs);
            }

            // Note that we shouldn't clear the drag args potentially, but we still
            // should fire off the drop events with a null drag dest
            if (dropWasUsed)
            {
                if (VerboseLogging)
                {
                    _stringBuilder.Clear();
                    _stringBuilder.Append("USED DragDrop with drag control ");
                    GetControlDebugDisplayValue(dropArgs.DragSource, _stringBuilder);
                    _stringBuilder.Append(" and drop control ");
                    GetControlDebugDisplayValue(dropArgs.DragDest, _stringBuilder);
                }

                if (Debug.isDebugBuild)
                {
                    if (_debuggingHandler != null)
                    {
                        _debuggingHandler.SetControl(
                            MgDebuggingEventTypes.DragDrop,
                            dropArgs.DragDest);
                    }
                }

                // User might change drop target so just take the value from the args
                _currentDragInfo.CurrentDragDest = dropArgs.DragDest;
                _currentDragInfo.CurrentDestWasUsed = true;
            }
            else
            {
                // No control used the drop, so DragEnd will report no destination.
                _currentDragInfo.CurrentDragDest = null;
                _currentDragInfo.CurrentDestWasUsed = false;
            }

            using (ProfileBlock.Start("Triggering Event DragEnd"))
            {
                TriggerDragEndEvent();
            }

            // Clearing both returns Tick to hover handling on the next frame.
            _currentDragInfo = null;
            _dragData = null;
        }

        /// <summary>
        /// Drag and hover are exclusive, so a drag may only begin when no mouse-over is active and
        /// no drag is running.
        /// </summary>
        void OnDragStarted(
            IMgControl usedControl, MgRaycastHit startHit, MouseButtons button, MgDragAcceptMethods acceptMethod)
        {
            Assert.IsNull(_currentDragInfo);
            Assert.IsNull(_currentMouseOverInfo);

            _currentDragInfo = new MouseDragInfo(usedControl, startHit, button, acceptMethod);
        }

        /// <summary>
        /// Clears the hover before raising MouseExit, so exit handlers already see no mouse-over
        /// control.
        /// </summary>
        public void TriggerMouseExitForCurrentMouseEnterControl()
        {
            Assert.IsNotNull(_currentMouseOverInfo);
            Assert.IsNotNull(_currentMouseOverInfo.MouseOverControl);

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Triggered MouseExit for control '");
                GetControlDebugDisplayValue(_currentMouseOverInfo.MouseOverControl, _stringBuilder);
                _stringBuilder.Append("'");
            }

            var exitArgs = new MgMouseExitArgs(
                _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                _currentMouseInfo, this, _keyModifiers);

            exitArgs.Control = _currentMouseOverInfo.MouseOverControl;

            _currentMouseOverInfo = null;

            TriggerMouseExitEvent(exitArgs);
        }

        /// <summary>
        /// Runs when a mouse enter is used. It records the new hover control first, then raises
        /// MouseExit for the old one, so exit handlers already see the new hover in place.
        /// </summary>
        internal void OnMouseEventUsed(MgMouseEnterArgs enterArgs)
        {
            var oldMouseOverInfo = _currentMouseOverInfo;

            _currentMouseOverInfo = new MouseOverInfo()
            {
                MouseOverControl = enterArgs.Control
            };

            // The exit args reuse the hits, chain and mouse of the enter args that replaced this
            // hover.
            if (oldMouseOverInfo != null)
            {
                var exitArgs = new MgMouseExitArgs(
                    enterArgs.TopRaycastHit, enterArgs.AllRaycastHits, enterArgs.EventBubbleChain,
                    enterArgs.Mouse, this, _keyModifiers);

                exitArgs.Control = oldMouseOverInfo.MouseOverControl;

                using (ProfileBlock.Start("Triggering Event MouseExit"))
                {
                    TriggerMouseExitEvent(exitArgs);
                }
            }

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("USED MouseEnter with control ");
                GetControlDebugDisplayValue(enterArgs.Control, _stringBuilder);
            }
        }

        /// <summary>
        /// Runs when a drag enter is used. It exits the previous destination if one was active,
        /// then stores the new one and marks it used.
        /// </summary>
        internal void OnMouseEventUsed(MgDragEnterArgs args)
        {
            Assert.IsNotNull(_currentDragInfo);

            if (_currentDragInfo.CurrentDestWasUsed)
            {
                using (ProfileBlock.Start("Triggering Event DragExit"))
                {
                    TriggerDragExitEvent();
                }
            }

            Assert.That(!_currentDragInfo.CurrentDestWasUsed);
            _currentDragInfo.CurrentDragDest = args.DragDest;
            _currentDragInfo.CurrentDestWasUsed = true;

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("USED DragEnter with drag control ");
                GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                _stringBuilder.Append(" and drop control ");
                GetControlDebugDisplayValue(args.DragDest, _stringBuilder);
            }
        }

        /// <summary>
        /// A used drag start ends any hover, closes a press that a control used with MouseUp, and
        /// stores the drag data.
        /// </summary>
        internal void OnMouseEventUsed(MgDragStartArgs args, object dragData)
        {
            OnUsedArgForDragStart(args.DragSource, args.Button, args.Mouse, dragData);

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("USED DragStart with control ");
                GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
            }
        }

        /// <summary>
        /// Only a mouse down used for dragging starts drag bookkeeping here; other use types are
        /// only described in the debug text.
        /// </summary>
        internal void OnMouseEventUsed(MgMouseDownArgs args, MgMouseDownArgs.UseTypes useType, object dragData)
        {
            if (useType == MgMouseDownArgs.UseTypes.ForDrag)
            {
                OnUsedArgForDragStart(args.Control, args.Button, args.Mouse, dragData);
            }

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("USED MouseDown (");
                GetControlDebugDisplayValue(args.Control, _stringBuilder);
                _stringBuilder.Append(") with control ");
                _stringBuilder.Append(useType);
            }
        }

        /// <summary>
        /// Prepares for a drag by ending the hover. OnMouseUp skips MouseUp during a drag, so a
        /// press that a control used gets its MouseUp here instead.
        /// </summary>
        void OnUsedArgForDragStart(IMgControl control, MouseButtons button, MgMouseInfo mouseInfo, object dragData)
        {
            if (_currentMouseOverInfo != null)
            {
                var exitArgs = new MgMouseExitArgs(
                    _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                    mouseInfo, this, _keyModifiers);

                exitArgs.Control = _currentMouseOverInfo.MouseOverControl;

                _currentMouseOverInfo = null;

                using (ProfileBlock.Start("Triggering Event MouseExit"))
                {
                    TriggerMouseExitEvent(exitArgs);
                }
            }

            // If this control captured the mouse down event, then that means we won't get the OnMouseUP
            // event, so trigger it here
            if (_previousMouseDownInfo != null && _previousMouseDownInfo.WasUsed)
            {
                var upArgs = new MgMouseUpArgs(
                    _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                    mouseInfo, this, button,
                    _previousMouseDownInfo.TopRaycastHit, _keyModifiers);

                upArgs.Control = _previousMouseDownInfo.UsedControl;

                using (ProfileBlock.Start("Triggering Event MouseUp"))
                {
                    TriggerMouseUpEvent(upArgs);
                }
            }

            // Kept for the drag args until OnDragEnded clears it.
            _dragData = dragData;
        }

        /// <summary>
        /// Handles a new press. Focus moves to the focusable controls under the mouse, MouseDown is
        /// offered along the bubble chain, and a snapshot of the press is stored, including the
        /// control that used it when there is one.
        /// </summary>
        void OnMouseDown(MouseButtons button)
        {
            Assert.IsNull(_previousMouseDownInfo);

            // Focus changes before the MouseDown handlers run, so they already see it. Controls
            // destroyed by handlers earlier in this Tick are filtered out.
            SetFocusInternal(
                _eventBubbleChain.Where(x => !x.IsDestroyed && x.IsFocusable).ToList());

            var args = new MgMouseDownArgs(
                _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                _currentMouseInfo, this, button, null, _keyModifiers);

            // This frame's hits now belong to the snapshot below, so the next raycast pass must
            // not despawn them.
            Assert.That(_shouldDespawnRaycasts);
            _shouldDespawnRaycasts = false;

            bool eventUsed;

            using (ProfileBlock.Start("Triggering Event MouseDown"))
            {
                eventUsed = TriggerMouseDown(args);
            }

            if (eventUsed)
            {
                Assert.That(args.IsUsed);

                if (VerboseLogging)
                {
                    _stringBuilder.Clear();
                    _stringBuilder.Append("USED MouseDown with control ");
                    GetControlDebugDisplayValue(args.Control, _stringBuilder);
                }

                // The hit and chain lists are copied, so the snapshot keeps this frame's view
                // after later Ticks refill the live lists.
                _previousMouseDownInfo = new MouseDownInfo(
                    button, _currentMouseInfo, _topRaycastHit,
                    _readOnlyAllRaycastHits.ToList().AsReadOnly(),
                    _readOnlyEventBubbleChain.ToList().AsReadOnly(),
                    true, args.Control, Time.realtimeSinceStartup);

                // A mouse down used for dragging starts the drag right away, without waiting for
                // the drag distance.
                if (args.UseMethod == MgMouseDownArgs.UseTypes.ForDrag)
                {
                    OnDragStarted(args.Control, _topRaycastHit, button, args.DragAcceptMethod);
                }
            }
            else
            {
                // An unused press still gets a snapshot, so its release and the drag distance can
                // be tracked; its UsedControl is null.
                _previousMouseDownInfo = new MouseDownInfo(
                    button, _currentMouseInfo, _topRaycastHit,
                    _readOnlyAllRaycastHits.ToList().AsReadOnly(),
                    _readOnlyEventBubbleChain.ToList().AsReadOnly(),
                    false, null, Time.realtimeSinceStartup);
            }
        }

        /// <summary>
        /// MouseUp goes only to the control in the args and never along the chain; the global
        /// handler runs first.
        /// </summary>
        void TriggerMouseUpEvent(MgMouseUpArgs args)
        {
            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called MouseUp for control '");
                GetControlDebugDisplayValue(args.Control, _stringBuilder);
                _stringBuilder.Append("'");
            }

            _allControlEvents.TriggerMouseUp(args);

            // Note that the requested control could be destroyed in event handler - so
            // check here
            if (!args.Control.IsDestroyed)
            {
                args.Control.TriggerMouseUp(args);
            }
        }

        /// <summary>
        /// Lets callers end the current drag destination; TriggerDragExitEvent asserts that a
        /// destination is in use.
        /// </summary>
        public void ForceExitCurrentDragEnter()
        {
            Assert.IsNotNull(_currentDragInfo);
            using (ProfileBlock.Start("Triggering Event DragExit"))
            {
                TriggerDragExitEvent();
            }
        }

        /// <summary>
        /// Handles the release of the held button. It ends a running drag, sends MouseUp to a
        /// control that used the press and checks for a double click. If that does not apply, it
        /// fires a click, then drops the press snapshot.
        /// </summary>
        void OnMouseUp(MouseButtons button)
        {
            Assert.IsNotNull(_previousMouseDownInfo);
            Assert.That(_previousMouseDownInfo.Button == button);

            if (_previousMouseClickInfo != null && _previousMouseClickInfo.Button != button)
            {
                // Double clicks only work if they take place with the same mouse button
                ClearPreviousMouseClickInfo();

                Assert.IsNull(_previousMouseClickInfo);
            }

            Assert.IsNotNull(_topRaycastHit);

            bool wasDrag = false;

            // A running drag ends before any click logic, and wasDrag then blocks both click and
            // double click.
            if (_currentDragInfo != null)
            {
                Assert.IsNotNull(_previousMouseDownInfo);
                Assert.IsEqual(_currentDragInfo.Button, button);

                OnDragEnded();
                wasDrag = true;
            }

            if (Debug.isDebugBuild)
            {
                // In a debug build, releasing the middle button with Alt held logs every raycast
                // hit, one per line.
                if (_keyModifiers.IsAltDown && button == MouseButtons.Middle)
                {
                    // A nice way to debug raycast issues
                    _stringBuilder.Clear();
                    _stringBuilder.Append("Raycast Hits: \n   ");

                    for (int i = 0; i < _allRaycastHits.Count; i++)
                    {
                        var hit = _allRaycastHits[i];
                        GetControlDebugDisplayValue(hit.Control, _stringBuilder);

                        if (i + 1 < _allRaycastHits.Count)
                        {
                            _stringBuilder.Append(Environment.NewLine);
                            _stringBuilder.Append("   ");
                        }
                    }

                    Log.Info(_stringBuilder.ToString());
                }
            }

            if (_previousMouseDownInfo != null)
            {
                // For a drag, OnUsedArgForDragStart is the path that sends MouseUp, so it is
                // skipped here.
                if (_previousMouseDownInfo.WasUsed && !wasDrag)
                {
                    var args = new MgMouseUpArgs(
                        _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                        _currentMouseInfo, this, button,
                        _previousMouseDownInfo.TopRaycastHit, _keyModifiers);

                    args.Control = _previousMouseDownInfo.UsedControl;

                    using (ProfileBlock.Start("Triggering Event MouseUp"))
                    {
                        TriggerMouseUpEvent(args);
                    }
                }

                Assert.That(_previousMouseClickInfo == null || _previousMouseClickInfo.Button == button);

                bool clickUsed = false;

                // A double click needs the same button, no drag, the same top control as the
                // previous click, and a gap under DoubleClickIntervalMin seconds. Example: with
                // 0.3, a click recorded at 5.0 and this release at 5.2 give 0.2 < 0.3, so a double
                // click is offered.
                if (_previousMouseClickInfo != null && !wasDrag
                    && _previousMouseClickInfo.TopRaycastHit.Control == _topRaycastHit.Control
                    && Time.realtimeSinceStartup - _previousMouseClickInfo.Time < _settings.DoubleClickIntervalMin)
                {
                    var clickArgs = new MgMouseClickArgs(
                        _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                        _currentMouseInfo, this, button, null, _keyModifiers);

                    bool wasDoubleClicked;

                    using (ProfileBlock.Start("Triggering Event MouseDoubleClick"))
                    {
                        wasDoubleClicked = TriggerMouseDoubleClickEvent(clickArgs);
                    }

                    if (wasDoubleClicked)
                    {
                        if (Debug.isDebugBuild)
                        {
                            if (_debuggingHandler != null)
                            {
                                _debuggingHandler.SetControl(
                                    MgDebuggingEventTypes.MouseDoubleClick,
                                    clickArgs.Control);
                            }
                        }

                        clickUsed = true;
                    }
                }

                // The previous click is always dropped here. A used double click records no new
                // click, so a third quick click starts over instead of forming another double
                // click.
                ClearPreviousMouseClickInfo();
                Assert.IsNull(_previousMouseClickInfo);

                // Mouse up behaves differently than mouse click
                // If the user holds down on something and then drags off of that, the OnMouseUp
                // event is still sent to the original source, but the OnMouseClick event
                // goes elsewhere
                // Also, clicks are not registered if the user drags at all
                if (!clickUsed && !wasDrag && _previousMouseDownInfo.TopRaycastHit.Control == _topRaycastHit.Control)
                {
                    var args = new MgMouseClickArgs(
                        _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                        _currentMouseInfo, this, button, null, _keyModifiers);

                    // The click snapshot below takes this frame's hits, so they must survive the
                    // next raycast pass.
                    Assert.That(_shouldDespawnRaycasts);
                    _shouldDespawnRaycasts = false;

                    using (ProfileBlock.Start("Triggering Event MouseClick"))
                    {
                        if (TriggerMouseClickEvent(args))
                        {
                            if (VerboseLogging)
                            {
                                _stringBuilder.Clear();
                                _stringBuilder.Append("USED MouseClick with control ");
                                GetControlDebugDisplayValue(args.Control, _stringBuilder);
                            }

                            if (Debug.isDebugBuild)
                            {
                                if (_debuggingHandler != null)
                                {
                                    _debuggingHandler.SetControl(
                                        MgDebuggingEventTypes.MouseClick,
                                        args.Control);
                                }
                            }

                            // Records the time and the top control that the next release compares
                            // against for a double click.
                            _previousMouseClickInfo = new MouseDownInfo(
                                button, _currentMouseInfo, _topRaycastHit,
                                _readOnlyAllRaycastHits.ToList().AsReadOnly(),
                                _readOnlyEventBubbleChain,
                                true, args.Control, Time.realtimeSinceStartup);
                        }
                        else
                        {
                            _previousMouseClickInfo = new MouseDownInfo(
                                button, _currentMouseInfo, _topRaycastHit,
                                _readOnlyAllRaycastHits.ToList().AsReadOnly(), _readOnlyEventBubbleChain,
                                false, null, Time.realtimeSinceStartup);
                        }
                    }
                }
            }

            // Despawns the hits of the press snapshot, which the raycast pass skipped when the
            // press began.
            ClearPreviousMouseDownInfo();
            Assert.IsNull(_previousMouseDownInfo);
        }

        /// <summary>
        /// The hits go back to the pool once; the field is nulled right after, so they are never
        /// despawned twice.
        /// </summary>
        void ClearPreviousMouseDownInfo()
        {
            if (_previousMouseDownInfo != null)
            {
                DespawnHits(_previousMouseDownInfo.AllRaycastHits);
                _previousMouseDownInfo = null;
            }
        }

        void ClearPreviousMouseClickInfo()
        {
            if (_previousMouseClickInfo != null)
            {
                DespawnHits(_previousMouseClickInfo.AllRaycastHits);
                _previousMouseClickInfo = null;
            }
        }

        /// <summary>
        /// Samples the provider and derives movement. Delta is zero on the first sample or when
        /// either position is invalid. Example: previous (100, 50) and current (110, 45), both
        /// valid, give delta (10, -5).
        /// </summary>
        MgMouseInfo GetMouseInfo(MgMouseInfo previousMouseInfo)
        {
            var mouseState = _mouseStateGetter.GetMouseState();

            Vector2 delta;
            Vector2 wheepDelta;

            if (previousMouseInfo == null)
            {
                delta = Vector2.zero;
                wheepDelta = mouseState.WheelDelta;
            }
            else
            {
                delta = Vector2.zero;

                if (mouseState.IsPositionValid && previousMouseInfo.IsPositionValid)
                {
                    delta = mouseState.ScreenPosition
                        - previousMouseInfo.ScreenPosition;
                }

                // The third value is the previous WheelPosition plus this sample's WheelDelta; on
                // the first sample it is the WheelDelta alone. Example: position (0, 3) and delta
                // (0, 1) pass (0, 4).
                wheepDelta = previousMouseInfo.WheelPosition + mouseState.WheelDelta;
            }

            return new MgMouseInfo(mouseState, delta, wheepDelta);
        }

        /// <summary>
        /// Compares the two key states for every key and raises KeyDown, KeyPress and KeyUp.
        /// Example: with KeyPressDelay 0.5 and KeyRepeatDelay 0.05, take a key pressed at t=10
        /// whose KeyDown goes unused. It gets a KeyPress at 10, another on the first Tick after
        /// 10.5, then roughly one every 0.05 seconds while held.
        /// </summary>
        void CheckForKeyEvents()
        {
            // Key transitions are detected by comparing the polled key states
            for (int i = 0; i < AllKeys.Length; i++)
            {
                var key = AllKeys[i];

                bool prev = _previousKeyState[key];
                bool cur = _currentKeyState[key];

                // On the down edge KeyDown is offered to the focused controls first; only an
                // unused KeyDown produces the first KeyPress.
                if (cur && !prev)
                {
                    // Key Down
                    var keyDownArgs = new MgKeyDownArgs(
                        _currentKeyState, _previousKeyState, key,
                        GetKeyCharacter(key), _keyModifiers);

                    bool keyDownUsed;

                    using (ProfileBlock.Start("Triggering Event Keydown"))
                    {
                        keyDownUsed = TriggerKeyDownEvent(keyDownArgs);
                    }

                    // A used KeyDown suppresses KeyPress and repeats for that key until it is
                    // released.
                    if (keyDownUsed)
                    {
                        // Don't give the KeyPress event for this key
                        _usedKeyDowns.Add(key, keyDownArgs.Control);
                    }
                    else
                    {
                        using (ProfileBlock.Start("Triggering Event Keypress"))
                        {
                            TriggerKeyPressEvent(key);
                        }

                        // The first repeat waits KeyPressDelay; later repeats use KeyRepeatDelay
                        // below.
                        _nextKeyPressTime[key] = Time.realtimeSinceStartup + _settings.KeyPressDelay;
                    }
                }

                // Held keys repeat only after their next press time, and only if their KeyDown was
                // not used.
                if (prev && cur && Time.realtimeSinceStartup > _nextKeyPressTime[key]
                    && !_usedKeyDowns.ContainsKey(key))
                {
                    // Key is being held
                    using (ProfileBlock.Start("Triggering Event Keypress"))
                    {
                        TriggerKeyPressEvent(key);
                    }

                    _nextKeyPressTime[key] = Time.realtimeSinceStartup + _settings.KeyRepeatDelay;
                }

                if (prev && !cur)
                {
                    // Key Up

                    IMgControl downUsedControl;

                    // A key whose KeyDown was used sends KeyUp to that control. Otherwise
                    // downUsedControl stays null and only the global KeyUp handlers run.
                    if (_usedKeyDowns.TryGetValue(key, out downUsedControl))
                    {
                        _usedKeyDowns.RemoveWithConfirm(key);

                        using (ProfileBlock.Start("Triggering Event KeyUp"))
                        {
                            TriggerKeyUpEvent(key, downUsedControl);
                        }
                    }
                    else
                    {
                        using (ProfileBlock.Start("Triggering Event KeyUp"))
                        {
                            TriggerKeyUpEvent(key, downUsedControl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// KeyUp targets one control rather than the focus list. The global handlers always run;
        /// the control's own handlers and the control-event hook run only when the control is
        /// present and not destroyed.
        /// </summary>
        void TriggerKeyUpEvent(KeyCode curKey, IMgControl downUsedControl)
        {
            var args = new MgKeyUpArgs(
                _currentKeyState, _previousKeyState, curKey,
                GetKeyCharacter(curKey), _keyModifiers);

            args.Control = downUsedControl;

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called KeyUp for key press '");
                _stringBuilder.Append(GetKeyDebugValue(args));
                _stringBuilder.Append("' and control '");
                GetControlDebugDisplayValue(args.Control, _stringBuilder);
                _stringBuilder.Append("'");
            }

            _allControlEvents.TriggerKeyUp(args);

            if (args.Control != null && !args.Control.IsDestroyed)
            {
                args.Control.TriggerKeyUp(args);
                RaiseKeyOnControlEvents(new MgKeyUpEventArgs(), MgControlEventsEnum.KeyUp, args, null);
            }
        }

        /// <summary>
        /// Offers a key press to each focused control, innermost first and ending at the root, and
        /// stops at the first use. The character comes from the current shift and caps lock state.
        /// </summary>
        bool TriggerKeyPressEvent(KeyCode curKey)
        {
            var args = new MgKeyPressArgs(
                _currentKeyState, _previousKeyState, curKey,
                GetKeyCharacter(curKey), _keyModifiers);

            // Use temp list because it may change controls with focus during the iteration
            _focusControlsTempList.Clear();
            _focusControlsTempList.AddRange(_focusedControls);

            foreach (var control in _focusControlsTempList)
            {
                args.Control = control;

                if (VerboseLogging)
                {
                    _stringBuilder.Clear();
                    _stringBuilder.Append("Called KeyPress for key press '");
                    _stringBuilder.Append(GetKeyDebugValue(args));
                    _stringBuilder.Append("' and control '");
                    GetControlDebugDisplayValue(control, _stringBuilder);
                    _stringBuilder.Append("'");
                }

                // The | runs both the global and the control handler; the || then calls
                // RaiseKeyOnControlEvents only when neither of them used the press.
                if (_allControlEvents.TriggerKeyPress(args)
                    | control.TriggerKeyPress(args)
                    || RaiseKeyOnControlEvents(new MgKeyPressEventArgs(), MgControlEventsEnum.KeyPress, args, args.Use))
                {
                    return true;
                }
            }

            Assert.That(!args.IsUsed);
            return false;
        }

        /// <summary>
        /// KeyDown uses the same focus-list walk and the same stopping rule as KeyPress.
        /// </summary>
        bool TriggerKeyDownEvent(MgKeyDownArgs args)
        {
            // Use temp list because it may change controls with focus during the iteration
            _focusControlsTempList.Clear();
            _focusControlsTempList.AddRange(_focusedControls);

            foreach (var control in _focusControlsTempList)
            {
                args.Control = control;

                if (VerboseLogging)
                {
                    _stringBuilder.Clear();
                    _stringBuilder.Append("Called KeyDown for key '");
                    _stringBuilder.Append(GetKeyDebugValue(args));
                    _stringBuilder.Append("' and control '");
                    GetControlDebugDisplayValue(control, _stringBuilder);
                    _stringBuilder.Append("'");
                }

                if (_allControlEvents.TriggerKeyDown(args) | control.TriggerKeyDown(args)
                    || RaiseKeyOnControlEvents(new MgKeyDownEventArgs(), MgControlEventsEnum.KeyDown, args, args.Use))
                {
                    return true;
                }
            }

            Assert.That(!args.IsUsed);
            return false;
        }

        /// <summary>
        /// Joins the held modifiers and the character with +; control and shift with 'a' give
        /// control+shift+a.
        /// </summary>
        string GetKeyDebugValue(MgKeyArgsBase args)
        {
            var sb = new StringBuilder();

            if (args.IsControlDown)
            {
                sb.Append("control");
            }

            if (args.IsAltDown)
            {
                if (sb.Length > 0)
                {
                    sb.Append("+");
                }

                sb.Append("alt");
            }

            if (args.IsShiftDown)
            {
                if (sb.Length > 0)
                {
                    sb.Append("+");
                }

                sb.Append("shift");
            }

            if (sb.Length > 0)
            {
                sb.Append("+");
            }

            sb.Append(args.Character);
            return sb.ToString();
        }

        /// <summary>
        /// Picks the table for the current shift and caps lock state. A key missing from that table
        /// yields '\0', the default char that TryGetValue leaves.
        /// </summary>
        public char GetKeyCharacter(KeyCode keyCode)
        {
            char c;

            if (IsShiftDown && IsCapsLockOn)
            {
                CharactersShiftedLocked.TryGetValue(keyCode, out c);
            }
            else if (IsShiftDown && !IsCapsLockOn)
            {
                CharactersShiftedUnlocked.TryGetValue(keyCode, out c);
            }
            else if (!IsShiftDown && IsCapsLockOn)
            {
                CharactersUnshiftedLocked.TryGetValue(keyCode, out c);
            }
            else
            {
                // !IsShiftDown && !IsCapsLockOn)
                CharactersUnshiftedUnlocked.TryGetValue(keyCode, out c);
            }

            return c;
        }

        /// <summary>
        /// Picks the hit that receives the mouse this frame by walking the hits in priority order.
        /// If a global raycast handler uses a hit, it decides; otherwise a control with
        /// UseRaycastEvent takes its own hit without any handler call. Failing both, the control's
        /// own raycast handler may use it. A used hit returns args.UsedHit, which may differ from
        /// the candidate.
        /// </summary>
        MgRaycastHit TriggerRaycastEvent(MgMouseInfo mouseInfo, IEnumerable<MgRaycastHit> raycastHits)
        {
            // Note: raycastHits is assumed to be ordered by priority
            foreach (var raycastHit in raycastHits)
            {
                if (_rootRaycastHit == raycastHit)
                {
                    // The root is always last in the list
                    return raycastHit;
                }

                var args = new MgMouseRaycastArgs(raycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                    mouseInfo, this, _keyModifiers);

                args.Control = raycastHit.Control;

                if (_allControlEvents.TriggerMouseRaycast(args))
                {
                    return args.UsedHit;
                }

                if (!raycastHit.Control.IsDestroyed && raycastHit.Control.UseRaycastEvent)
                {
                    return raycastHit;
                }

                if (!raycastHit.Control.IsDestroyed && raycastHit.Control.TriggerMouseRaycast(args))
                {
                    return args.UsedHit;
                }
            }

            // Fallback to the root control
            return _rootRaycastHit;
        }

        /// <summary>
        /// Raycasts through cameras that draw to the screen rather than to a render texture and
        /// that carry an ISubRaycaster component. Each one gets the viewport point and the root hit
        /// as parent.
        /// </summary>
        void RaycastRootCameras(Vector2 screenPos, List<MgRaycastHit> buffer)
        {
            for (int i = 0; i < _cameraRegistry.Cameras.Count; i++)
            {
                var cam = _cameraRegistry.Cameras[i];

                if (cam.targetTexture == null)
                {
                    var subRaycaster = cam.GetComponent<ISubRaycaster>();

                    if (subRaycaster != null)
                    {
                        // Viewport coordinates run from 0 to 1 across the camera's rect; for a
                        // full-screen camera at 1920x1080, screen (960, 540) becomes (0.5, 0.5).
                        // The cast drops z.
                        var viewportPosition = (Vector2)cam.ScreenToViewportPoint(screenPos);

                        subRaycaster.Raycast(
                            viewportPosition, null, null, null,
                            _rootRaycastHit, buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Raycasts each active, interactable screen-space overlay canvas that has an
        /// ISubRaycaster. It passes the position normalized to the screen and the root hit as
        /// parent.
        /// </summary>
        void RaycastRootCanvases(Vector2 screenPos, List<MgRaycastHit> buffer)
        {
            // Example: at 1920x1080, screen (960, 270) becomes (0.5, 0.25).
            var normalizedPos = new Vector2(
                screenPos.x / Screen.width, screenPos.y / Screen.height);

            for (int i = 0; i < _canvasRegistry.Canvases.Count; i++)
            {
                var canvas = _canvasRegistry.Canvases[i];

                if (canvas.IsActive
                    && canvas.IsInteractable
                    && canvas.Canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    var subRaycaster = canvas.TryGetComp<ISubRaycaster>();

                    // Null if no raycaster component was added
                    if (subRaycaster != null)
                    {
                        using (ProfileBlock.Start("Raycasting canvas '{0}'", canvas.name))
                        {
                            subRaycaster.Raycast(
                                normalizedPos, null, null, null, _rootRaycastHit, buffer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wheel events fire on every Tick with a nonzero wheel delta on either axis, and only
        /// while the mouse position is valid.
        /// </summary>
        void CheckForMouseWheel()
        {
            // Note that we need to do this for every frame that we have the wheel
            // up/down button held
            if (!Mathf.Approximately(_currentMouseInfo.WheelDelta.x, 0)
                || !Mathf.Approximately(_currentMouseInfo.WheelDelta.y, 0))
            {
                if (_currentMouseInfo.IsPositionValid)
                {
                    var args = new MgMouseWheelArgs(
                        _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                        _currentMouseInfo, this, null, _keyModifiers);

                    using (ProfileBlock.Start("Triggering Event MouseWheel"))
                    {
                        TriggerMouseWheelEvent(args);
                    }
                }
            }
        }

        /// <summary>
        /// Bubbles like mouse down: enabled controls child first, both handlers run, and the first
        /// use stops it.
        /// </summary>
        bool TriggerMouseWheelEvent(MgMouseWheelArgs args)
        {
            foreach (var bubbleControl in args.EventBubbleChain)
            {
                if (bubbleControl.IsEnabled)
                {
                    args.Control = bubbleControl;
                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called MouseWheel for control '");
                        GetControlDebugDisplayValue(bubbleControl, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    if (_allControlEvents.TriggerMouseWheel(args)
                        | bubbleControl.TriggerMouseWheel(args))
                    {
                        return true;
                    }
                }
            }
            Assert.That(!args.IsUsed);
            return false;
        }

        /// <summary>
        /// Offers drag start along the bubble chain of the press snapshot. DragSource is set to
        /// each candidate before its handlers run, so on success it names the control that used it.
        /// </summary>
        bool TriggerMouseDragStartEvent(MgDragStartArgs args)
        {
            Assert.IsNull(_currentDragInfo);

            foreach (var bubbleControl in args.EventBubbleChain)
            {
                if (bubbleControl.IsEnabled)
                {
                    args.DragSource = bubbleControl;

                    if (_allControlEvents.TriggerDragStart(args)
                        | bubbleControl.TriggerDragSourceStart(args))
                    {
                        return true;
                    }
                }
            }

            Assert.That(!args.IsUsed);
            return false;
        }

        /// <summary>
        /// Raises the per-frame drag tick to the global handlers, the source and the current
        /// destination.
        /// </summary>
        void TriggerOnDragTick()
        {
            Assert.IsNotNull(_previousMouseDownInfo);
            Assert.IsNotNull(_currentDragInfo);

            MgDragTickArgs args;

            // The first tick is built from the mouse-down snapshot, so handlers see where the drag
            // began; later ticks use the current frame.
            if (_currentDragInfo.IsFirstTick)
            {
                _currentDragInfo.IsFirstTick = false;

                // The first tick uses the state from when the mouse went down
                args = new MgDragTickArgs(
                    _previousMouseDownInfo.TopRaycastHit,
                    _previousMouseDownInfo.AllRaycastHits,
                    _previousMouseDownInfo.EventBubbleChain,
                    _previousMouseDownInfo.MouseInfo,
                    this,
                    _previousMouseDownInfo.Button,
                    _previousMouseDownInfo.TopRaycastHit, _dragData,
                    _currentDragInfo.DragSource, _currentDragInfo.CurrentDragDest,
                    _keyModifiers);
            }
            else
            {
                args = new MgDragTickArgs(
                    _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain, _currentMouseInfo,
                    this, _previousMouseDownInfo.Button,
                    _previousMouseDownInfo.TopRaycastHit, _dragData,
                    _currentDragInfo.DragSource, _currentDragInfo.CurrentDragDest,
                    _keyModifiers);
            }

            _allControlEvents.TriggerDragTick(args);

            if (args.DragSource != null)
            {
                args.DragSource.TriggerDragSourceTick(args);
            }

            if (args.DragDest != null)
            {
                args.DragDest.TriggerDragDestTick(args);
            }
        }

        /// <summary>
        /// Starts a drag when the held button has moved past DragStartDistance from the press
        /// point, or when a drag provider says so. Example: press at (100, 100) and mouse at (103,
        /// 104) give a distance of 5, so with a setting of 4 the drag start is offered.
        /// </summary>
        void CheckForDragStart()
        {
            Assert.IsNull(_currentDragInfo);

            if (_previousMouseDownInfo == null)
            {
                return;
            }

            // A drag provider, when one overrides it, tells when the drag starts.
            if (_currentMouseInfo.ButtonState.IsDown(_previousMouseDownInfo.Button)
                && (_dragProvider != null ? _dragProvider.GetDragShouldStart()
                    : (_previousMouseDownInfo.ScreenPosition - _currentMouseInfo.ScreenPosition).magnitude
                > _settings.DragStartDistance))
            {
                // Args come from the press snapshot, so drag start bubbles through the controls
                // under the press point, not those under the current mouse.
                var args = new MgDragStartArgs(
                    _previousMouseDownInfo.TopRaycastHit,
                    _previousMouseDownInfo.AllRaycastHits,
                    _previousMouseDownInfo.EventBubbleChain,
                    _previousMouseDownInfo.MouseInfo,
                    this,
                    _previousMouseDownInfo.Button, _previousMouseDownInfo.TopRaycastHit,
                    null, _keyModifiers);

                using (ProfileBlock.Start("Triggering Event DragStart"))
                {
                    // A used drag start opens the drag with the control that used it and the
                    // accept method it chose.
                    if (TriggerMouseDragStartEvent(args))
                    {
                        OnDragStarted(args.DragSource,
                            _previousMouseDownInfo.TopRaycastHit, args.Button, args.AcceptMethod);
                    }
                }
            }
        }

        /// <summary>
        /// The global handler always runs; the control's handler runs only when the control is
        /// present and not destroyed.
        /// </summary>
        void TriggerMouseExitEvent(MgMouseExitArgs args)
        {
            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called MouseExit for control '");
                GetControlDebugDisplayValue(args.Control, _stringBuilder);
                _stringBuilder.Append("'");
            }

            _allControlEvents.TriggerMouseExit(args);

            if (args.Control != null && !args.Control.IsDestroyed)
            {
                args.Control.TriggerMouseExit(args);
            }
        }

        /// <summary>
        /// Tells the global handlers and the drag source that the drag is over; CurrentDestWasUsed
        /// tells them whether a drop was taken.
        /// </summary>
        void TriggerDragEndEvent()
        {
            Assert.IsNotNull(_previousMouseDownInfo);
            Assert.IsNotNull(_currentDragInfo);

            // Without a used destination no destination may remain, since TriggerDragExitEvent and
            // OnDragEnded clear both fields together.
            if (!_currentDragInfo.CurrentDestWasUsed)
            {
                Assert.IsNull(_currentDragInfo.CurrentDragDest);
            }

            // Destination and its used flag come from the drag info, which OnDragEnded set from
            // the drop result.
            var args = new MgDragEndArgs(
                _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain, _currentMouseInfo,
                this, _previousMouseDownInfo.Button,
                _previousMouseDownInfo.TopRaycastHit, _dragData,
                _currentDragInfo.CurrentDestWasUsed,
                _currentDragInfo.DragSource, _currentDragInfo.CurrentDragDest,
                _keyModifiers);

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called DragEnd for drop control '");
                GetControlDebugDisplayValue(args.DragDest, _stringBuilder);
                _stringBuilder.Append("' and drag control '");
                GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                _stringBuilder.Append("'");
            }

            _allControlEvents.TriggerDragEnd(args);

            if (args.DragSource != null)
            {
                args.DragSource.TriggerDragSourceEnd(args);
            }
        }

        /// <summary>
        /// Ends the current destination: global handlers, source and destination get DragExit, then
        /// the destination fields are cleared.
        /// </summary>
        void TriggerDragExitEvent()
        {
            Assert.IsNotNull(_previousMouseDownInfo);
            Assert.IsNotNull(_currentDragInfo);
            Assert.That(_currentDragInfo.CurrentDestWasUsed);

            var args = new MgDragExitArgs(
                _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain, _currentMouseInfo, this,
                _previousMouseDownInfo.Button, _previousMouseDownInfo.TopRaycastHit,
                _dragData,
                _currentDragInfo.DragSource, _keyModifiers);

            // Take the previous value in case the user changed it
            args.DragDest = _currentDragInfo.CurrentDragDest;

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called DragExit for drop control '");
                GetControlDebugDisplayValue(args.DragDest, _stringBuilder);
                _stringBuilder.Append("' and drag control '");
                GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                _stringBuilder.Append("'");
            }

            _allControlEvents.TriggerDragExit(args);

            if (args.DragSource != null)
            {
                args.DragSource.TriggerDragSourceExit(args);
            }

            if (args.DragDest != null)
            {
                args.DragDest.TriggerDragDestExit(args);
            }

            // Clearing these lets a new destination be entered; OnMouseEventUsed for drag enter
            // asserts this.
            _currentDragInfo.CurrentDestWasUsed = false;
            _currentDragInfo.CurrentDragDest = null;
        }

        // Note: Returns false if there are no controls in the chain, OR
        // All controls in the chain don't consume the OnMouseDragDropEvent
        bool TriggerDragDropEvent(MgDragDropArgs args)
        {
            Assert.IsNotNull(_currentDragInfo);

            foreach (var bubbleControl in args.EventBubbleChain)
            {
                if (bubbleControl.IsEnabled)
                {
                    args.DragDest = bubbleControl;

                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called DragDrop for drop control '");
                        GetControlDebugDisplayValue(bubbleControl, _stringBuilder);
                        _stringBuilder.Append("' and drag control '");
                        GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                        _stringBuilder.Append("'");
                    }

                    // Global, source and destination handlers all run for each candidate, and any
                    // of them using the drop stops the walk.
                    bool eventUsed = _allControlEvents.TriggerDragDrop(args);

                    if (args.DragSource != null)
                    {
                        eventUsed |= args.DragSource.TriggerDragSourceDrop(args);
                    }

                    eventUsed |= bubbleControl.TriggerDragDestDrop(args);

                    if (eventUsed)
                    {
                        return true;
                    }
                }
            }

            Assert.That(!args.IsUsed);

            // Trigger the drop with a null drop target
            args.DragDest = null;

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called DragDrop for drop control 'null' and drag control '");
                GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                _stringBuilder.Append("'");
            }

            // When no control takes the drop, the global handlers still get one with a null
            // destination.
            return _allControlEvents.TriggerDragDrop(args);
        }

        /// <summary>
        /// Finds the drag destination under the mouse along the bubble chain. Reaching the current
        /// destination again returns true without events, so drag enter fires only on a change.
        /// </summary>
        bool TriggerMouseDragEnterEvent(MgDragEnterArgs args)
        {
            Assert.IsNotNull(_currentDragInfo);
            foreach (var bubbleControl in args.EventBubbleChain)
            {
                if (bubbleControl.IsEnabled)
                {
                    args.DragDest = bubbleControl;

                    if (_currentDragInfo.CurrentDragDest == bubbleControl)
                    {
                        // No change in state, no need for events
                        // especially for end user code
                        return true;
                    }

                    if (VerboseLogging)
                    {
                        _stringBuilder.Clear();
                        _stringBuilder.Append("Called DragEnter for drop control '");
                        GetControlDebugDisplayValue(bubbleControl, _stringBuilder);
                        _stringBuilder.Append("' and drag control '");
                        GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                        _stringBuilder.Append("' with data '");

                        if (args.DragData == null)
                        {
                            _stringBuilder.Append("null");
                        }
                        else
                        {
                            _stringBuilder.Append(args.DragData.GetType());
                            _stringBuilder.Append(": ");
                            _stringBuilder.Append(args.DragData.ToString());
                        }

                        _stringBuilder.Append("'");
                    }

                    // Same three-way handling as drop: global, then source, then the candidate
                    // destination.
                    bool eventUsed = _allControlEvents.TriggerDragEnter(args);

                    if (args.DragSource != null)
                    {
                        eventUsed |= args.DragSource.TriggerDragSourceEnter(args);
                    }

                    eventUsed |= bubbleControl.TriggerDragDestEnter(args);

                    if (eventUsed)
                    {
                        return true;
                    }
                }
            }

            Assert.That(!args.IsUsed);

            // No control took the drag; if the active state is already a used null destination,
            // nothing changes.
            args.DragDest = null;

            if (_currentDragInfo.CurrentDestWasUsed && _currentDragInfo.CurrentDragDest == null)
            {
                // Still no change in state
                return true;
            }

            if (VerboseLogging)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Called DragEnter for drop control 'null' and drag control '");
                GetControlDebugDisplayValue(args.DragSource, _stringBuilder);
                _stringBuilder.Append("'");
            }

            // Otherwise the global handlers get a drag enter with a null destination, and their
            // result decides whether CheckForDragEnterExit exits the old one.
            return _allControlEvents.TriggerDragEnter(args);
        }

        /// <summary>
        /// Finds the hover control along the bubble chain, restricted to downControl while that
        /// control holds the press.
        /// </summary>
        bool TriggerMouseEnterEvent(IMgControl downControl, MgMouseEnterArgs args)
        {
            Assert.IsNull(_currentDragInfo);

            foreach (var bubbleControl in args.EventBubbleChain)
            {
                // A missing or destroyed downControl lifts the restriction; otherwise every other
                // control is skipped. Example: a button used a press and the mouse moved onto its
                // child label. The label is skipped, so only the button, further up the chain, can
                // be hovered.
                if (downControl == null || downControl.IsDestroyed
                    || bubbleControl == downControl)
                {
                    if (bubbleControl.IsEnabled)
                    {
                        args.Control = bubbleControl;

                        // Reaching the control already hovered counts as used without raising
                        // events, so MouseEnter fires only on a change.
                        if (_currentMouseOverInfo != null
                            && _currentMouseOverInfo.MouseOverControl == bubbleControl)
                        {
                            // No change in state
                            return true;
                        }

                        if (_allControlEvents.TriggerMouseEnter(args)
                            | bubbleControl.TriggerMouseEnter(args))
                        {
                            return true;
                        }
                    }
                }
            }

            Assert.That(!args.IsUsed);

            // Nothing took the enter, so the global handlers still get one with no control.
            args.Control = null;
            return _allControlEvents.TriggerMouseEnter(args);
        }

        /// <summary>
        /// Runs on each Tick with no drag: offers mouse enter and, when nothing takes it, exits the
        /// old hover.
        /// </summary>
        void CheckForMouseEnterExit()
        {
            Assert.IsNull(_currentDragInfo);

            var oldMouseOverInfo = _currentMouseOverInfo;

            // While a control holds the mouse down, only that control can receive
            // mouse enter, unless it has been destroyed
            IMgControl prevDownControl = null;

            if (_previousMouseDownInfo != null && _previousMouseDownInfo.WasUsed)
            {
                prevDownControl = _previousMouseDownInfo.UsedControl;
            }

            var args = new MgMouseEnterArgs(_topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain,
                _currentMouseInfo, this, null, _keyModifiers);

            bool mouseUsed;

            using (ProfileBlock.Start("Triggering Event MouseEnter"))
            {
                mouseUsed = TriggerMouseEnterEvent(prevDownControl, args);
            }

            // An unused enter leaves the hover unchanged, so an old hover is exited here.
            if (!mouseUsed)
            {
                Assert.IsEqual(_currentMouseOverInfo, oldMouseOverInfo);

                if (oldMouseOverInfo != null)
                {
                    using (ProfileBlock.Start("Triggering Event MouseExit"))
                    {
                        TriggerMouseExitForCurrentMouseEnterControl();
                    }
                }
            }
        }

        /// <summary>
        /// Drag counterpart of CheckForMouseEnterExit: offers drag enter and exits the old
        /// destination when nothing takes it.
        /// </summary>
        void CheckForDragEnterExit()
        {
            Assert.IsNotNull(_currentDragInfo);
            Assert.IsNull(_currentMouseOverInfo);
            Assert.IsNotNull(_previousMouseDownInfo);

            var args = new MgDragEnterArgs(
                _topRaycastHit, _readOnlyAllRaycastHits, _readOnlyEventBubbleChain, _currentMouseInfo,
                this, _previousMouseDownInfo.Button, _previousMouseDownInfo.TopRaycastHit,
                _dragData,
                _currentDragInfo.DragSource, null, _keyModifiers);

            bool mouseDragUsed;

            using (ProfileBlock.Start("Triggering Event DragEnter"))
            {
                mouseDragUsed = TriggerMouseDragEnterEvent(args);
            }

            // A true result must leave a used destination in place, either one newly entered or
            // the unchanged current one.
            if (mouseDragUsed)
            {
                Assert.That(_currentDragInfo.CurrentDestWasUsed);
            }
            else
            {
                // Exit only when a destination is actually active.
                if (_currentDragInfo.CurrentDestWasUsed)
                {
                    using (ProfileBlock.Start("Triggering Event DragExit"))
                    {
                        TriggerDragExitEvent();
                    }
                }

                Assert.That(!_currentDragInfo.CurrentDestWasUsed);
                Assert.IsNull(_currentDragInfo.CurrentDragDest);
            }
        }

        public enum MouseEnterResults
        {
            CurrentControl,
            NewControl,
        }

        /// <summary>
        /// The order matters, because Tick reports the first newly pressed button in this order.
        /// </summary>
        static MouseButtons[] GetUniqueMouseButtons()
        {
            return new[] { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle };
        }

        /// <summary>
        /// Builds AllKeys from KeyCode, dropping mouse and joystick codes by name prefix; the
        /// HashSet drops any value that is listed more than once.
        /// </summary>
        static KeyCode[] GetUniqueKeyCodes()
        {
            var keyCodeSet = new HashSet<KeyCode>();

            foreach (var keyCodeObj in Enum.GetValues(typeof(KeyCode)))
            {
                var keyCode = (KeyCode)keyCodeObj;
                string str = keyCode.ToString();

                if (!str.StartsWith("Mouse") && !str.StartsWith("Joystick"))
                {
                    keyCodeSet.Add(keyCode);
                }
            }

            return keyCodeSet.ToArray();
        }

        /// <summary>
        /// Builds one character table. Symbols depend on shift alone, letters on shift xor caps
        /// lock, and Tab, Return, Space and the keypad keys are fixed. Example: shift with caps
        /// lock maps A to 'a' and Alpha1 to '!'.
        /// </summary>
        static Dictionary<KeyCode, char> GetKeyCharacters(bool shift, bool capsLock)
        {
            // If shift and caps lock are both active the letter case is swapped back
            bool swap = shift ^ capsLock;

            // Each call builds a new dictionary; the four static tables call this once each, at
            // type initialization.
            return new Dictionary<KeyCode, char>()
            {
                { KeyCode.Tab, '\t' },
                { KeyCode.Return, '\r' },
                { KeyCode.Space, ' ' },
                { KeyCode.BackQuote, shift ? '~' : '`' },
                { KeyCode.Minus, shift ? '_' : '-' },
                { KeyCode.Equals, shift ? '+' : '=' },
                { KeyCode.LeftBracket, shift ? '{' : '[' },
                { KeyCode.RightBracket, shift ? '}' : ']' },
                { KeyCode.Backslash, shift ? '|' : '\\' },
                { KeyCode.Semicolon, shift ? ':' : ';' },
                { KeyCode.Quote, shift ? '"' : '\'' },
                { KeyCode.Comma, shift ? '<' : ',' },
                { KeyCode.Period, shift ? '>' : '.' },
                { KeyCode.Slash, shift ? '?' : '/' },
                { KeyCode.Alpha1, shift ? '!' : '1' },
                { KeyCode.Alpha2, shift ? '@' : '2' },
                { KeyCode.Alpha3, shift ? '#' : '3' },
                { KeyCode.Alpha4, shift ? '$' : '4' },
                { KeyCode.Alpha5, shift ? '%' : '5' },
                { KeyCode.Alpha6, shift ? '^' : '6' },
                { KeyCode.Alpha7, shift ? '&' : '7' },
                { KeyCode.Alpha8, shift ? '*' : '8' },
                { KeyCode.Alpha9, shift ? '(' : '9' },
                { KeyCode.Alpha0, shift ? ')' : '0' },

                { KeyCode.A, swap ? 'A' : 'a' },
                { KeyCode.B, swap ? 'B' : 'b' },
                { KeyCode.C, swap ? 'C' : 'c' },
                { KeyCode.D, swap ? 'D' : 'd' },
                { KeyCode.E, swap ? 'E' : 'e' },
                { KeyCode.F, swap ? 'F' : 'f' },
                { KeyCode.G, swap ? 'G' : 'g' },
                { KeyCode.H, swap ? 'H' : 'h' },
                { KeyCode.I, swap ? 'I' : 'i' },
                { KeyCode.J, swap ? 'J' : 'j' },
                { KeyCode.K, swap ? 'K' : 'k' },
                { KeyCode.L, swap ? 'L' : 'l' },
                { KeyCode.M, swap ? 'M' : 'm' },
                { KeyCode.N, swap ? 'N' : 'n' },
                { KeyCode.O, swap ? 'O' : 'o' },
                { KeyCode.P, swap ? 'P' : 'p' },
                { KeyCode.Q, swap ? 'Q' : 'q' },
                { KeyCode.R, swap ? 'R' : 'r' },
                { KeyCode.S, swap ? 'S' : 's' },
                { KeyCode.T, swap ? 'T' : 't' },
                { KeyCode.U, swap ? 'U' : 'u' },
                { KeyCode.V, swap ? 'V' : 'v' },
                { KeyCode.W, swap ? 'W' : 'w' },
                { KeyCode.X, swap ? 'X' : 'x' },
                { KeyCode.Y, swap ? 'Y' : 'y' },
                { KeyCode.Z, swap ? 'Z' : 'z' },

                { KeyCode.Keypad0, '0' },
                { KeyCode.Keypad1, '1' },
                { KeyCode.Keypad2, '2' },
                { KeyCode.Keypad3, '3' },
                { KeyCode.Keypad4, '4' },
                { KeyCode.Keypad5, '5' },
                { KeyCode.Keypad6, '6' },
                { KeyCode.Keypad7, '7' },
                { KeyCode.Keypad8, '8' },
                { KeyCode.Keypad9, '9' },
                { KeyCode.KeypadPeriod, '.' },
                { KeyCode.KeypadDivide, '/' },
                { KeyCode.KeypadMultiply, '*' },
                { KeyCode.KeypadMinus, '-' },
                { KeyCode.KeypadPlus, '+' },
                { KeyCode.KeypadEnter, '\n' },
                { KeyCode.KeypadEquals, '=' },
            };
        }

        /// <summary>
        /// Tuning values. The times are seconds of realtimeSinceStartup, and DragStartDistance is
        /// in the screen units of the mouse provider.
        /// </summary>
        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Upper bound, in seconds, on the gap between two clicks that form a double click.
            /// </summary>
            public float DoubleClickIntervalMin;
            /// <summary>
            /// Movement from the press point, in screen units, needed before a drag starts when no
            /// drag provider decides.
            /// </summary>
            public float DragStartDistance;
            /// <summary>
            /// Wait before the first repeat of a held key whose KeyDown was not used.
            /// </summary>
            public float KeyPressDelay;
            /// <summary>
            /// Wait between the later repeats of a held key.
            /// </summary>
            public float KeyRepeatDelay;
        }

        // The control that the mouse was been hovering over
        class MouseOverInfo
        {
            public IMgControl MouseOverControl
            {
                get;
                set;
            }
        }

        // State encapsulating where the click was originally downed
        class MouseDownInfo
        {
            /// <summary>
            /// Snapshot of a press or a click; the top hit must exist. OnMouseDown and OnMouseUp
            /// pass copied hit lists, and their pooled hits are despawned when the snapshot is
            /// cleared.
            /// </summary>
            public MouseDownInfo(
                MouseButtons button, MgMouseInfo mouseInfo,
                MgRaycastHit topRaycastHit, ReadOnlyCollection<MgRaycastHit> allRaycastHits,
                ReadOnlyCollection<IMgControl> eventBubbleChain, bool wasUsed, IMgControl usedControl, float time)
            {
                Assert.IsNotNull(topRaycastHit);

                Button = button;
                WasUsed = wasUsed;
                TopRaycastHit = topRaycastHit;
                AllRaycastHits = allRaycastHits;
                EventBubbleChain = eventBubbleChain;
                MouseInfo = mouseInfo;
                UsedControl = usedControl;
                Time = time;
            }


            public ReadOnlyCollection<IMgControl> EventBubbleChain
            {
                get;
                private set;
            }

            public ReadOnlyCollection<MgRaycastHit> AllRaycastHits
            {
                get;
                private set;
            }

            public MouseButtons Button
            {
                get;
                private set;
            }

            public MgMouseInfo MouseInfo
            {
                get;
                private set;
            }

            /// <summary>
            /// The button and position helpers read through the stored mouse info.
            /// </summary>
            public MgMouseButtonState ButtonState
            {
                get
                {
                    return MouseInfo.ButtonState;
                }
            }

            public float Time
            {
                get;
                private set;
            }

            public Vector2 ScreenPosition
            {
                get
                {
                    return MouseInfo.ScreenPosition;
                }
            }

            public IMgControl UsedControl
            {
                get;
                private set;
            }

            public MgRaycastHit TopRaycastHit
            {
                get;
                private set;
            }

            public bool WasUsed
            {
                get;
                private set;
            }
        }

        // State encapsulating where the click started dragging
        // Allows us to continue to drag even if we go off the end of
        // the dragged rect
        class MouseDragInfo
        {
            /// <summary>
            /// A new drag starts with IsFirstTick set and no destination.
            /// </summary>
            public MouseDragInfo(
                IMgControl dragControl, MgRaycastHit startHit, MouseButtons button,
                MgDragAcceptMethods acceptMethod)
            {
                DragSource = dragControl;
                StartHit = startHit;
                Button = button;
                IsFirstTick = true;
                AcceptMethod = acceptMethod;
            }

            /// <summary>
            /// Cleared by the first drag tick, which uses the press snapshot instead of the current
            /// frame.
            /// </summary>
            public bool IsFirstTick
            {
                get;
                set;
            }

            public IMgControl DragSource
            {
                get;
                private set;
            }

            public MgDragAcceptMethods AcceptMethod
            {
                get;
                private set;
            }

            public MgRaycastHit StartHit
            {
                get;
                private set;
            }

            public MouseButtons Button
            {
                get;
                private set;
            }

            /// <summary>
            /// True while CurrentDragDest holds a destination that used drag enter or drop. The
            /// destination can be null when only global handlers used it.
            /// </summary>
            public bool CurrentDestWasUsed
            {
                get;
                set;
            }

            public IMgControl CurrentDragDest
            {
                get;
                set;
            }
        }
    }
}
