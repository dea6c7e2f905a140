using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Zenject;

namespace ModestTree.Signalr
{
    /// <summary>
    /// One connection to a SignalR hub, made with a bearer token. The hub protocol is the
    /// Microsoft.AspNetCore.SignalR.Client package's.
    /// </summary>
    public class SignalrClient : IDisposable
    {
        readonly string _hubUrl;
        readonly string _bearerToken;

        HubConnection _connection;
        volatile bool _disposed;

        public SignalrClient(string hubUrl, string bearerToken)
        {
            _hubUrl = hubUrl;
            _bearerToken = bearerToken;
        }

        /// <summary>
        /// Raised when the connection closes after it was made, by the server or the network.
        /// </summary>
        public event Action Closed = delegate { };

        public bool Connected
        {
            get { return _connection != null && _connection.State == HubConnectionState.Connected; }
        }

        public void Initialize()
        {
            _connection = new HubConnectionBuilder()
                .WithUrl(_hubUrl, options => options.AccessTokenProvider = () => Task.FromResult(_bearerToken))
                .Build();

            _connection.Closed += error =>
            {
                Closed();
                return Task.CompletedTask;
            };
        }

        public void On(string methodName, Action handler)
        {
            _connection.On(methodName, handler);
        }

        /// <summary>
        /// Throws when the hub cannot be reached or refuses the token.
        /// </summary>
        public async Task TryConnecting()
        {
            try
            {
                await _connection.StartAsync();
            }
            catch (Exception) when (_disposed)
            {
                // Disposed while connecting (a newer connection replaced it): the package tells
                // that as a failure of each transport or as a cancel, by when it came.
                throw new OperationCanceledException();
            }
        }

        public Task Close()
        {
            return _connection.StopAsync();
        }

        public void Dispose()
        {
            _disposed = true;
            if (_connection != null)
            {
                _connection.DisposeAsync().AsTask().Wait();
                _connection = null;
            }
        }

        public class Factory : PlaceholderFactory<string, string, SignalrClient>
        {
        }
    }
}
