using Zenject;

namespace ModestTree.Signalr
{
    public class SignalrClientInstaller : Installer<SignalrClientInstaller>
    {
        public override void InstallBindings()
        {
            // Each Create(hubUrl, bearerToken) gives a new client; its owner disposes it.
            Container.BindFactory<string, string, SignalrClient, SignalrClient.Factory>();
        }
    }
}
