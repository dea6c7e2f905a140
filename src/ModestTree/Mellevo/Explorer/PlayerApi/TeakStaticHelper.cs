/*
 * A scene-scoped service that gives script code static access, through Instance, to the scene, the
 * main camera and factories for awaitable handlers. Initialize publishes the instance and
 * subscribes to scene camera changes, so MainCamera and TryGetMouseRay follow the current camera.
 * Dispose ends that subscription and unpublishes the instance. The Create methods choose between a
 * real handler, an already completed awaitable and a timed delay. When the VM ignores user input,
 * input handlers are replaced by a WaitForSecondsHandler that completes with a fixed result after
 * SkippedInputDelay, or by an immediate result when animations are ignored too.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakStaticHelper : IInitializable, IDisposable
    {
        readonly IMgInputManager _inputManager;
        readonly SceneManager _sceneManager;
        readonly TeakScene _teakScene;
        readonly TeakThreadManager _teakThreadManager;

        /// <summary>
        /// Holds the camera subscription made in Initialize and is disposed in Dispose.
        /// </summary>
        readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// Set only by OnSceneCameraChanged. TryGetMouseRay needs a camera notification to have
        /// arrived first.
        /// </summary>
        IMtCamera _mainCamera;

        /// <summary>
        /// Supplies SkippedInputDelay for every skipped-input delay created below.
        /// </summary>
        public readonly TeakPersistentSettings TeakPersistentSettings;

        public readonly PlayAnimationHandler.Factory PlayAnimationHandlerFactory;
        public readonly DragOnAxisHandler.Factory DragOnAxisHandlerFactory;
        public readonly RotateOnAxisHandler.Factory RotateOnAxisHandlerFactory;
        public readonly PointerInteractionHandler.Factory PointerInteractionHandlerFactory;
        public readonly WaitForKeyHandler.Factory WaitForKeyHandlerFactory;
        public readonly WaitForSecondsHandler.Factory WaitForSecondsHandlerFactory;
        public readonly ScriptedAudioHandler.Factory ScriptedAudioHandlerHandlerFactory;

        public readonly TeakGuiButtonInteractionHandler.Factory TeakGuiButtonInteractionHandlerFactory;
        public readonly TeakGuiRepeatButtonInteractionHandler.Factory TeakGuiRepeatButtonInteractionHandlerFactory;
        public readonly TeakGuiToolbarInteractionHandler.Factory TeakGuiToolbarInteractionHandlerFactory;
        public readonly TeakGuiToggleInteractionHandler.Factory TeakGuiToggleInteractionHandlerFactory;

        public readonly TeakAssetLoadHandler.Factory AssetLoadHandlerFactory;

        // Note: This isn't set until Initialize() is called.
        public static TeakStaticHelper Instance
        {
            get;
            // Initialize asserts this is empty before setting it. Dispose clears it only while it
            // still points here, so disposing an older helper does not unpublish a newer one.
            private set;
        }

        public SceneManager SceneManager
        {
            get { return _sceneManager; }
        }

        public TeakScene TeakScene
        {
            get { return _teakScene; }
        }

        public IMtCamera MainCamera
        {
            get { return _mainCamera; }
        }

        public TeakStaticHelper(
            SceneManager sceneManager,
            IMgInputManager inputManager,
            TeakScene teakScene,
            TeakThreadManager teakThreadManager,
            TeakPersistentSettings teakPersistentSettings,
            PlayAnimationHandler.Factory playAnimationHandlerFactory,
            DragOnAxisHandler.Factory dragOnAxisHandlerFactory,
            RotateOnAxisHandler.Factory rotateOnAxisHandlerFactory,
            PointerInteractionHandler.Factory pointerInteractionHandlerFactory,
            WaitForKeyHandler.Factory waitForKeyHandlerFactory,
            WaitForSecondsHandler.Factory waitForSecondsHandlerFactory,
            ScriptedAudioHandler.Factory scriptedAudioHandlerHandlerFactory,
            TeakGuiButtonInteractionHandler.Factory teakGuiButtonInteractionHandlerFactory,
            TeakGuiRepeatButtonInteractionHandler.Factory teakGuiRepeatButtonInteractionHandlerFactory,
            TeakGuiToolbarInteractionHandler.Factory teakGuiToolbarInteractionHandlerFactory,
            TeakGuiToggleInteractionHandler.Factory teakGuiToggleInteractionHandlerFactory,
            TeakAssetLoadHandler.Factory assetLoadHandlerFactory)
        {
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _teakScene = teakScene;
            _teakThreadManager = teakThreadManager;

            TeakPersistentSettings = teakPersistentSettings;

            PlayAnimationHandlerFactory = playAnimationHandlerFactory;
            DragOnAxisHandlerFactory = dragOnAxisHandlerFactory;
            RotateOnAxisHandlerFactory = rotateOnAxisHandlerFactory;
            PointerInteractionHandlerFactory = pointerInteractionHandlerFactory;
            WaitForKeyHandlerFactory = waitForKeyHandlerFactory;
            WaitForSecondsHandlerFactory = waitForSecondsHandlerFactory;
            ScriptedAudioHandlerHandlerFactory = scriptedAudioHandlerHandlerFactory;

            TeakGuiButtonInteractionHandlerFactory = teakGuiButtonInteractionHandlerFactory;
            TeakGuiRepeatButtonInteractionHandlerFactory = teakGuiRepeatButtonInteractionHandlerFactory;
            TeakGuiToolbarInteractionHandlerFactory = teakGuiToolbarInteractionHandlerFactory;
            TeakGuiToggleInteractionHandlerFactory = teakGuiToggleInteractionHandlerFactory;

            AssetLoadHandlerFactory = assetLoadHandlerFactory;
        }

        /// <summary>
        /// Returns null when the input manager reports no pointer viewport position for the main
        /// camera. Otherwise it converts that viewport point into a world ray through the camera.
        /// </summary>
        public Ray? TryGetMouseRay()
        {
            var viewportPosition = _inputManager.TryGetPointerViewportPosition(_mainCamera.UnityCamera);

            if (viewportPosition != null)
            {
                return _mainCamera.ViewportPointToRay(viewportPosition.Value);
            }

            return null;
        }

        public void Initialize()
        {
            Assert.That(Instance == null, "Another TeakStaticHelper is already initialized");

            // The subscription is made before Instance is published, so script code that reaches
            // the helper through Instance finds camera tracking already in place.
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(_subscriptions);

            Instance = this;
        }

        public void Dispose()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            _subscriptions.Dispose();
        }

        /// <summary>
        /// Returns an already completed awaitable, so no sound plays, when the VM ignores
        /// animations or the thread manager is simulating. Otherwise it builds a
        /// ScriptedAudioHandler.
        /// </summary>
        public ITeakAwaitable CreateScriptedAudioHandler(
            TeakFork fork, Guid assetKey, ITeakTransform followObject, Vector3? position, Quaternion? rotation, bool loop)
        {
            Assert.That(assetKey != Guid.Empty, "no audio file provided");
            // CreateInstance reads Position.Value and Rotation.Value when no follow object is
            // given, so both must be present in that case.
            Assert.That(followObject != null || (position.HasValue && rotation.HasValue), "no position info provided");

            if (fork.Vm.IsIgnoringAnimations || _teakThreadManager.IsSimulating)
            {
                return TeakAwaitable.Completed;
            }

            return ScriptedAudioHandlerHandlerFactory.Create(
                new ScriptedAudioHandler.Args
                {
                    AssetKey = assetKey,
                    FollowObject = followObject,
                    Position = position,
                    Rotation = rotation,
                    Loop = loop,
                });
        }

        public ITeakAwaitable CreatePointerInteractionHandler(
            TeakFork fork,
            ITeakTransform[] targets,
            TeakInteractionHandlerBase.ObjectInteractions interactionTypes,
            bool captureMissedClicks = false,
            bool returnBoolean = false,
            bool captureAnyClick = false,
            bool? startDragImmediately = null,
            int minimumTargets = 1)
        {
            // The minimum defaults to 1, which also guarantees that targets[0] exists for the
            // skipped-input result.
            Assert.That(targets != null && targets.Length >= minimumTargets, "not enough targets provided");

            // When input is skipped, the result is true if returnBoolean is set, otherwise the
            // first target. Example: returnBoolean false with targets {a, b} yields a, at once if
            // animations are ignored and after SkippedInputDelay otherwise.
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    // The cast to object lets the conditional combine a bool with an
                    // ITeakTransform.
                    return TeakAwaitable.FromResult(returnBoolean ? (object)true : targets[0]);
                }

                return WaitForSecondsHandlerFactory.Create(
                    new WaitForSecondsHandler.Args
                    {
                        TotalSeconds = TeakPersistentSettings.SkippedInputDelay.TotalSeconds,
                        Result = returnBoolean ? (object)true : targets[0],
                    });
            }

            // minimumTargets is used only by the assertion above and is not passed on to the
            // handler.
            return PointerInteractionHandlerFactory.Create(
                new PointerInteractionHandler.Args
                {
                    CaptureAnyClick = captureAnyClick,
                    StartDragImmediately = startDragImmediately,
                    ReturnBoolean = returnBoolean,
                    CaptureMissedClicks = captureMissedClicks,
                    InteractionTypes = interactionTypes,
                    Targets = targets,
                });
        }

        /// <summary>
        /// The skipped path completes with true, while the real button handler completes with null.
        /// </summary>
        public ITeakAwaitable CreateGuiButtonInteractionHandler(
            TeakFork fork,
            TeakGuiButton button,
            TeakGuiButtonInteractionHandler.InteractionTypes interaction)
        {
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    return TeakAwaitable.FromResult(true);
                }

                return WaitForSecondsHandlerFactory.Create(
                    new WaitForSecondsHandler.Args
                    {
                        TotalSeconds = TeakPersistentSettings.SkippedInputDelay.TotalSeconds,
                        Result = true,
                    });
            }

            return TeakGuiButtonInteractionHandlerFactory.Create(
                new TeakGuiButtonInteractionHandler.Args
                {
                    Button = button,
                    Interaction = interaction,
                });
        }

        /// <summary>
        /// Same skip pattern as the button version, with true as the skipped result.
        /// </summary>
        public ITeakAwaitable CreateGuiRepeatButtonInteractionHandler(
            TeakFork fork,
            TeakGuiRepeatButton button,
            TeakGuiRepeatButtonInteractionHandler.InteractionTypes interation)
        {
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    return TeakAwaitable.FromResult(true);
                }

                return WaitForSecondsHandlerFactory.Create(
                    new WaitForSecondsHandler.Args
                    {
                        TotalSeconds = TeakPersistentSettings.SkippedInputDelay.TotalSeconds,
                        Result = true,
                    });
            }

            return TeakGuiRepeatButtonInteractionHandlerFactory.Create(
                new TeakGuiRepeatButtonInteractionHandler.Args
                {
                    Button = button,
                    Interaction = interation,
                });
        }

        public ITeakAwaitable CreateGuiToolbarInteractionHandler(
            TeakFork fork,
            TeakGuiToolbar toolbar)
        {
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    // Skipped toolbars yield index 0, the same value the real handler reports
                    // before any click.
                    return TeakAwaitable.FromResult(default(int));
                }

                return WaitForSecondsHandlerFactory.Create(
                    new WaitForSecondsHandler.Args
                    {
                        TotalSeconds = TeakPersistentSettings.SkippedInputDelay.TotalSeconds,
                        Result = default(int),
                    });
            }

            return TeakGuiToolbarInteractionHandlerFactory.Create(
                new TeakGuiToolbarInteractionHandler.Args
                {
                    Toolbar = toolbar,
                });
        }

        public ITeakAwaitable CreateGuiToggleInteractionHandler(
            TeakFork fork,
            TeakGuiToggle toggle)
        {
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    // Skipped toggles yield true, as if the toggle had been switched on.
                    return TeakAwaitable.FromResult(true);
                }

                return WaitForSecondsHandlerFactory.Create(
                    new WaitForSecondsHandler.Args
                    {
                        TotalSeconds = TeakPersistentSettings.SkippedInputDelay.TotalSeconds,
                        Result = true,
                    });
            }

            return TeakGuiToggleInteractionHandlerFactory.Create(
                new TeakGuiToggleInteractionHandler.Args
                {
                    Toggle = toggle,
                });
        }

        /// <summary>
        /// No skip check: asset loads are awaited whatever the VM's input and animation flags are.
        /// </summary>
        public ITeakAwaitable CreateAssetLoadHandler(TeakFork fork, IAssetHandle assetHandle)
        {
            return AssetLoadHandlerFactory.Create(
                new TeakAssetLoadHandler.Args
                {
                    AssetHandle = assetHandle,
                });
        }

        /// <summary>
        /// Invoked by the SceneCamera subscription from Initialize, which keeps MainCamera current.
        /// </summary>
        void OnSceneCameraChanged(IMtCamera camera)
        {
            _mainCamera = camera;
        }
    }
}
