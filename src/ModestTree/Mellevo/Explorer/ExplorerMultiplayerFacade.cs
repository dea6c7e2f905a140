/*
 * Gathers the session user manager, the multiplayer client and the voice client into one object,
 * so callers can reach all three through read-only properties instead of resolving each one
 * separately.
 */
using ModestTree.Mellevo;
using UnityEngine;
using Zenject;
using WebSocket = BestHTTP.WebSocket.WebSocket;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerMultiplayerFacade : Kernel
    {
        readonly ExplorerUserManager _explorerUserManager;
        readonly ExplorerClient _explorerClient;
        readonly IVoipClient _voipClient;

        /// <summary>
        /// All three services are injected and stored unchanged.
        /// </summary>
        public ExplorerMultiplayerFacade(
            ExplorerUserManager explorerUserManager, 
            ExplorerClient explorerClient, 
            IVoipClient voipClient)
        {
            _explorerUserManager = explorerUserManager;
            _explorerClient = explorerClient;
            _voipClient = voipClient;
        }

        public ExplorerUserManager ExplorerUserManager
        {
            get { return _explorerUserManager; }
        }

        public ExplorerClient ExplorerClient
        {
            get { return _explorerClient; }
        }

        public IVoipClient VoipClient
        {
            get { return _voipClient; }
        }
    }
}
