/*
 * Routes the streams of ExplorerXrControllerHandler to app actions: thumbstick tool streams fire
 * tool signals, the grip stream sets push-to-talk in the player settings while connected, and the
 * two menu buttons toggle the XR menu and its panels. All subscriptions are made in Initialize and
 * end with the collector's disposal.
 */
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerXrInteractionHandler : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Passed with each push-to-talk change to identify the left grip as its source.
        /// </summary>
        private const string PushToTalkHandleKey = "XrLeftControllerGrip";
        
        private readonly ExplorerXrControllerHandler _controllerHandler;
        private readonly PlayerSettingsModel _playerSettingsModel;
        private readonly PlayerUiFacade _playerUiFacade;
        private readonly ExplorerClient _explorerClient;
        private readonly IMgInputManager _inputManager;
        private readonly XrMenuHandler _xrMenuHandler;
        private readonly XrKeyboard _xrKeyboard;
        private readonly SignalBus _signalBus;

        public ExplorerXrInteractionHandler(
            ExplorerXrControllerHandler controllerHandler,
            PlayerSettingsModel playerSettingsModel,
            PlayerUiFacade playerUiFacade,
            ExplorerClient explorerClient,
            IMgInputManager inputManager,
            XrMenuHandler xrMenuHandler,
            XrKeyboard xrKeyboard,
            SignalBus signalBus)
        {
            _controllerHandler = controllerHandler;
            _playerSettingsModel = playerSettingsModel;
            _playerUiFacade = playerUiFacade;
            _explorerClient = explorerClient;
            _inputManager = inputManager;
            _xrMenuHandler = xrMenuHandler;
            _xrKeyboard = xrKeyboard;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Each subscription is added to the collector with AddTo(this), so disposing this handler
        /// stops all of them.
        /// </summary>
        public void Initialize()
        {
            _controllerHandler.OnNextToolStream
                .Subscribe(_ => OnNextTool())
                .AddTo(this);

            _controllerHandler.OnPreviousToolStream
                .Subscribe(_ => OnPreviousTool())
                .AddTo(this);

            _controllerHandler.OnFirstToolStream
                .Subscribe(_ => OnFirstTool())
                .AddTo(this);

            _controllerHandler.OnLastToolStream
                .Subscribe(_ => OnLastTool())
                .AddTo(this);

            _controllerHandler.OnPushToTalkStream
                .Subscribe(OnPushToTalk)
                .AddTo(this);

            _controllerHandler.OnDisplayMenuStream
                .Subscribe(_ => OnDisplayMenu())
                .AddTo(this);

            _controllerHandler.OnDisplaySettingsStream
                .Subscribe(_ => OnDisplaySettings())
                .AddTo(this);
        }

        private void OnNextTool()
        {
            // Zenject's TryFire skips signals that are not declared on the bus instead of
            // throwing.
            _signalBus.TryFire<NextToolSignal>();
        }

        private void OnPreviousTool()
        {
            _signalBus.TryFire<PreviousToolSignal>();
        }

        private void OnFirstTool()
        {
            _signalBus.TryFire<FirstToolSignal>();
        }

        private void OnLastTool()
        {
            _signalBus.TryFire<LastToolSignal>();
        }

        private void OnPushToTalk(bool pressed)
        {
            // Presses and releases are both dropped while the client is not connected.
            if (_explorerClient.IsConnected.Value)
            {
                _playerSettingsModel.SetPushToTalkPressed(pressed, PushToTalkHandleKey);
            }
        }

        private void OnDisplayMenu()
        {
            // With the menu shown and the settings panel visible, showMenu is true and the menu
            // stays open; with the menu shown on another panel, it is false and the menu closes;
            // with the menu hidden, it is true and the menu opens.
            bool hidingSettings = _xrMenuHandler.IsShowing && _playerUiFacade.PlayerUi.IsSettingsPanelVisible;

            // show the menu whenever the menu was hidden and when the hide button is pressed while settings are shown
            bool showMenu = !_xrMenuHandler.IsShowing || hidingSettings;
            
            // The reset signal below uses Fire rather than TryFire, so PlayerUiResetSignal must be
            // declared on the bus or the call throws.
            _xrMenuHandler.Show(showMenu);
            
            // reset whatever side panel is shown
            _signalBus.Fire(new PlayerUiResetSignal());

            // clear focus
            _inputManager.ClearFocus();
            // Hides the XR keyboard together with clearing focus, whichever way the menu was
            // toggled.
            _xrKeyboard.IsKeyboardVisible = false;
        }

        private void OnDisplaySettings()
        {
            // if the menu is already open, close it
            if (_xrMenuHandler.IsShowing && _playerUiFacade.PlayerUi.IsSettingsPanelVisible)
            {
                // hide the setting panel
                _xrMenuHandler.Show(false);

                // clear focus
                _inputManager.ClearFocus();
                // Hides the keyboard, since the menu closing leaves no field for it to type into.
                _xrKeyboard.IsKeyboardVisible = false;
            }
            else
            {
                // Covers both a hidden menu and a menu showing another panel: it opens the menu
                // and asks for the quit panel through Fire, so GoToQuitSignal must be declared.
                _xrMenuHandler.Show(true);
                _signalBus.Fire(new GoToQuitSignal());   
            }
        }
    }
}
