/*
 * Turns XR off for a player without a headset by calling StopXr on the XR manager when Zenject
 * initializes the handler.
 */
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class NonXrPlayerHandler : IInitializable
    {
        private readonly ExplorerXrManager _xrManager;
        
        public NonXrPlayerHandler(ExplorerXrManager xrManager)
        {
           _xrManager = xrManager;
        }
        
        public void Initialize()
        {
            Log.Info("Stopping XR for NonVr Player");
            _xrManager.StopXr();
        }
    }
}
