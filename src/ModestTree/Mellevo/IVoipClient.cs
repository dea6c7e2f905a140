/*
 * Declares what a voice chat client offers: connection lifecycle events, push-to-talk and mute
 * state, muting and deafening, and calls to connect, reconnect and disconnect.
 */
using System;

namespace ModestTree.Mellevo
{
    public interface IVoipClient
    {
        event Action Connected;
        event Action Disconnected;
        event Action<string> ConnectionError;

        /// <summary>
        /// Callers can set this, while IsMuted is read-only to them.
        /// </summary>
        bool PushToTalkPressed { get; set; }
        bool IsMuted { get; }

        void Mute(bool mute);
        // Mute a given user.
        void MuteUser( string username, bool mute );
        void Deafen();
        void Undeafen();

        void Connect(string host, int port, string username, string password, string channel);
        void Reconnect();
        void Disconnect();
    }
}
