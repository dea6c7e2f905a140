/*
 * Steps the state manager forward one state at a time after a configurable delay, for as long as
 * autoplay stays active. StartAutoplay launches a task that waits frame by frame until the delay
 * has passed, sets a flag, and calls NextState. The resulting state-change notification cancels
 * that run and, if the flag was set, starts a new one, unless the last listable state has been
 * reached and looping is off. Camera movement counts as user input: it cancels autoplay and fires
 * a warning toast, except in AR or VR. Initialize must run before any of this, because it wires up
 * the state and camera subscriptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /*
     * Handles all game mode states autoplay.
     *
     */
    public class AutoplayStateController : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Delay in seconds. A run reads it once, when it starts, so a new value only affects a
        /// running wait through SetAutoplayDelay's restart.
        /// </summary>
        readonly ReactiveProperty<float> _autoplayDelay = new ReactiveProperty<float>(1.0f);
        readonly ReactiveProperty<bool> _isAutoplayActive = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _loopStateList = new ReactiveProperty<bool>();

        readonly ExplorerSceneController _sceneController;
        readonly ModestTree.Common.ProductSceneSettings _sceneSettings;
        readonly AsyncProcessor _asyncProcessor;
        readonly StateManager _stateManager;
        readonly SceneManager _sceneManger;
        readonly SignalBus _signalBus;

        IMtCamera _camera;
        /// <summary>
        /// Each run gets the token of the current source. Because a cancelled source cannot be
        /// reset, CancelAutoplay replaces it.
        /// </summary>
        CancellationTokenSource _autoplayCancelToken = new CancellationTokenSource();
        /// <summary>
        /// Non-null means a run is in progress. StartAutoplay uses this to refuse a second
        /// concurrent run.
        /// </summary>
        Task _autoplayTask;
        /// <summary>
        /// Marks the next state change as caused by autoplay, so it re-arms autoplay instead of
        /// stopping it.
        /// </summary>
        bool _startAutoplayOnStateChange = false;

        public IReadOnlyReactiveProperty<float> AutoplayDelay => _autoplayDelay;
        public IReadOnlyReactiveProperty<bool> IsAutoplayActive => _isAutoplayActive;
        public ReactiveProperty<bool> LoopStateList => _loopStateList;


        public AutoplayStateController(
            ExplorerSceneController sceneController,
            ModestTree.Common.ProductSceneSettings sceneSettings,
            AsyncProcessor asyncProcessor,
            StateManager stateManager,
            SceneManager sceneManger,
            SignalBus signalBus)
        {
            _sceneController = sceneController;
            _sceneSettings = sceneSettings;
            _asyncProcessor = asyncProcessor;
            _stateManager = stateManager;

            _sceneManger = sceneManger;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // Every state change, manual or automatic, goes through OnActiveStateChanged, which
            // cancels and optionally restarts.
            _stateManager.ActiveStateChangedStream
                .Subscribe(e => OnActiveStateChanged())
                .AddTo(this);
            // When the scene camera is replaced, the movement handlers are moved from the old
            // camera to the new one.
            _sceneManger.SceneCamera
                .Subscribe(OnCameraChanged)
                .AddTo(this);
        }

        public override void Dispose()
        {
            // The pending task sees this on its next frame and returns without calling NextState.
            _autoplayCancelToken?.Cancel();
            if (_camera != null)
            {
                _camera.FocusDistanceChanged -= OnCameraMoved;
                _camera.PositionChanged -= OnCameraMoved;
                _camera.RotationChanged -= OnCameraMoved;
            }

            base.Dispose();
        }

        public void CancelAutoplay()
        {
            // The running task holds the old token, so it is cancelled before the replacement is
            // created; the next StartAutoplay gets a fresh token.
            _autoplayCancelToken?.Cancel();
            _autoplayCancelToken = new CancellationTokenSource();
            _autoplayTask = null;
            _isAutoplayActive.Value = false;
        }

        public void StartAutoplay()
        {
            // Repeated starts are ignored while a run exists.
            if (_autoplayTask != null)
            {
                return;
            }

            // The delay is passed by value, so later changes to _autoplayDelay do not reach this
            // run.
            _autoplayTask = AutoplayTask(_autoplayCancelToken.Token, _autoplayDelay.Value);
            _isAutoplayActive.Value = true;
            _asyncProcessor.Process(_autoplayTask);
        }

        public void SetAutoplayDelay(float delay)
        {
            _autoplayDelay.Value = delay;

            if (_autoplayTask != null)
            {
                // Reset it since it may be waiting a long timer for the start of the next state
                CancelAutoplay();
                StartAutoplay();
            }
        }

        public void OnCameraMoved()
        {
            // Movement is ignored when no run is active, when AR is enabled, or when the project
            // has VR selected.
            if (_autoplayTask is null || _sceneController.IsArEnabled.Value || _sceneSettings.Project.IsVrSelected)
                return;

            var toast = new PlayerNotificationSignal(
                DorriZa.ToastHandler.Types.Warning,
                "User Input Detected",
                "Autoplay has been paused");
            _signalBus.Fire(toast);
            CancelAutoplay();
        }

        void OnCameraChanged(IMtCamera camera)
        {
            if (_camera != null)
            {
                _camera.FocusDistanceChanged -= OnCameraMoved;
                _camera.PositionChanged -= OnCameraMoved;
                _camera.RotationChanged -= OnCameraMoved;
            }
            _camera = camera;
            if (_camera != null)
            {
                _camera.FocusDistanceChanged += OnCameraMoved;
                _camera.PositionChanged += OnCameraMoved;
                _camera.RotationChanged += OnCameraMoved;
            }
        }

        async Task AutoplayTask(CancellationToken cancelToken, float delay)
        {
            // Deadline on the UTC wall clock. For example, a delay of 1.5 polls every frame until
            // 1.5 seconds have passed.
            var targetTime = DateTime.UtcNow.AddSeconds(delay);

            do
            {
                // At least one frame is awaited before any check, so even a delay of 0 waits one
                // frame.
                await Awaiters.NextFrame;

                // Cancellation is only noticed between frames, so a cancelled run ends at most one
                // frame later.
                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }
            }
            while (targetTime.CompareTo(DateTime.UtcNow) > 0);

            // Set before NextState so the flag is already true when the resulting state change is
            // handled.
            _startAutoplayOnStateChange = true;

            _stateManager.NextState();
        }

        void OnActiveStateChanged()
        {
            // This ends the current run, including the one that just called NextState.
            CancelAutoplay();

            if (_startAutoplayOnStateChange)
            {
                // Cleared so that a later manual state change does not restart autoplay.
                _startAutoplayOnStateChange = false;

                // Only keep auto-playing past the end of all states if we've explicitly said to loop
                if (_stateManager.ListableStatesIds.IndexOf(_stateManager.ActiveState.Id) != _stateManager.ListableStatesIds.Count - 1 || LoopStateList.Value)
                {
                    // Example: with 5 listable states, reaching index 4 stops autoplay unless
                    // LoopStateList is true. An active state not in the list gives index -1, so
                    // autoplay continues.
                    StartAutoplay();
                }
            }
        }
    }
}
