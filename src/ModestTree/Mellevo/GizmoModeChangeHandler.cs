/*
 * Keeps at most one pooled gizmo handler alive for the current input args and updates it every
 * tick. OnSpawned sets up subscriptions, picks a starting mode and ticks the handler. OnDespawned
 * tears all of that down again. TrySetMode is the only place where handlers are swapped: it
 * returns the old handler to its pool, spawns one for the new mode and stores the mode in the
 * shared user settings. The hotkey methods read that stored mode to decide what to toggle. When a
 * Transform is given, changes in the edit contexts are copied onto it once per tick at most.
 */
using System.Collections.Generic;
using ModestTree;
using Zenject;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class GizmoModeChangeHandler : IPoolable
    {
        readonly SignalBus _signalBus;
        readonly TickableManager _tickManager;
        /// <summary>
        /// Holds every subscription made in OnSpawned; it must be empty again before the next
        /// spawn.
        /// </summary>
        readonly DisposeGroup _subs = new DisposeGroup();
        readonly Gizmo3dUserSettings _gizmoModel;
        /// <summary>
        /// Shared holder of the current session's args; every property below reads through it, so
        /// they are only valid while it has a value.
        /// </summary>
        readonly Ref<Gizmo3dInputArgs> _inputArgs;

        readonly GizmoHandlerScale.Pool _scaleHandlerPool;
        readonly GizmoHandlerRotation.Pool _rotationHandlerPool;
        readonly GizmoHandlerPosition.Pool _positionHandlerPool;
        readonly GizmoHandlerCamera.Pool _cameraHandlerPool;
        readonly GizmoHandlerLight.Pool _lightHandlerPool;

        /// <summary>
        /// The live handler for _actualMode, or null when the mode is None or nothing is spawned.
        /// </summary>
        IGizmoModeHandler _modeHandler;
        Gizmo3dModes _actualMode;

        public GizmoModeChangeHandler(
            SignalBus signalBus,
            GizmoHandlerPosition.Pool positionHandlerPool,
            GizmoHandlerCamera.Pool cameraHandlerPool,
            GizmoHandlerLight.Pool lightHandlerPool,
            GizmoHandlerRotation.Pool rotationHandlerPool,
            GizmoHandlerScale.Pool scaleHandlerPool,
            Ref<Gizmo3dInputArgs> inputArgs,
            Gizmo3dUserSettings gizmoModel,
            [InjectLocal] TickableManager tickManager)
        {
            _signalBus = signalBus;
            _tickManager = tickManager;
            _gizmoModel = gizmoModel;
            _inputArgs = inputArgs;
            _scaleHandlerPool = scaleHandlerPool;
            _rotationHandlerPool = rotationHandlerPool;
            _positionHandlerPool = positionHandlerPool;
            _cameraHandlerPool = cameraHandlerPool;
            _lightHandlerPool = lightHandlerPool;
            // Starts from no handler and mode None, which also makes a first TrySetMode(None)
            // succeed at once.
            SetDefaults();
        }

        void SetDefaults()
        {
            _modeHandler = null;
            _actualMode = Gizmo3dModes.None;
        }

        /// <summary>
        /// Only resets the fields; it neither flushes subscriptions nor returns the handler to its
        /// pool, which OnDespawned does.
        /// </summary>
        public void Despawn()
        {
            SetDefaults();
        }

        Gizmo3dInputArgs InputArgs
        {
            get { return _inputArgs.Value; }
        }

        IEditContext PositionContext
        {
            get { return InputArgs.PositionContext; }
        }

        IEditContext RotationContext
        {
            get { return InputArgs.RotationContext; }
        }

        IEditContext ScaleContext
        {
            get { return InputArgs.ScaleContext; }
        }

        public void OnSpawned()
        {
            // Fails if the previous spawn was not followed by OnDespawned, which flushes the
            // subscriptions.
            Assert.That(_subs.IsEmpty);

            if (InputArgs.Transform != null)
            {
                // Starting from an empty stream lets any subset of the three contexts be merged,
                // including none.
                IObservableRx<Unit> watcher = Observable.Empty<Unit>();

                if (PositionContext != null)
                {
                    watcher = watcher.Merge(
                        PositionContext.ValueChangeStream.DiscardParameter());
                }

                if (RotationContext != null)
                {
                    watcher = watcher.Merge(
                        RotationContext.ValueChangeStream.DiscardParameter());
                }

                if (ScaleContext != null)
                {
                    watcher = watcher.Merge(
                        ScaleContext.ValueChangeStream.DiscardParameter());
                }

                // Sampling on the tick stream merges several value changes within one tick into a
                // single SyncTransform call.
                watcher.Sample(_tickManager.TickStream).Subscribe(_ => SyncTransform()).AddTo(_subs);
            }

            // Chosen before the tick subscription exists, so the first Tick already finds a
            // handler.
            SetInitialMode();

            _tickManager.TickStream.Subscribe(_ => Tick()).AddTo(_subs);
        }

        void SetInitialMode()
        {
            // Fallback order when the stored mode is not allowed for these args.
            var orderedModes = new List<Gizmo3dModes>()
            {
                Gizmo3dModes.Camera,
                Gizmo3dModes.Light,
                Gizmo3dModes.Translate,
                Gizmo3dModes.Rotate,
                Gizmo3dModes.Scale
            };

            // Moves the stored mode to the front. For example, stored Rotate gives Rotate, Camera,
            // Light, Translate, Scale. A stored None is not in the list, so the Remove does
            // nothing and None is put first; TrySetMode(None) then matches the default _actualMode
            // and succeeds, leaving no handler.
            orderedModes.Remove(_gizmoModel.Mode);
            orderedModes.Insert(0, _gizmoModel.Mode);

            Assert.IsNull(_modeHandler);

            bool found = false;

            foreach (var mode in orderedModes)
            {
                if (TrySetMode(mode))
                {
                    found = true;
                    break;
                }
            }

            // At least one of the candidate modes must appear in ValidModes.
            Assert.That(found);
        }

        void ClearMode()
        {
            if (_modeHandler != null)
            {
                _modeHandler.Despawn();
                _modeHandler = null;
                _actualMode = Gizmo3dModes.None;
            }
        }

        /// <summary>
        /// Returns true without respawning when the mode is already active. It returns false when
        /// there are no args or the mode is not in ValidModes. Otherwise it runs the callback,
        /// clears the old handler, spawns the new one and stores the mode.
        /// </summary>
        public bool TrySetMode(Gizmo3dModes mode)
        {
            if (mode == _actualMode)
            {
                return true;
            }

            if (!_inputArgs.HasValue
                || !_inputArgs.Value.ValidModes.Contains(mode))
            {
                return false;
            }

            if (_inputArgs.Value.ModeChangedCallback != null)
            {
                _inputArgs.Value.ModeChangedCallback();
            }

            // The old handler goes back to its pool before the new one is spawned, so two handlers
            // are never alive at once.
            ClearMode();

            switch (mode)
            {
                case Gizmo3dModes.Translate:
                {
                    _modeHandler = _positionHandlerPool.Spawn(
                        InputArgs.Camera, InputArgs.RenderLayer,
                        PositionContext, RotationContext);
                    break;
                }
                case Gizmo3dModes.Rotate:
                {
                    _modeHandler = _rotationHandlerPool.Spawn(
                        InputArgs.Camera, InputArgs.RenderLayer,
                        PositionContext, RotationContext);
                    break;
                }
                case Gizmo3dModes.Scale:
                {
                    _modeHandler = _scaleHandlerPool.Spawn(
                        InputArgs.Camera, InputArgs.RenderLayer,
                        PositionContext, RotationContext,
                        ScaleContext);
                    break;
                }
                case Gizmo3dModes.Camera:
                {
                    _modeHandler = _cameraHandlerPool.Spawn(
                        InputArgs.Camera, InputArgs.RenderLayer,
                        InputArgs.CameraArgs,
                        InputArgs.PositionContext, InputArgs.RotationContext);
                    break;
                }
                case Gizmo3dModes.Light:
                {
                    _modeHandler = _lightHandlerPool.Spawn(
                        InputArgs.Camera, InputArgs.RenderLayer,
                        PositionContext, RotationContext);
                    break;
                }
                // None is accepted with no handler, so ticking then does nothing.
                case Gizmo3dModes.None:
                {
                    break;
                }
                default:
                {
                    // An enum value not handled above is reported as an error rather than silently
                    // ignored.
                    throw Assert.CreateException();
                }
            }

            _actualMode = mode;
            // Storing the mode in the user settings makes the next spawn start in it and lets the
            // hotkeys check it.
            _gizmoModel.Mode = mode;
            return true;
        }

        /// <summary>
        /// Reads the contexts with no CanGetValue check; rotation and scale are copied only when
        /// their contexts exist.
        /// </summary>
        void SyncTransform()
        {
            var transform = InputArgs.Transform;

            if (PositionContext != null)
            {
                // Written in world space, while scale below is written as local scale.
                transform.position = PositionContext.GetValue<Vector3>();
            }

            if (RotationContext != null)
            {
                transform.rotation = RotationContext.GetValue<Quaternion>();
            }

            if (ScaleContext != null)
            {
                transform.localScale = ScaleContext.GetValue<Vector3>();
            }
        }

        void Tick()
        {
            if (_modeHandler != null)
            {
                _modeHandler.Update();
            }
        }

        public void OnDespawned()
        {
            // Flushing first stops ticks and transform syncing before the handler is returned to
            // its pool.
            _subs.Flush();
            ClearMode();
            SetDefaults();
        }

        /// <summary>
        /// Toggles between rotating around the center and around the pivot, only while the stored
        /// mode is Rotate.
        /// </summary>
        public void HotkeyPivot()
        {
            if (_gizmoModel.Mode == Gizmo3dModes.Rotate)
            {
                if (_gizmoModel.RotateCenterType == Gizmo3dRotateCenterTypes.Center)
                {
                    _gizmoModel.RotateCenterType = Gizmo3dRotateCenterTypes.Pivot;
                }
                else
                {
                    _gizmoModel.RotateCenterType = Gizmo3dRotateCenterTypes.Center;
                }
            }
        }

        /// <summary>
        /// Swaps between global and local space for whichever of Translate or Rotate is stored; in
        /// other modes it does nothing, and any value other than Global becomes Global.
        /// </summary>
        public void HotkeyLocal()
        {
            if (_gizmoModel.Mode == Gizmo3dModes.Translate)
            {
                if (_gizmoModel.MoveSpace == Gizmo3dSpaces.Global)
                {
                    _gizmoModel.MoveSpace = Gizmo3dSpaces.Local;
                }
                else
                {
                    _gizmoModel.MoveSpace = Gizmo3dSpaces.Global;
                }
            }

            if (_gizmoModel.Mode == Gizmo3dModes.Rotate)
            {
                if (_gizmoModel.RotateSpace == Gizmo3dSpaces.Global)
                {
                    _gizmoModel.RotateSpace = Gizmo3dSpaces.Local;
                }
                else
                {
                    _gizmoModel.RotateSpace = Gizmo3dSpaces.Global;
                }
            }
        }

        /// <summary>
        /// A focus object takes priority over the position; when neither is available, no signal is
        /// fired.
        /// </summary>
        public void HotkeyFocus()
        {
            if (!_inputArgs.HasValue)
            {
                return;
            }

            var focusObject = _inputArgs.Value.FocusObject3d;

            if (focusObject != null)
            {
                _signalBus.Fire(new TorviVikSignals.FocusObject(focusObject));
                return;
            }

            var positionContext = _inputArgs.Value.PositionContext;

            if (positionContext != null && positionContext.CanGetValue)
            {
                var position = positionContext.GetValue<Vector3>();
                _signalBus.Fire(new TorviVikSignals.FocusPosition(position));
            }
        }
    }
}
