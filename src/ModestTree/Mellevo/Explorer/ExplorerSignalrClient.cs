/*
 * Keeps one SignalR hub connection in step with the API URL and access token streams, reconnecting
 * whenever either changes while both are non-empty. Each change is handed to the async processor,
 * which runs ChangeSocketConnection; that call is serialised by a one-slot semaphore, disposes any
 * previous client through Disconnect, derives the hub URL, then creates, initialises and connects
 * a fresh client. Connection state goes out through ConnectionStateChanged, and a server
 * "SessionRevoked" message is relayed through SessionRevoked. Initialize must run first, since the
 * subscriptions it makes are what trigger every automatic reconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Signalr;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerSignalrClient : DisposableCollectorBase, IInitializable
    {
        private readonly SignalrClient.Factory _signalrClientFactory;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ProductSceneSettings _sceneSettings;
        /// <summary>
        /// One slot, so only one ChangeSocketConnection runs at a time and overlapping token and
        /// URL changes cannot build two clients at once.
        /// </summary>
        private readonly SemaphoreSlim _connectionLock = new SemaphoreSlim(1, 1);

        private SignalrClient _signalrClient;
        private bool _connected;
        private bool _connecting;
        private bool _disconnecting;
        private string _bearerToken;
        private string _hubUrl;

        private readonly Subject<bool> _connectionStateChanged = new Subject<bool>();
        private readonly Subject<Unit> _sessionRevoked = new Subject<Unit>();

        public ExplorerSignalrClient(
            SignalrClient.Factory signalrClientFactory,
            AsyncProcessor asyncProcessor,
            ProductSceneSettings sceneSettings)
        {
            _signalrClientFactory = signalrClientFactory;
            _asyncProcessor = asyncProcessor;
            _sceneSettings = sceneSettings;
        }

        public string HubUrl
        {
            get { return _hubUrl; }
        }

        public string BearerToken
        {
            get { return _bearerToken; }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        public bool Connecting
        {
            get { return _connecting; }
        }

        public IObservableRx<bool> ConnectionStateChanged
        {
            get { return _connectionStateChanged; }
        }

        public IObservableRx<Unit> SessionRevoked
        {
            get { return _sessionRevoked; }
        }

        public void Initialize()
        {
            _connected = false;

            // Both subscriptions are tied to this object's disposables, so disposing it stops
            // further reconnects.
            ApiHelper.AccessTokenStream.Subscribe(AccessTokenChanged).AddTo(this);
            ApiHelper.ApiUrlStream.Subscribe(ApiUrlChanged).AddTo(this);
        }

        private void AccessTokenChanged(string accessToken)
        {
            _asyncProcessor.Process(AccessTokenChangedAsync(accessToken));
        }

        private async Task AccessTokenChangedAsync(string accessToken)
        {
            // Both values are needed; when the token arrives while the URL is still empty it is
            // skipped, and the later URL change makes the connection instead.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(ApiHelper.ApiUrl))
            {
                return;
            }

            await ChangeSocketConnection(ApiHelper.ApiUrl, accessToken);
        }

        private void ApiUrlChanged(string apiUrl)
        {
            _asyncProcessor.Process(ApiUrlChangedAsync(apiUrl));
        }

        private async Task ApiUrlChangedAsync(string apiUrl)
        {
            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(ApiHelper.AccessToken))
            {
                return;
            }

            await ChangeSocketConnection(apiUrl, ApiHelper.AccessToken);
        }

        public async Task Disconnect()
        {
            // A second Disconnect made while the first still awaits Close returns at once instead
            // of closing and disposing the same client twice.
            if (_disconnecting)
            {
                return;
            }

            _disconnecting = true;

            if (_signalrClient != null)
            {
                TearDownClientEvents();

                if (_signalrClient.Connected)
                {
                    await _signalrClient.Close();
                }

                _connected = false;
                // Subscribers get false here even when the old client had never finished
                // connecting.
                _connectionStateChanged.OnNext(_connected);
                _signalrClient.Dispose();
            }

            _signalrClient = null;
            _disconnecting = false;
        }

        public async Task ChangeSocketConnection(string apiUrl, string bearerToken)
        {
            await _connectionLock.WaitAsync();
            try
            {
                _connecting = true;

                // The old client is closed and disposed first so its handlers and socket cannot
                // outlive the replacement.
                await Disconnect();

                var hubUrl = ApiUrlToHubUrl(apiUrl);
                _hubUrl = hubUrl;
                _bearerToken = bearerToken;

                _signalrClient = _signalrClientFactory.Create(hubUrl, bearerToken);
                _signalrClient.Initialize();

                SetupClientEvents();

                // Covers closes that happen after a successful connect, such as the server
                // dropping the link, which would otherwise leave Connected true.
                _signalrClient.Closed += () =>
                {
                    _connected = false;
                    _connecting = false;
                    _connectionStateChanged.OnNext(false);
                };

                await _signalrClient.TryConnecting();

                // Reached only when TryConnecting returns without throwing.
                _connected = true;
                _connecting = false;
                _connectionStateChanged.OnNext(_connected);
            }
            catch (Exception e)
            {
                // On failure the flags are cleared, the half-built client is disposed, and the
                // exception is rethrown to the caller.
                Log.ErrorException(e);

                _connected = false;
                _connecting = false;

                await Disconnect();
                throw;
            }
            finally
            {
                // Released even when rethrowing, so a later token or URL change can still
                // reconnect.
                _connectionLock.Release();
            }
        }

        private string ApiUrlToHubUrl(string apiUrl)
        {
            // Only scheme, host and port survive; the API URL's path and query are replaced by the
            // fixed hub path.
            var apiUri = new Uri(apiUrl);

            return new UriBuilder
            {
                Scheme = apiUri.Scheme,
                Host = apiUri.Host,
                Port = apiUri.Port,
                Path = "/hubs/useractivity",
            }.ToString();
        }

        private void TearDownClientEvents()
        {
        }

        private void SetupClientEvents()
        {
            // The server's "SessionRevoked" call carries no arguments and is forwarded as a single
            // Unit.
            _signalrClient.On("SessionRevoked", () => OnSessionRevoked());
        }

        private void OnSessionRevoked()
        {
            _sessionRevoked.OnNext(Unit.Default);
        }
    }
}
