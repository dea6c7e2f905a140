/*
 * Holds constants for the explorer's UNet networking, namely the connection cap, the disconnect
 * timeout and a protocol version number. It builds the host topology from a connection config with
 * three channels.
 */
using UnityEngine.Networking;

namespace ModestTree.Mellevo.Explorer
{
    public static class Util
    {
        public const int MAX_CONNECTIONS = 50;
        public const int DISCONNECT_TIMEOUT = 5000;

        public static readonly int ProtocolVersion = 6;

        public static HostTopology GetTopology()
        {
            ConnectionConfig connectionConfig = new ConnectionConfig();
            // AddChannel assigns channel ids in the order of the calls, so these three are
            // channels 0, 1 and 2, and any code that sends on a channel index depends on this
            // order.
            connectionConfig.AddChannel(QosType.ReliableSequenced);
            connectionConfig.AddChannel(QosType.StateUpdate);
            connectionConfig.AddChannel(QosType.UnreliableFragmented);
            connectionConfig.DisconnectTimeout = DISCONNECT_TIMEOUT;

            return new HostTopology(connectionConfig, MAX_CONNECTIONS);
        }
    }
}
