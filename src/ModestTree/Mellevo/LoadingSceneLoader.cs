/*
 * Starts scene changes by switching to a dedicated "LoadingScene" and handing it the requested
 * scenes, the optional active scene, the completion-trigger flag, the extra bindings and the
 * completion callback through that scene's container, so the loading scene does the real work. The
 * single-scene overloads only wrap their argument in an array and forward to the matching
 * LoadScenes. Each LoadScenes call marks the loader busy, tells the popup controller and the
 * signal bus that loading has begun, waits briefly, then loads LoadingScene. The remaining methods
 * pass loading-screen settings straight to the popup controller.
 */
using System;
using System.Linq;
using ModestTree;
using ModestTree.Common;
using ModestTree.Util;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Mellevo
{
    public class LoadingSceneLoader : ILoadingSceneLoader
    {
        // This is actually probably not necessary because classes like BuildLoader have their own
        // mechanism to stop a second load while the first is still happening
        // However loads still need to be blocked while a loading screen is being shown
        bool _isLoading;

        readonly LoadingPopupController _popupController;
        readonly ZenjectSceneLoader _sceneLoader;
        readonly SignalBus _signalBus;

        public LoadingSceneLoader(
            ZenjectSceneLoader sceneLoader,
            LoadingPopupController popupController,
            SignalBus signalBus)
        {
            _popupController = popupController;
            _sceneLoader = sceneLoader;
            _signalBus = signalBus;
        }

        public void LoadScene(
            string scene,
            Action<DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            bool makeActiveAfterLoad = false,
            Action loadCompletedCallback = null)
        {
            // Wraps the one scene in an array and adapts the bindings callback by ignoring its
            // scene-name argument; e.g. LoadScene("Menu", makeActiveAfterLoad: true) becomes
            // LoadScenes(["Menu"], ..., activeSceneName "Menu"), while false passes null.
            LoadScenes(new[] { scene }, extraBindings == null ? null : (Action<string, DiContainer>)((x, c) => extraBindings(c)), customCompleteTrigger, makeActiveAfterLoad ? scene : null, loadCompletedCallback);
        }

        public void LoadScene(
            int sceneIndex,
            Action<DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            bool makeActiveAfterLoad = false,
            Action loadCompletedCallback = null)
        {
            // Same adaptation by build index; the cast to int? gives both branches of the
            // conditional a common type, so index 3 with makeActiveAfterLoad false passes null
            // rather than 3.
            LoadScenes(
                new[] { sceneIndex }, extraBindings == null ? null : (Action<int, DiContainer>)((x, c) => extraBindings(c)), customCompleteTrigger, makeActiveAfterLoad ? sceneIndex : (int?)null, loadCompletedCallback);
        }

        public async void LoadScenes(
            string[] scenes,
            Action<string, DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            string activeSceneName = null,
            Action loadCompletedCallback = null)
        {
            // A second call while one is in progress is logged and dropped, not queued.
            if (_isLoading)
            {
                Log.Error("Attempted to load scenes '{0}' while mid-load.", scenes.Join(", "));
                return;
            }
            Log.Info("Loading scenes '{0}'", scenes.Join(", "));
            // Set before the first await, so a call arriving during the delay or during the
            // LoadingScene load is rejected by the check above.
            _isLoading = true;
            // ShowLoading and HideLoading events do not actually show/hide the popup,
            // they notify the app that the loading screen is visible/not visible
            _popupController.SetIsLoadingScene(true);
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
            // Yields for half a second on VR and one frame elsewhere, so at least a frame passes
            // after ShowLoading fires before the Single-mode load replaces the open scenes.
            if (UnityPlatformHelper.IsVr)
            {
                await Awaiters.Seconds(0.5f);
            }
            else
            {
                await Awaiters.NextFrame;
            }
            // LoadSceneMode.Single unloads the currently open scenes; each binding below is
            // limited to BasicSceneLoader, or LoaderPopupUpdater for the callback, so no other
            // object in LoadingScene receives these values.
            await _sceneLoader.LoadSceneAsync("LoadingScene", LoadSceneMode.Single,
                container => {
                    // Bound even when null, so with no active scene requested BasicSceneLoader
                    // receives null under the "Active" id.
                    container
                        .BindInstance(activeSceneName)
                        .WithId("Active")
                        .WhenInjectedInto<BasicSceneLoader>();
                    container
                        .BindInstance(customCompleteTrigger)
                        .WhenInjectedInto<BasicSceneLoader>();
                    container
                        .BindInstance(scenes)
                        .WhenInjectedInto<BasicSceneLoader>();
                    container
                        .BindInstance(extraBindings)
                        .WhenInjectedInto<BasicSceneLoader>();
                    // The callback is bound only when one was supplied.
                    if (loadCompletedCallback != null)
                    {
                        container
                            .BindInstance(loadCompletedCallback)
                            .WhenInjectedInto<LoaderPopupUpdater>();
                    }
                });
            // Cleared once LoadingScene itself has loaded; the requested scenes are only passed
            // along as bindings, so a new request can be accepted before they finish loading.
            _isLoading = false;
        }

        /// <summary>
        /// Mirrors the string overload, keyed by build index; activeSceneIndex is bound as int?
        /// under the "Active" id.
        /// </summary>
        public async void LoadScenes(
            int[] sceneIndices,
            Action<int, DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            int? activeSceneIndex = null,
            Action loadCompletedCallback = null)
        {
            if (_isLoading)
            {
                Log.Error("Attempted to load scenes '{0}' while mid-load.", sceneIndices.Select(x => x.ToString()).Join(", "));
                return;
            }
            Log.Info("Loading scene at build indexes '{0}'", sceneIndices.Select(x => x.ToString()).Join(", "));
            _isLoading = true;
            // ShowLoading and HideLoading events do not actually show/hide the popup,
            // they notify the app that the loading screen is visible/not visible
            _popupController.SetIsLoadingScene(true);
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
            if (UnityPlatformHelper.IsVr)
            {
                await Awaiters.Seconds(0.5f);
            }
            else
            {
                await Awaiters.NextFrame;
            }
            await _sceneLoader.LoadSceneAsync("LoadingScene", LoadSceneMode.Single,
                container => {
                    container
                        .BindInstance(activeSceneIndex)
                        .WithId("Active")
                        .WhenInjectedInto<BasicSceneLoader>();
                    container
                        .BindInstance(customCompleteTrigger)
                        .WhenInjectedInto<BasicSceneLoader>();
                    container
                        .BindInstance(sceneIndices)
                        .WhenInjectedInto<BasicSceneLoader>();
                    container
                        .BindInstance(extraBindings)
                        .WhenInjectedInto<BasicSceneLoader>();
                    if (loadCompletedCallback != null)
                    {
                        container
                            .BindInstance(loadCompletedCallback)
                            .WhenInjectedInto<LoaderPopupUpdater>();
                    }
                });
            _isLoading = false;
        }

        /// <summary>
        /// Forwards straight to the popup controller; this class keeps no record of the forced
        /// state.
        /// </summary>
        public void SetForceLoadingScreenVisibility(bool isVisible)
        {
            _popupController.SetForceShowLoadingScreen(isVisible);
        }

        public void SetLoadingScreenText(string loadingText)
        {
            _popupController.SetMessage(loadingText);
        }

        public void SetLoadingScreenSplashScreen(bool showSplashScreen)
        {
            _popupController.SetUseSplashScreen(showSplashScreen);
        }
    }
}
