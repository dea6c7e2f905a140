/*
 * Fulfils the voice client contract with methods that do nothing, so dependent code can run
 * without a real voice connection.
 */
using ModestTree.Mellevo;

namespace ModestTree.Mellevo
{
    public class MockVoipClient : IVoipClient
    {
        public bool PushToTalkPressed { get; set; }
        /// <summary>
        /// Stays false, since nothing here ever sets it.
        /// </summary>
        public bool IsMuted { get; private set; }

        /// <summary>
        /// Each event starts with an empty delegate, so invoking it needs no null check.
        /// </summary>
        public event System.Action Connected = delegate { };
        public event System.Action Disconnected = delegate { };
        public event System.Action<string> ConnectionError = delegate { };

        public void Mute(bool mute)
        {
        }

        public void MuteUser( string username, bool mute )
        {
        }

        public void Deafen()
        {
        }

        public void Undeafen()
        {
        }

        /// <summary>
        /// Ignores every argument and raises no event.
        /// </summary>
        public void Connect( string host, int port, string username, string password, string channel )
        {
        }

        public void Reconnect()
        {
        }

        public void Disconnect()
        {
        }
    }
}
