/*
 * Turns the first client error or disconnect into a critical-error signal and then disconnects
 * VOIP.
 */
using System;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonCommandsHandler : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerClient _explorerClient;
        private readonly IVoipClient _voipClient;
        private readonly SignalBus _signalBus;
        /// <summary>
        /// Set by LoadErrorScene and never reset here, so only the first error or disconnect
        /// reaches the signal bus; later ones are ignored.
        /// </summary>
        private bool _displayingError;

        private const string _disconnectMessage = "You have been disconnected from the room: ";

        public LessonCommandsHandler(ExplorerClient explorerClient, IVoipClient voipClient, SignalBus signalBus)
        {
            _explorerClient = explorerClient;
            _voipClient = voipClient;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // Both subscriptions are registered with this object through AddTo, tying their
            // lifetime to its disposal.
            _explorerClient.DisconnectReceived.Subscribe(OnDisconnectReceived).AddTo(this);
            _explorerClient.ErrorReceived.Subscribe(OnErrorReceived).AddTo(this);
        }

        public void OnErrorReceived(string message)
        {
            if(!_displayingError)
            {
                LoadErrorScene(message);
            }
        }

        private void OnDisconnectReceived(string reason)
        {
            if(!_displayingError)
            {
                LoadErrorScene(reason);
            }
        }

        private void LoadErrorScene(string reason)
        {
            _displayingError = true;

            // The reason is appended to the fixed disconnect prefix, so errors and disconnects
            // show the same lead-in text.
            _signalBus.Fire(new LoadCriticalErrorSignal($"{_disconnectMessage}{reason}", false, true));
            _voipClient.Disconnect();
        }
    }
}
