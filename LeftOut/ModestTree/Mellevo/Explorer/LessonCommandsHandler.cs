/*
 * Launches the player scene, and turns connection events from the explorer client into logs, error
 * screens and loading screens. The launcher picks one of four load types from the VR flag and the
 * client's online status, and a latch blocks repeat launches. The default handler subscribes to
 * four client events in Initialize and removes the same four in Dispose, so Initialize must run
 * first. LessonCommandsHandler overrides those handlers. It fires at most one critical-error
 * signal and then disconnects voice. It also turns changes in client suspension into showing or
 * hiding the loading screen.
 */
using System;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendLauncher
    {
        readonly ExplorerClient _client;
        readonly ISceneLoader _sceneLoader;

        /// <summary>
        /// Set by the first TryLaunch call and cleared nowhere in this class, so every later call
        /// on the same instance returns without loading.
        /// </summary>
        bool _isLaunching;

        public ExplorerPlayerFrontendLauncher(
            ExplorerClient client, ISceneLoader sceneLoader)
        {
            _client = client;
            _sceneLoader = sceneLoader;
        }

        public bool IsLaunching
        {
            get { return _isLaunching; }
        }

        public void TryLaunch(Guid fileId, bool useVr)
        {
            if (_isLaunching)
            {
                return;
            }

            _isLaunching = true;
            // The settings are only read here so they can be logged before leaving.
            var settings = ProductSceneSettings.GetSceneSettings();

            Log.Info("Leaving frontend with the following settings:\n{0}", settings);
            // The client's online status is passed as the multiplayer flag. The completion
            // callback only writes a trace.
            _sceneLoader.LoadPlayer(GetLoadType(useVr, _client.IsOnline), fileId, () => Log.Trace("Lesson Loaded"));
        }

        /// <summary>
        /// For example, useVr true while offline gives StandaloneVr, and useVr false while online
        /// gives MultiplayerNonVr.
        /// </summary>
        SceneLoadTypes GetLoadType(bool useVr, bool isMultiplayer)
        {
            if (useVr)
            {
                if (isMultiplayer)
                {
                    return SceneLoadTypes.MultiplayerVr;
                }

                return SceneLoadTypes.StandaloneVr;
            }

            if (isMultiplayer)
            {
                return SceneLoadTypes.MultiplayerNonVr;
            }

            return SceneLoadTypes.StandaloneNonVr;
        }
    }

    public class ExplorerProtocolDefaultHandler : DisposableCollectorBase, IInitializable
    {
        protected readonly ExplorerClient _client;

        public ExplorerProtocolDefaultHandler(ExplorerClient client)
        {
            _client = client;
        }

        /// <summary>
        /// The handlers are virtual so subclasses can override them and call base. The four
        /// subscriptions here mirror the four removals in Dispose.
        /// </summary>
        public virtual void Initialize()
        {
            _client.Connected += OnConnected;
            _client.Disconnected += OnDisconnected;
            _client.ErrorRecieved += OnError;
            _client.PresenterChanged += OnPresenterChanged;
        }

        public override void Dispose()
        {
            _client.Connected -= OnConnected;
            _client.Disconnected -= OnDisconnected;
            _client.ErrorRecieved -= OnError;
            _client.PresenterChanged -= OnPresenterChanged;

            base.Dispose();
        }

        public virtual void OnConnected()
        {
            Log.Trace("Connected");
        }

        public virtual void OnDisconnected()
        {
            Log.Trace("Disconnected");
        }

        public virtual void OnError(string message)
        {
            Log.Trace("Error Message: {0}", message);
        }

        public virtual void OnPresenterChanged(ExCommandMessage msg)
        {
            Log.Trace("Set Presenter To {0}", msg.Name);
            // A presenter change is acknowledged to the client only here, so an override that
            // skips base would leave the command unacknowledged.
            _client.CommandComplete();
        }
    }

    public class LessonCommandsHandler : ExplorerProtocolDefaultHandler
    {
        /// <summary>
        /// Put in front of every reason passed to LoadErrorScene.
        /// </summary>
        const string _disconnectMessage = "You have been disconnected from the room: ";
        readonly IVoipClient _voipClient;
        readonly SignalBus _signalBus;

        Guid? _lessonAssetKey;
        bool _clientSuspended;
        /// <summary>
        /// Set by LoadErrorScene. Once true, later disconnects, errors and disconnect messages fire
        /// no further error signal, and nothing in this class clears it.
        /// </summary>
        bool _displayingError;

        public LessonCommandsHandler(
            ExplorerClient client,
            IVoipClient voipClient,
            SignalBus signalBus)
            : base(client)
        {
            _voipClient = voipClient;
            _signalBus = signalBus;
        }

        public override void Initialize()
        {
            base.Initialize();

            // AddTo(this) ties the suspension subscription to this collector, which base.Dispose
            // releases. The DisconnectRecieved event is removed by hand in Dispose.
            _client.ClientSuspendedStream.Subscribe(OnClientSuspended).AddTo(this);
            _client.DisconnectRecieved += OnDisconnectRecieved;
        }

        public override void Dispose()
        {
            _client.DisconnectRecieved -= OnDisconnectRecieved;
            base.Dispose();
        }

        public override void OnDisconnected()
        {
            // The message depends on Unity's reachability check at the moment of disconnect. The
            // base log still runs even when an error is already showing.
            if (!_displayingError)
            {
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    LoadErrorScene("Internet connection not available");
                }
                else
                {
                    LoadErrorScene("Connection Closed");
                }
            }
            base.OnDisconnected();
        }

        public override void OnError(string message)
        {
            if (!_displayingError)
            {
                LoadErrorScene(message);
            }
            base.OnError(message);
        }

        public void Reinitialize(Guid? lessonKey)
        {
            _lessonAssetKey = lessonKey;
        }

        void OnDisconnectRecieved(string reason)
        {
            if (!_displayingError)
            {
                LoadErrorScene(reason);
            }
        }

        void LoadErrorScene(string reason)
        {
            _displayingError = true;
            // The message is the prefix plus the reason, e.g. "Connection Closed" becomes "You
            // have been disconnected from the room: Connection Closed".
            _signalBus.Fire(
                new LoadCriticalErrorSignal(
                    _disconnectMessage + reason,
                    false,
                    true
                    ));
            // Voice is disconnected after the error signal is fired.
            _voipClient.Disconnect();
        }

        void OnClientSuspended(bool value)
        {
            // Only a change fires a signal: false to true shows loading, true to false hides it,
            // and a repeated value fires nothing.
            if (!_clientSuspended && value)
            {
                _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
            }
            else if (_clientSuspended && !value)
            {
                _signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
            }

            _clientSuspended = value;
        }
    }
}
