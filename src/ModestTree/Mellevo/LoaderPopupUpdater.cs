/*
 * Connects a BasicSceneLoader to the LoadingPopupController. Initialize marks the popup as loading
 * a scene and forwards every progress value from the loader to the popup's slider. When the loader
 * reports that the scene has loaded, it clears the loading flag and then runs the optional extra
 * callback. AddTo ties both subscriptions to this object's lifetime.
 */
using UniRx;
using Zenject;
using ModestTree;
using System;

namespace ModestTree.Mellevo
{
    public class LoaderPopupUpdater : DisposableCollectorBase, IInitializable
    {
        readonly BasicSceneLoader _sceneLoader;
        readonly LoadingPopupController _popupController;
        readonly Action _extraCallback;

        public LoaderPopupUpdater(
            LoadingPopupController popupController,
            BasicSceneLoader sceneLoader,
            [InjectOptional]Action extraCallback)
        {
            _sceneLoader = sceneLoader;
            _popupController = popupController;
            _extraCallback = extraCallback;
        }

        public void Initialize()
        {
            _popupController.SetIsLoadingScene(true);

            _sceneLoader.SceneLoaded
                .Subscribe(_ => OnSceneLoaded())
                .AddTo(this);

            _sceneLoader.Progress
                .Subscribe(_popupController.SetLoadingSceneProgress)
                .AddTo(this);
        }

        private void OnSceneLoaded()
        {
            _popupController.SetIsLoadingScene(false);

            // The callback is injected with InjectOptional, so it is null when no Action binding
            // exists.
            if (_extraCallback != null)
            {
                _extraCallback();
            }
        }
    }
}
