/*
 * Provides two Zenject-initialized front-end handlers. The deep-link handler acts on deep link
 * changes only while the loading screen is hidden: it parses the link, applies it to the scene
 * settings and reloads the entry-point scene. The hotkey handler listens for Ctrl-modified
 * fallback key presses and, in builds that are neither public nor LTS, fires test fatal and
 * critical errors. Its handling is suppressed while Enabled is false or any lock is held.
 */
using System;
using UniRx;
using Zenject;
using ModestTree.Common;
using IUiRegistry = ModestTree.Util.IUiRegistry;
using IMgInputManager = ModestTree.Dalrelor.IMgInputManager;
using IMgKeyDownArgs = ModestTree.Dalrelor.IMgKeyDownArgs;
using Mgui = ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendDeeplinkHandler : DisposableCollectorBase, IInitializable
    {
        readonly ILoadingSceneLoader _loadingSceneLoader;
        readonly ICommandLineParser _commandLineParser;
        readonly ProductSceneSettings _sceneSettings;
        readonly DeepLinkHandler _deeplinkHandler;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Stays false until a ShowLoadingScreenSignal arrives with Show false, so deep links that
        /// change before then are dropped.
        /// </summary>
        bool _enabled = false;

        public ExplorerPlayerFrontendDeeplinkHandler(
            ILoadingSceneLoader loadingSceneLoader,
            ICommandLineParser commandLineParser,
            ProductSceneSettings sceneSettings,
            DeepLinkHandler deeplinkHandler,
            SignalBus signalBus)
        {
            _loadingSceneLoader = loadingSceneLoader;
            _commandLineParser = commandLineParser;
            _sceneSettings = sceneSettings;
            _deeplinkHandler = deeplinkHandler;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _deeplinkHandler.DeepLinkChangedStream.Subscribe(OnDeepLinkChanged).AddTo(this);
            _signalBus.Subscribe<ShowLoadingScreenSignal>(OnShowLoadingSignal);
        }

        public override void Dispose()
        {
            // The SignalBus subscription is removed here by hand; the stream subscription added
            // with AddTo(this) is released by base.Dispose.
            _signalBus.Unsubscribe<ShowLoadingScreenSignal>(OnShowLoadingSignal);
            base.Dispose();
        }

        void OnShowLoadingSignal(ShowLoadingScreenSignal signal)
        {
            _enabled = !signal.Show;
        }

        void OnDeepLinkChanged(string newDeepLink)
        {
            if (!_enabled)
            {
                return;
            }

            var commandLineOptions = _commandLineParser.ParseDeepLink(newDeepLink, true);
            // Settings are applied before LoadScene, so the entry-point scene loads with the deep
            // link's options.
            _deeplinkHandler.ApplyDeepLinkSettings(_sceneSettings, commandLineOptions);
            _loadingSceneLoader.LoadScene(_sceneSettings.ProductInfo.EntryPointScene);
        }
    }

    public class ExplorerPlayerFrontendHotkeyHandler
        : DisposableCollectorBase, IInitializable, IHotkeyHandler
    {
        readonly IMgInputManager _inputManager;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Counts AddLock calls not yet matched by RemoveLock; _isLocked stays true while the count
        /// is above zero.
        /// </summary>
        int _activeLocks;
        bool _enableDebugHotkeys;

        bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        bool _isLocked;

        public ExplorerPlayerFrontendHotkeyHandler(
            IMgInputManager inputManager,
            SignalBus signalBus)
        {
            _inputManager = inputManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // Evaluated once in Initialize, so later build checks do not change it.
            _enableDebugHotkeys = !BuildVersionHelper.IsPublicVersion() && !BuildVersionHelper.IsLtsVersion();
            _inputManager.FallbackEvents.KeyDown.Subscribe(OnKeyDown).AddTo(this);
        }

        public void AddLock()
        {
            ++_activeLocks;
            _isLocked = true;
        }

        public void RemoveLock()
        {
            // A RemoveLock at a count of zero is ignored. After two AddLock calls and one
            // RemoveLock, input stays locked.
            if (_activeLocks > 0)
            {
                --_activeLocks;

                if (_activeLocks == 0)
                {
                    _isLocked = false;
                }
            }
        }

        void OnKeyDown(IMgKeyDownArgs args)
        {
            // If we already used this key, or we are in a popup, then ignore this event.
            if (args.IsUsed || _isLocked || !_enabled || !args.IsControlDown)
            {
                return;
            }

            // Only P (fatal log) and L (critical error signal) are handled, and only together with
            // Ctrl.
            if (_enableDebugHotkeys)
            {
                switch (args.KeyCode)
                {
                    case Mgui.MgKeys.P:
                    {
                        Log.Fatal("Fatal Error Test");
                        break;
                    }
                    case Mgui.MgKeys.L:
                    {
                        _signalBus.Fire(new LoadCriticalErrorSignal("Critical Error Test"));
                        break;
                    }
                }
            }
        }
    }
}
