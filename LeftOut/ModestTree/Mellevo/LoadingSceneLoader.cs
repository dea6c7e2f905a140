/*
 * Switches scenes behind a loading screen. Each request turns on the popup, fires
 * ShowLoadingScreenSignal and waits a frame. It then replaces the current scenes with the scene
 * named LoadingScene, passing the request into that scene's container as bindings aimed at
 * BasicSceneLoader and LoaderPopupUpdater. The single-scene overloads only adapt their arguments
 * to the list forms. The last two methods forward visibility and text to the popup controller.
 */
using Zenject;
using ModestTree.Util;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModestTree.Mellevo
{
    public class LoadingSceneLoader
    {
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
            // The list loader calls extra bindings once per scene with its name; this wrapper
            // drops the name because only one scene is loaded.
            Action<string, DiContainer> extraBindingsLambda = null;

            if (extraBindings != null)
            {
                extraBindingsLambda = (name, container) => extraBindings(container);
            }

            // makeActiveAfterLoad becomes the scene's own name, which BasicSceneLoader makes
            // active after loading.
            LoadScenes(
                new string[] { scene }, extraBindingsLambda, customCompleteTrigger,
                makeActiveAfterLoad ? scene : null, loadCompletedCallback);
        }

        public void LoadScene(
            int sceneIndex,
            Action<DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            bool makeActiveAfterLoad = false,
            Action loadCompletedCallback = null)
        {
            Action<int, DiContainer> extraBindingsLambda = null;

            if (extraBindings != null)
            {
                extraBindingsLambda = (index, container) => extraBindings(container);
            }

            // Stays null unless activation is requested, in which case no scene is made active by
            // index.
            int? activeSceneIndex = null;

            if (makeActiveAfterLoad)
            {
                activeSceneIndex = sceneIndex;
            }

            LoadScenes(
                new int[] { sceneIndex }, extraBindingsLambda, customCompleteTrigger,
                activeSceneIndex, loadCompletedCallback);
        }

        /// <summary>
        /// As an async void method it returns to the caller at the first await, and the load
        /// carries on over later frames; callers learn about completion only through
        /// loadCompletedCallback.
        /// </summary>
        public async void LoadScenes(
            string[] scenes,
            Action<string, DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            string activeSceneName = null,
            Action loadCompletedCallback = null)
        {
            Log.Info("Loading scenes '{0}'", scenes.Join(", "));

            // Both happen before the frame wait, so the loading state is set for at least one
            // frame before LoadingScene is requested.
            _popupController.SetIsLoadingScene(true);
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);

            await Awaiters.NextFrame;

            // Single mode replaces all loaded scenes with LoadingScene, and the lambda adds
            // bindings to that scene's container.
            await _sceneLoader.LoadSceneAsync(
                "LoadingScene", LoadSceneMode.Single,
                (container) =>
                {
                    // Every binding is restricted to BasicSceneLoader, so plain values such as a
                    // bool or a string array are not offered to other types that ask for the same
                    // type.
                    container.BindInstance(activeSceneName).WithId("Active").WhenInjectedInto<BasicSceneLoader>();
                    container.BindInstance(customCompleteTrigger).WhenInjectedInto<BasicSceneLoader>();
                    container.BindInstance(scenes).WhenInjectedInto<BasicSceneLoader>();
                    container.BindInstance(extraBindings).WhenInjectedInto<BasicSceneLoader>();

                    // Bound only when present, because LoaderPopupUpdater accepts the callback as
                    // optional.
                    if (loadCompletedCallback != null)
                    {
                        container.BindInstance(loadCompletedCallback).WhenInjectedInto<LoaderPopupUpdater>();
                    }
                });
        }

        public async void LoadScenes(
            int[] sceneIndices,
            Action<int, DiContainer> extraBindings = null,
            bool customCompleteTrigger = false,
            int? activeSceneIndex = null,
            Action loadCompletedCallback = null)
        {
            Log.Info("Loading scene at build indexes '{0}'", sceneIndices.Select(x => x.ToString()).Join(", "));

            _popupController.SetIsLoadingScene(true);
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);

            await Awaiters.NextFrame;

            await _sceneLoader.LoadSceneAsync(
                "LoadingScene", LoadSceneMode.Single,
                (container) =>
                {
                    // Same flow as the name overload, but the index array and the int? active
                    // index fill the index-based fields of BasicSceneLoader.
                    container.BindInstance(activeSceneIndex).WithId("Active").WhenInjectedInto<BasicSceneLoader>();
                    container.BindInstance(customCompleteTrigger).WhenInjectedInto<BasicSceneLoader>();
                    container.BindInstance(sceneIndices).WhenInjectedInto<BasicSceneLoader>();
                    container.BindInstance(extraBindings).WhenInjectedInto<BasicSceneLoader>();

                    if (loadCompletedCallback != null)
                    {
                        container.BindInstance(loadCompletedCallback).WhenInjectedInto<LoaderPopupUpdater>();
                    }
                });
        }

        public void SetForceLoadingScreenVisibility(bool isVisible)
        {
            // A forced display keeps the popup visible independently of scene loading, though an
            // active scene load still decides which progress is shown.
            _popupController.SetForceShowLoadingScreen(isVisible);
        }

        public void SetLoadingScreenText(string loadingText)
        {
            _popupController.SetMessage(loadingText);
        }
    }
}
