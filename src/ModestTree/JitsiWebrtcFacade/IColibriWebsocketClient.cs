using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace ModestTree.JitsiWebrtcFacade
{
	/// <summary>
	/// Each Connect should be paired with Disconnect.
	/// </summary>
	public interface IColibriWebsocketClient
	{
		/// <exception cref="System.Net.WebSockets.WebSocketException"/>
		Task Connect();

		void Disconnect();

		bool IsConnecting();
		bool IsConnectionOpen();

		/// <exception cref="System.Net.WebSockets.WebSocketException"/>
		void Send(string message);

		/// <summary>
		/// This is an antipattern, but in cases where we cant or dont
		/// want to directly handle the queue, 'WebSocketError' can be used instead
		/// </summary>
		ConcurrentQueue<string> ReceiveQueue { get; }

		/// <summary>
		/// Raised when the socket fails.
		/// </summary>
		event Action WebSocketError;
	}
}
