/*
 * Drives the critical error scene. Initialize queues ShowFeedbackScreen on the AsyncProcessor.
 * That method may poll the multiplayer server, then completes scene loading and shows a feedback
 * screen whose buttons depend on Settings, platform and whether a frontend scene is set. Both
 * buttons show loading and load the frontend scene, and the reconnect path also sets
 * PromptForLesson first. Dispose destroys the canvas GameObject before base disposal.
 */
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CriticalErrorRunner : DisposableCollectorBase, IInitializable
    {
        const string _defaultError = "There was an error.";

        readonly BasicSceneLoader _basicSceneLoader;
        readonly LoadingSceneLoader _sceneLoader;
        readonly AsyncProcessor _asyncProcessor;
        readonly PortalHelper _portalHelper;
        readonly FeedbackScreen _feedback;
        readonly MgCanvas _canvas;
        readonly Settings _settings;
        readonly ProductSceneSettings _sceneSettings;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Per-scene options, supplied through CriticalErrorSceneBinder's binding.
        /// </summary>
        public class Settings
        {
            public string ErrorMessage;
            public bool CanReturnToFrontend;
            public bool CanReconnectToRoom;
            /// <summary>
            /// When true, a server poll can enable the reconnect button even if CanReconnectToRoom
            /// is false.
            /// </summary>
            public bool CheckIfRoomAvailable;
        }

        public CriticalErrorRunner(
            BasicSceneLoader basicSceneLoader,
            LoadingSceneLoader sceneLoader,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper,
            FeedbackScreen feedback,
            MgCanvas canvas,
            Settings settings,
            ProductSceneSettings sceneSettings,
            SignalBus signalBus)
        {
            _basicSceneLoader = basicSceneLoader;
            _sceneLoader = sceneLoader;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _feedback = feedback;
            _canvas = canvas;
            _settings = settings;
            _sceneSettings = sceneSettings;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _asyncProcessor.Process(ShowFeedbackScreen());
        }

        public override void Dispose()
        {
            if (_canvas != null)
            {
                GameObject.Destroy(_canvas.gameObject);
            }

            base.Dispose();
        }

        async Task<bool> CheckIfRoomAvailable()
        {
            var roomId = _sceneSettings.Server.MultiplayerRoomId;
            var multiplayerServer = await _portalHelper.PollMultiplayerServer(roomId);

            // Returns false if the poll yields null or no user list; otherwise true only when the
            // current user id is in the room's users.
            return multiplayerServer?.Users != null && multiplayerServer.Users.Contains(ApiHelper.UserId);
        }

        async Task ShowFeedbackScreen()
        {
            Log.Info("Entered Critical Error Scene with the following settings: Frontend '{0}' Rejoin '{1}' Check '{2}'",
                _settings.CanReturnToFrontend, _settings.CanReconnectToRoom, _settings.CheckIfRoomAvailable);

            // Stays false when no check is requested, so reconnect then depends only on
            // CanReconnectToRoom.
            var canReconnectRoomCheck = false;
            if (_settings.CheckIfRoomAvailable)
            {
                canReconnectRoomCheck = await CheckIfRoomAvailable();
            }

            // Runs after the optional await, so loading completes only once the room check has
            // finished.
            _basicSceneLoader.CompleteLoading();

            var frontendSceneName = _sceneSettings.ProductInfo.FrontendScene;
            var returnToMenuText = "Quit to Menu";
            var showReconnectMessage = "Reconnect";

            // Branch order sets precedence. For example, frontend allowed, CanReconnectToRoom
            // false, room check true and a frontend scene set gives both buttons. If reconnect is
            // unavailable, WebGL shows only the message even when return is allowed.
            if (_settings.CanReturnToFrontend && !string.IsNullOrEmpty(frontendSceneName)
                && (_settings.CanReconnectToRoom || canReconnectRoomCheck))
            {
                _feedback.Show(
                    _canvas.RectTransform, _settings.ErrorMessage, returnToMenuText,
                    () => ReturnToFrontend(), showReconnectMessage, () => Reconnect());
            }
            else if (UnityPlatformHelper.IsWebGL)
            {
                _feedback.Show(_canvas.RectTransform, _settings.ErrorMessage);
            }
            else if (_settings.CanReturnToFrontend && !string.IsNullOrEmpty(frontendSceneName))
            {
                _feedback.Show(
                    _canvas.RectTransform, _settings.ErrorMessage, returnToMenuText, () => ReturnToFrontend());
            }
            else if ((_settings.CanReconnectToRoom || canReconnectRoomCheck) && !string.IsNullOrEmpty(frontendSceneName))
            {
                _feedback.Show(
                    _canvas.RectTransform, _settings.ErrorMessage, showReconnectMessage, () => Reconnect());
            }
            else
            {
                _feedback.Show(_canvas.RectTransform, _settings.ErrorMessage);
            }
            // Loading is hidden only after one of the feedback screens has been shown.
            _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
        }

        void ReturnToFrontend()
        {
            _asyncProcessor.Process(ReturnToFrontendAsync());
        }

        async Task ReturnToFrontendAsync()
        {
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);

            if (UnityPlatformHelper.IsVr)
            {
                // On VR the loading signal is given half a second before the scene load starts.
                await Awaiters.Seconds(0.5f);
            }

            _sceneLoader.LoadScene(_sceneSettings.ProductInfo.FrontendScene);
        }

        void Reconnect()
        {
            _asyncProcessor.ProcessAsync(ReconnectAsync());
        }

        async Task ReconnectAsync()
        {
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);

            if (UnityPlatformHelper.IsVr)
            {
                await Awaiters.Seconds(0.5f);
            }
            // Set before LoadScene so the frontend scene sees the flag when it loads.
            _sceneSettings.Frontend.PromptForLesson = true;

            _sceneLoader.LoadScene(_sceneSettings.ProductInfo.FrontendScene);
        }
    }
}
