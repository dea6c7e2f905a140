/*
 * Turns fallback key-down events into state stepping and screenshot requests. A key is acted on
 * only when the event is unused, the handler is enabled and unlocked, the player reports loaded,
 * and the matching UI key resolves visible. Handled keys are marked used so later listeners skip
 * them. Locks are counted, so several callers can each hold one and the handler unlocks only when
 * all are released.
 */
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // Handler for the Explorer Player keyboard shortcuts (next, previous, screenshot)
    public class ExplorerPlayerHotkeyHandler : DisposableCollectorBase, IInitializable, IHotkeyHandler
    {
        private readonly PlayerUiVisibilityController _playerUiVisibilityController;
        private readonly IExplorerPlayerInitHander _explorerPlayerInitHander;
        private readonly IMgInputManager _inputManager;
        private readonly StateManager _stateManager;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Counts outstanding AddLock calls. _isLocked is true exactly while this count is above
        /// zero.
        /// </summary>
        private int _activeLocks = 0;
        private bool _isLocked = false;
        private bool _enabled = true;

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public ExplorerPlayerHotkeyHandler(
            PlayerUiVisibilityController playerUiVisibilityController,
            IExplorerPlayerInitHander explorerPlayerInitHander,
            IMgInputManager inputManager,
            StateManager stateManager,
            SignalBus signalBus)
        {
            _explorerPlayerInitHander = explorerPlayerInitHander;
            _playerUiVisibilityController = playerUiVisibilityController;
            _inputManager = inputManager;
            _stateManager = stateManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // AddTo binds the subscription to this object, so disposing the handler stops key
            // handling. No key is handled before Initialize runs.
            _inputManager.FallbackEvents.KeyDown.Subscribe(OnKeyDown).AddTo(this);
        }

        public void AddLock()
        {
            _activeLocks++;
            _isLocked = true;
        }

        public void RemoveLock()
        {
            // The guard keeps surplus RemoveLock calls from driving the count negative. For
            // example, two AddLock calls followed by three RemoveLock calls leave the count at 0
            // and the handler unlocked.
            if(_activeLocks > 0)
            {
                _activeLocks--;

                if(_activeLocks == 0)
                {
                    _isLocked = false;
                }
            }
        }

        private void OnKeyDown(IMgKeyDownArgs args)
        {
            if(args.IsUsed || _isLocked || !_enabled || !_explorerPlayerInitHander.IsLoaded.Value)
            {
                return;
            }

            // Ignore hotkeys activated combined with mouse interactions (such as for drag-to-pan)
            if(_inputManager.PointerInfo.ButtonState != MgPointerButtonStates.Dragging)
            {
                // Both bracket keys share this one visibility check on the state list UI key.
                bool stateUiVisible = _playerUiVisibilityController.ResolveUiKeyVisibility("RootLevel.StateList");

                if(args.KeyCode == MgKeys.RightBracket && stateUiVisible)
                {
                    _stateManager.NextState();
                    args.Use();
                }

                if(args.KeyCode == MgKeys.LeftBracket && stateUiVisible)
                {
                    _stateManager.PreviousState();
                    args.Use();
                }
            }

            // This check sits outside the drag test, so F11 still triggers a screenshot while the
            // pointer is dragging.
            if(args.KeyCode == MgKeys.F11 && _playerUiVisibilityController.ResolveUiKeyVisibility("Tools.Screenshot"))
            {
                _signalBus.TryFire(new CommonSignals.CaptureScreenshot(null));
                args.Use();
            }
        }
    }
}
