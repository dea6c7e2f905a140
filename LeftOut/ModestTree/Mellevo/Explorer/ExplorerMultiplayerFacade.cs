/*
 * Holds the explorer client and the voice client passed to its constructor and exposes each
 * through a read-only property, with no further behaviour of its own.
 */
using ModestTree.Mellevo;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerMultiplayerFacade : Kernel
    {
        private readonly ExplorerClient _explorerClient;

        private readonly IVoipClient _voipClient;

        public ExplorerClient ExplorerClient => _explorerClient;

        public IVoipClient VoipClient => _voipClient;

        public ExplorerMultiplayerFacade(ExplorerClient explorerClient, IVoipClient voipClient)
        {
            _explorerClient = explorerClient;
            _voipClient = voipClient;
        }
    }
}
