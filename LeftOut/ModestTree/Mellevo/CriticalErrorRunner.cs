/*
 * Runs the critical error scene by showing a feedback screen whose buttons depend on the injected
 * Settings. Initialize starts ShowFeedbackScreen on the AsyncProcessor. That routine can poll the
 * multiplayer room first, then completes loading and picks one of four button layouts. Each button
 * handler forces the loading screen on and reloads the product's entry scene. Dispose destroys the
 * canvas before the collected disposables are released.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CriticalErrorRunner : DisposableCollectorBase, IInitializable
    {
        private const string _defaultError = "There was an error.";

        private readonly BasicSceneLoader _basicSceneLoader;
        private readonly LoadingSceneLoader _sceneLoader;
        private readonly AsyncProcessor _asyncProcessor;
        
        private readonly PortalHelper _portalHelper;
        private readonly FeedbackScreen _feedback;
        private readonly MgCanvas _canvas;

        private readonly Settings _settings;

        public CriticalErrorRunner(BasicSceneLoader basicSceneLoader, LoadingSceneLoader sceneLoader,
            AsyncProcessor asyncProcessor, PortalHelper portalHelper, FeedbackScreen feedback,
            MgCanvas canvas, Settings settings)
        {
            _basicSceneLoader = basicSceneLoader;
            _sceneLoader = sceneLoader;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _feedback = feedback;
            _canvas = canvas;
            _settings = settings;
        }

        public void Initialize()
        {
            // The task is handed to AsyncProcessor and not awaited, so Initialize returns at once
            // and the feedback screen appears only after any room poll has finished.
            _asyncProcessor.Process(ShowFeedbackScreen());
        }

        public override void Dispose()
        {
            // The canvas comes from a prefab instantiated by the installer, so its game object is
            // destroyed here along with the runner.
            if (_canvas != null)
            {
                GameObject.Destroy(_canvas.gameObject);
            }

            base.Dispose();
        }

        private async Task<bool> CheckIfRoomAvailable()
        {
            var roomId = ProductSceneSettings.GetSceneSettings().Server.MultiplayerRoomId;
            var room = await _portalHelper.PollMultiplayerServer(roomId);

            // Rejoin counts as possible only if the server returned a room and that room's user
            // list contains this client's UserId; a null room gives false.
            return room != null && room.Users.Contains(PortalHelper.UserId);
        }

        private async Task ShowFeedbackScreen()
        {
            Log.Info("Entered Critical Error Scene with the following settings: Frontend '{0}' Rejoin '{1}' Check '{2}'",
                _settings.CanReturnToFrontend, _settings.CanReconnectToRoom, _settings.CheckIfRoomAvailable);

            var canRejoin = false;

            // When the flag is off, no request is made and canRejoin stays false, so only
            // CanReconnectToRoom can enable the Reconnect button.
            if (_settings.CheckIfRoomAvailable)
            {
                canRejoin = await CheckIfRoomAvailable();
            }

            // Loading is completed only after the optional poll, so the poll runs while the scene
            // is still in its loading phase.
            _basicSceneLoader.CompleteLoading();

            var entryScene = ProductSceneSettings.GetSceneSettings().ProductInfo.EntryScene;

            var frontendText = "Quit to Menu";
            var reconnectText = "Reconnect";

            // For example, CriticalErrorHandler binds (true, false, false): canRejoin stays false,
            // so this branch is skipped. The next branch shows only "Quit to Menu" if an entry
            // scene is set; otherwise the message is shown with no buttons.
            if (_settings.CanReturnToFrontend && !String.IsNullOrEmpty(entryScene) && 
                (_settings.CanReconnectToRoom || canRejoin))
            {
                _feedback.Show(_canvas.RectTransform, _settings.ErrorMessage, frontendText, 
                    () =>    // Load the frontend scene
                    {
                        ReturnToFrontend();
                    }, reconnectText, 
                    () => // Reload the product scene
                    {
                        Reconnect();
                    });
            }
            else if (_settings.CanReturnToFrontend && !String.IsNullOrEmpty(entryScene))
            {
                _feedback.Show(_canvas.RectTransform, _settings.ErrorMessage, frontendText, 
                    () =>    // Load the frontend scene
                    {
                        ReturnToFrontend();
                    });
            }
            else if (_settings.CanReconnectToRoom || canRejoin)
            {
                _feedback.Show(_canvas.RectTransform, _settings.ErrorMessage, reconnectText, 
                    () => // Reload the product scene
                    {
                        Reconnect();
                    });
            }
            else
            {
                _feedback.Show(_canvas.RectTransform, _settings.ErrorMessage);
            }

            // Releases the forced loading screen once the feedback screen is up; both button
            // handlers force it back on before they start a load.
            _sceneLoader.SetForceLoadingScreenVisibility(false);
        }

        private void ReturnToFrontend()
        {
            // The loading screen is forced visible before the load so it covers the scene change.
            _sceneLoader.SetForceLoadingScreenVisibility(true);

            var sceneSettings = ProductSceneSettings.GetSceneSettings();

            // If returning to the frontend, always prompt for a lesson.
            sceneSettings.Frontend.PromptForLesson = true;

            // Differs from Reconnect only by setting PromptForLesson first; both load the same
            // entry scene with the same arguments.
            _sceneLoader.LoadScene(sceneSettings.ProductInfo.EntryScene, null, false, true);
        }

        private void Reconnect()
        {
            _sceneLoader.SetForceLoadingScreenVisibility(true);

            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            _sceneLoader.LoadScene(sceneSettings.ProductInfo.EntryScene, null, false, true);
        }

        /// <summary>
        /// Filled and bound by CriticalErrorSceneInstaller.ApplyBindings, which restricts the
        /// instance to this runner.
        /// </summary>
        public class Settings
        {
            public string ErrorMessage;

            public bool CanReturnToFrontend;
            public bool CanReconnectToRoom;
            /// <summary>
            /// When true, a positive room poll enables Reconnect even if CanReconnectToRoom is
            /// false.
            /// </summary>
            public bool CheckIfRoomAvailable;
        }
    }
}
