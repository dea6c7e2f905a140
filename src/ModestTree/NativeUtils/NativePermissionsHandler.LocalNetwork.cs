using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public partial class NativePermissionsHandler
    {
        // Local network and full media library access are asked for only where the platform
        // prompts for them; as with location above, this build grants both without a prompt.
        public bool IsLocalNetworkAuthorized()
        {
            return true;
        }

        public Task<bool> RequestLocalNetwork(string ip, int port)
        {
            return Task.FromResult(true);
        }

        public bool IsFullMediaAccessAuthorized()
        {
            return true;
        }

        public Task<bool> RequestFullMediaAuthorized()
        {
            return Task.FromResult(true);
        }
    }
}
