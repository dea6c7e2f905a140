/*
 * Hides the loading screen once an online client reports that command catch-up has completed, and
 * lets other code show or hide it directly. Hiding completes the optional scene loader, if one was
 * injected, and fires the hide signal. Showing only fires the show signal.
 */
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerLoadingScreenNotifier : DisposableCollectorBase, IInitializable
    {
        private readonly BasicSceneLoader _basicSceneLoader;
        private readonly ExplorerClient _client;
        private readonly SignalBus _signalBus;

        public ExplorerLoadingScreenNotifier([InjectOptional] BasicSceneLoader basicSceneLoader, ExplorerClient client, SignalBus signalBus)
        {
            _basicSceneLoader = basicSceneLoader;
            _client = client;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // The catch-up subscription is made only if the client is online at Initialize.
            // Offline, the screen closes only through an explicit CloseLoadScreen call.
            if (_client.IsOnline)
            {
                _client.CommandCatchUpCompletedStream.Subscribe(CommandCatchUpCompleted).AddTo(this);
            }
        }

        private void CommandCatchUpCompleted(bool value)
        {
            // A false value is ignored, so the screen never reopens from this stream.
            if (value)
            {
                CloseLoadScreen();
            }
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
