/*
 * Hides the loading screen once the explorer client reports that command catch-up has finished. It
 * also lets callers show or hide the screen directly by firing ShowLoadingScreenSignal on the
 * signal bus. The scene loader is optional, so closing completes its loading only when one was
 * injected.
 */
using System;
using ModestTree.Common;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerLoadingScreenNotifier : DisposableCollectorBase, IInitializable
    {
        readonly BasicSceneLoader _basicSceneLoader;
        readonly ExplorerClient _explorerClient;
        readonly SignalBus _signalBus;

        public ExplorerLoadingScreenNotifier(
            [InjectOptional] BasicSceneLoader basicSceneLoader, ExplorerClient explorerClient, SignalBus signalBus)
        {
            _basicSceneLoader = basicSceneLoader;
            _explorerClient = explorerClient;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // The catch-up subscription is made only when IsConnected already has a value at
            // Initialize time; otherwise this class never closes the screen on its own. AddTo ties
            // the subscription's lifetime to this object.
            if (_explorerClient.IsConnected.HasValue)
                _explorerClient.CommandCatchUpCompleted.Subscribe(OnCommandCatchUpCompleted).AddTo(this);
        }

        private void OnCommandCatchUpCompleted(bool value)
        {
            // A false catch-up result leaves the screen as it is.
            if (value)
                CloseLoadScreen();
        }

        public void CloseLoadScreen()
        {
            _basicSceneLoader?.CompleteLoading();
            _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
        }

        public void OpenLoadScreen()
        {
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
        }
    }
}
