/*
 * Connects a BasicSceneLoader to the loading popup. On initialization it marks the popup as
 * loading and forwards every progress value to it. When the loader reports completion, it clears
 * the loading state and runs an optional callback. Subscriptions are registered with AddTo so they
 * are disposed along with this object.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using UniRx;
using Zenject;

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
                .Subscribe(_ => OnSceneLoaded()).AddTo(this);

            _sceneLoader.Progress
                .Subscribe(_popupController.SetLoadingSceneProgress).AddTo(this);
        }

        void OnSceneLoaded()
        {
            _popupController.SetIsLoadingScene(false);

            // The callback is only bound when LoadingSceneLoader was given one, so it may be null.
            if (_extraCallback != null)
            {
                _extraCallback();
            }
        }
    }
}
