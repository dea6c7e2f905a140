/*
 * Payload saying whether the internet connection is up. The two static instances cover both
 * states, so senders can reuse them instead of allocating.
 */
namespace ModestTree.Common
{
    public class InternetConnectionChangedSignal
    {
        public static readonly InternetConnectionChangedSignal ConnectionLost = new InternetConnectionChangedSignal(false);

        public static readonly InternetConnectionChangedSignal ConnectionGained = new InternetConnectionChangedSignal(true);

        public InternetConnectionChangedSignal(bool isConnected)
        {
            this.IsConnected = isConnected;
        }

        public bool IsConnected { get; private set; }
    }
}
