/*
 * Closes the loading screen once the explorer client reports that its command catch-up finished,
 * and also lets callers show or hide that screen directly. Hiding completes the optional scene
 * loader when one was injected, then fires the hide signal on the signal bus.
 */
using System;
using ModestTree.Common;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerLoadingScreenNotifier : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerClient _explorerClient;
        private readonly BasicSceneLoader _basicSceneLoader;
        private readonly SignalBus _signalBus;

        public ExplorerLoadingScreenNotifier(
            [InjectOptional] BasicSceneLoader basicSceneLoader,
            ExplorerClient explorerClient,
            SignalBus signalBus)
        {
            _basicSceneLoader = basicSceneLoader;
            _explorerClient = explorerClient;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // The catch-up subscription is made only when IsConnected already holds a value at
            // initialization; otherwise nothing here closes the screen automatically.
            if (_explorerClient.IsConnected.HasValue)
            {
                _explorerClient.CommandCatchUpCompleted.Subscribe(OnCommandCatchUpCompleted).AddTo(this);
            }
        }

        private void OnCommandCatchUpCompleted(bool value)
        {
            // A false catch-up result leaves the screen as it is.
            if (value)
            {
                CloseLoadScreen();
            }
        }

        public void CloseLoadScreen()
        {
            // The loader is injected optionally and may be null; the hide signal fires either way.
            if (_basicSceneLoader != null)
            {
                _basicSceneLoader.CompleteLoading();
            }
            _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
        }

        public void OpenLoadScreen()
        {
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
        }
    }
}
