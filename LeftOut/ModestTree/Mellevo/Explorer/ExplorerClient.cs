/*
 * Keeps a Unity NetworkClient session with a shared multiplayer room. It connects, answers the
 * server's auth challenge, replays the server's command history, mirrors the user roster from
 * full-state messages and sends the local player's pose at a fixed rate. Commands from the server,
 * reassembled draw fragments and this client's own issued commands all go into one queue. Tick
 * hands them out one at a time to the matching event and waits for CommandComplete before
 * releasing the next. Issuing is refused until that queue first drains after a connect, and most
 * commands can only be sent by the presenter. Pausing the application disconnects, and unpausing
 * reconnects with the stored address, room, user id and token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Driven by Zenject through ITickable, so Tick runs once per frame and does all pose sending
    /// and all command dispatching; Dispose detaches from pause events and disconnects when online.
    /// </summary>
    public class ExplorerClient : ITickable, IDisposable
    {
        /// <summary>
        /// The only command types an online user who is not the presenter may send; IssueCommand
        /// checks this set when checkPresenter is true.
        /// </summary>
        public static readonly HashSet<ExCommandTypes> ValidUserCommands = new HashSet<ExCommandTypes>
        {
            ExCommandTypes.ToolLaserPointerTargetUpdated, ExCommandTypes.MuteUser
        };

        private readonly ExplorerUser.Factory _explorerUserFactory;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        private readonly UnityEventManager _eventManager;

        private NetworkClient _client;
        /// <summary>
        /// 1000 / 15 is about 66.7 ms, so poses go out at most about 15 times a second; with 16 ms
        /// frames the first Tick past the interval comes at 80 ms.
        /// </summary>
        private double _syncIntervalMS = 1000.0 / 15.0;
        private bool _isOnline;
        /// <summary>
        /// True from the moment Tick hands a command to its event until CommandComplete is called;
        /// while it is set no further command leaves the queue.
        /// </summary>
        private bool _commandProcessing;
        private bool _canProcessCommands = true;
        private bool _mute;
        /// <summary>
        /// Set only when a pause disconnects an online session, so the next unpause reconnects
        /// exactly once.
        /// </summary>
        private bool _shouldReconnectOnReturn;
        /// <summary>
        /// Connection details are kept after Connect so an unpause can reconnect with the same
        /// values.
        /// </summary>
        private string _address;
        private ushort _port;
        private string _userId = "";
        private string _room = "";
        private string _token = "";
        /// <summary>
        /// Last pause state reported by the event manager; OnDisconnected reads it to skip shutdown
        /// while paused.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// Reassembly buffer for incoming draw fragments, created on the first fragment 0 and
        /// emptied and reused after each completed shape.
        /// </summary>
        private MemoryStream _stream;
        private DateTime _lastSyncTime = DateTime.UtcNow;
        private PlayerSettingsUpdateMessage _playerSettings;
        /// <summary>
        /// Newest accepted full state; a later message with an older or equal timestamp is ignored.
        /// </summary>
        private FullStateMessage _lastStateUpdate;
        /// <summary>
        /// One message object reused for every send: SetPlayerState overwrites its fields and Tick
        /// sends whatever it holds at that moment.
        /// </summary>
        private PlayerUpdateMessage _playerUpdate = new PlayerUpdateMessage();
        /// <summary>
        /// The command Tick last dequeued and handed to its event, held until CommandComplete
        /// clears it.
        /// </summary>
        private ExCommandMessage _activeCommand;
        /// <summary>
        /// Single FIFO for server commands, assembled draw shapes and this client's own issued
        /// commands, so events fire in the order items were enqueued.
        /// </summary>
        private Queue<ExCommandMessage> _commandsQueue = new Queue<ExCommandMessage>();
        /// <summary>
        /// Roster keyed by user id, kept in step with the players of the latest accepted full
        /// state; entries are disposed when removed and on shutdown.
        /// </summary>
        private ReactiveDictionary<string, ExplorerUser> _userDictionary = new ReactiveDictionary<string, ExplorerUser>();
        /// <summary>
        /// False from each startup, and whenever processing is disabled, until a Tick finds the
        /// queue empty with nothing processing; IssueCommand refuses while it is false.
        /// </summary>
        private readonly ReactiveProperty<bool> _commandCatchUpCompleted = new ReactiveProperty<bool>(false);
        /// <summary>
        /// Raised when a pause disconnects the session and lowered when catch-up completes again.
        /// </summary>
        private readonly ReactiveProperty<bool> _clientSuspended = new ReactiveProperty<bool>(false);
        /// <summary>
        /// Presenter's user id, starting empty; changed by SetPresenter commands from the queue
        /// and, before the server confirms, by SetPresenter.
        /// </summary>
        private readonly ReactiveProperty<string> _presenter = new ReactiveProperty<string>(String.Empty);

        /// <summary>
        /// These connection events start with a no-op handler, so they can be invoked without a
        /// subscriber.
        /// </summary>
        public event Action Connected = () => {};
        public event Action Disconnected = () => {};
        public event Action<string> ErrorRecieved = y => {};
        /// <summary>
        /// Left null until subscribed; it carries either the server's disconnect reason or the
        /// local protocol-mismatch text.
        /// </summary>
        public event Action<string> DisconnectRecieved;
        public event Action InitialCommandsCompleted = () => {};
        public event Action<FullStateMessage> FullStateRecieved = y => {};

        /// <summary>
        /// Command events start null: CanTriggerCommandEvents keeps a command at the front of the
        /// queue until its event has at least one handler, and ProcessCommand invokes them without
        /// a null check.
        /// </summary>
        public event Action<ExCommandMessage> LessonChanged;
        public event Action<ExCommandMessage> SlideChanged;
        public event Action<ExCommandMessage> PresenterChanged;
        public event Action<ExCommandMessage> DisplayHidden;
        public event Action<ExCommandMessage> LaserPointerTargetUpdated;
        public event Action<ExCommandMessage> DummySceneObjectMoveStarted;
        public event Action<ExCommandMessage> DummySceneObjectMoveEnded;
        public event Action<ExCommandMessage> SceneObjectMoveStarted;
        public event Action<ExCommandMessage> SceneObjectMoveEnded;
        public event Action<ExCommandMessage> SceneObjectViewChanged;
        public event Action<ExCommandMessage> StateDataChanged;
        public event Action<ExCommandMessage> ActionTriggered;
        public event Action<ExCommandMessage> ShapesCleared;
        public event Action<ExCommandMessage> GroupTeleported;
        public event Action<ExCommandMessage> BeaconPlaced;
        public event Action<ExCommandMessage> BeaconLightsEnabled;
        public event Action<ExCommandMessage> BeaconRemoved;
        public event Action<ExCommandMessage> BeaconLightPillarEnabled;
        public event Action<ExCommandMessage> BeaconCircleAreaEnabled;
        public event Action<ExCommandMessage> UserKicked;
        public event Action<ExCommandMessage> UserMuted;
        public event Action<ExCommandMessage> DrawShapeAdded;

        /// <summary>
        /// Raised for scene object pose updates, which never pass through the command queue.
        /// </summary>
        public event Action<SceneObjectUpdateMessage> SceneObjectUpdated;

        public bool IsOnline => _isOnline;
        public bool CanProcessCommands
        {
            get => _canProcessCommands;
            set
            {
                Log.Info("CanProcessCommands set to '{0}'", value);
                _canProcessCommands = value;

                // Re-enabling while a LoadLesson is the active command completes it at once, so
                // the queue moves on without a separate CommandComplete call.
                if (_canProcessCommands && _activeCommand != null &&
                    _activeCommand.Type == ExCommandTypes.LoadLesson)
                {
                    CommandComplete();
                }

                // Disabling clears the catch-up flag, so IssueCommand refuses until a later Tick,
                // after re-enabling, finds the queue drained.
                if (!_canProcessCommands)
                {
                    _commandCatchUpCompleted.Value = false;
                }
            }
        }
        /// <summary>
        /// Offline, every user counts as presenter, so local use needs no presenter; online, the
        /// comparison ignores case, so "Ann" matches "ann".
        /// </summary>
        public bool IsPresenter => !_isOnline || _presenter.Value.Equals(_userId, StringComparison.OrdinalIgnoreCase);
        public double SyncIntervalMs => _syncIntervalMS;
        public string UserId => _userId;
        public string Presenter => _presenter.Value;
        public IEnumerable<string> UserIds => _userDictionary.Keys;
        public PlayerSettingsUpdateMessage PlayerSettings => _playerSettings;
        public IReadOnlyReactiveDictionary<string, ExplorerUser> UserDictionary => _userDictionary;
        public IReadOnlyReactiveProperty<bool> CommandCatchUpCompletedStream => _commandCatchUpCompleted;
        public IReadOnlyReactiveProperty<bool> ClientSuspendedStream => _clientSuspended;
        public IReadOnlyReactiveProperty<string> PresenterStream => _presenter;

        public ExplorerClient(
            ExplorerUser.Factory explorerUserFactory,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper,
            UnityEventManager eventManager)
        {
            _explorerUserFactory = explorerUserFactory;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _eventManager = eventManager;

            // Paired with the removal in Dispose so the event manager holds no handler after this
            // client is disposed.
            _eventManager.ApplicationPaused += OnApplicationPause;
        }

        public void Dispose()
        {
            _eventManager.ApplicationPaused -= OnApplicationPause;

            // Disconnect sends through the live client, so it only runs while online.
            if (_isOnline)
            {
                Disconnect("Shutting down");
            }
        }

        public void OnApplicationPause(bool pause)
        {
            // Pausing an online session disconnects it and remembers to reconnect; a pause while
            // offline changes nothing but _paused.
            if(pause && _isOnline)
            {
                _clientSuspended.Value = true;
                _shouldReconnectOnReturn = true;
                Log.Info("Application paused, disconnecting Explorer client");
                Disconnect("Suspending application");
            }

            // The reconnect reuses the details saved by the last Connect and clears the flag
            // first, so a second unpause does not reconnect again.
            if (!pause && _shouldReconnectOnReturn)
            {
                _shouldReconnectOnReturn = false;
                Log.Info("Application unpaused, reconnecting Explorer client");
                Connect(_address, _port, _room, _userId, _token);
            }

            // Stored after the branches above, so OnDisconnected sees the new pause state for any
            // disconnect notice that arrives later.
            _paused = pause;
        }

        public void Connect(string hostOrIP, ushort port, string room, string userId, string token)
        {
            // CreateClient disconnects any existing client first, so calling Connect twice
            // replaces the session instead of opening a second one.
            CreateClient();

            _address = hostOrIP;
            _port = port;
            _userId = userId;
            _room = room;
            _token = token;

            Log.Info($"[Multiplayer] Attempting to connect to ExplorerServer {_address}:{_port} room: {room}");
            // Returns before the session exists; OnAuth and then OnStartup follow as server
            // messages arrive, and only OnStartup sets IsOnline.
            _client.Connect(_address, (int)_port );
        }

        public void Disconnect(string reason = "Disconnecting")
        {
            Log.Info($"[Multiplayer] ExplorerServer: Disconnected desired - Starting to cleanup");
            // The reason goes out and the channels are flushed before shutdown, so the server
            // receives it before the client is torn down.
            _client.Send(ExplorerMessageTypes.ClientDisconnectMessage, new StringMessage(reason));
            _client.connection.FlushChannels();
            // Cleared so the next session does not report the previous session's settings.
            _playerSettings = null;
            ShutdownClient();
        }

        private void CreateClient()
        {
            // A client that was never shut down is disconnected first, so the assertion below
            // holds.
            if (_client != null)
            {
                Log.Warn("Trying to recreate the client before it fully shutdown");
                Disconnect("Disconnecting");
            }
            Assert.That(_client == null, "Explorer Client already exists.");

            Log.Info($"[Multiplayer] Starting Network Client: Max Connections - {Util.MaxConnections}, Timeout - {Util.ConnectionTimeoutInMs}");
            _client = new NetworkClient();
            // All handlers are registered before Connect is called, so the first server messages
            // are already routed.
            _client.Configure(Util.GetTopology());
            _client.RegisterHandler(MsgType.Error, OnError);
            _client.RegisterHandler(MsgType.Disconnect, OnDisconnected);
            _client.RegisterHandler(ExplorerMessageTypes.AuthChallengeMessage, OnAuth);
            _client.RegisterHandler(ExplorerMessageTypes.StartupMessage, OnStartup);
            _client.RegisterHandler(ExplorerMessageTypes.CommandMessage, OnCommand);
            _client.RegisterHandler(ExplorerMessageTypes.StateChange, OnStateChanged);
            _client.RegisterHandler(ExplorerMessageTypes.PlayerSettingsUpdateMessage, OnPlayerSettingsUpdated);
            _client.RegisterHandler(ExplorerMessageTypes.SceneObjectUpdateMessage, OnSceneObjectUpdated);
            _client.RegisterHandler(ExplorerMessageTypes.ShapeDrawMessage, OnDrawFragmentRecieved);
            _client.RegisterHandler(ExplorerMessageTypes.ClientDisconnectMessage, OnDisconnectRecieved);
        }

        /// <summary>
        /// Shared teardown for a local disconnect, a server disconnect message, a network error and
        /// a transport disconnect; IsOnline drops first, then every roster entry is disposed and
        /// the dictionary is emptied.
        /// </summary>
        private void ShutdownClient()
        {
            _isOnline = false;
            _client.Shutdown();
            _client = null;

            foreach (var player in _userDictionary.Values)
            {
                player.Dispose();
            }

            _userDictionary.Clear();
        }

        private void OnDisconnectRecieved(NetworkMessage netMsg)
        {
            // The server initiated this, so the client shuts down without sending its own
            // disconnect message.
            var message = netMsg.ReadMessage<StringMessage>();
            Log.Info("[Multiplayer] ExplorerServer: Disconnect message recieved - {0}", message.value);
            DisconnectRecieved?.Invoke(message.value);
            _client.connection.FlushChannels();
            ShutdownClient();
        }

        private void OnError(NetworkMessage netMsg)
        {
            var message = netMsg.ReadMessage<ErrorMessage>();
            // The raw error code is cast to NetworkError so both the number and its name are
            // logged and the name is passed to ErrorRecieved.
            var error = (NetworkError)message.errorCode;
            Log.Error("[Multiplayer] ExplorerServer: Error - {0} {1}", message.errorCode, error.ToString());
            ErrorRecieved?.Invoke(error.ToString());
            ShutdownClient();
        }

        private void OnDisconnected(NetworkMessage netMsg)
        {
            // A lastError other than Ok means the connection was dropped rather than closed
            // normally.
            if (netMsg.conn.lastError != NetworkError.Ok)
            {
                Log.Info("[Multiplayer] ExplorerServer: Disconnected - Forcibly disconnected '{0}'.",
                    netMsg.conn.lastError.ToString());
            }
            else
            {
                Log.Info("[Multiplayer] ExplorerServer: Disconnected");
            }

            //Since we don't control unity main thread all the time
            //This prevents calling the disconnect afterwards.
            if (!_paused)
            {
                ShutdownClient();
                Disconnected?.Invoke();
            }
        }

        private void OnAuth(NetworkMessage netMsg)
        {
            var authMSG = netMsg.ReadMessage<AuthChallengeMessage>();
            // The protocol check runs before any credentials are sent; on mismatch listeners get a
            // user-facing text while the server gets a separate reason.
            if (authMSG.ProtocolVersion != Util.ProtocolVersion)
            {
                Log.Info("[Multiplayer] ExplorerServer: Auth Challenge protocol version does not match - Client: '{0}' Server: '{1}'",
                    Util.ProtocolVersion, authMSG.ProtocolVersion);
                DisconnectRecieved?.Invoke(
                    "The servers protocol version does not match ours. Please verify you are up to date.");
                Disconnect("Client Protocol version does not match server.");
                return;
            }

            Log.Info("[Multiplayer] ExplorerServer: Connected - Recieved Auth Challenge");
            // The reply carries the room, user id and token saved by Connect, plus build version,
            // platform and protocol version.
            var responseMessage = new AuthResponseMessage();
            responseMessage.RoomId = _room;
            responseMessage.Username = _userId;
            responseMessage.Token = _token;
            responseMessage.Version = BuildVersionHelper.VersionInfo.ToString();
            responseMessage.Platform = UnityPlatformHelper.CurrentPlatform.ToString();
            responseMessage.ProtocolVersion = Util.ProtocolVersion;

            _client.Send(ExplorerMessageTypes.AuthResponseMessage, responseMessage);
        }

        private void OnStartup(NetworkMessage netMsg)
        {
            Log.Info("[Multiplayer] ExplorerServer: Connected - Authentication successful, processing Startup message");
            // Connected is raised before _isOnline is set, so its handlers still see IsOnline
            // false and IsPresenter true.
            if(Connected != null)
            {
                Connected();
            }
            _isOnline = true;
            var message = netMsg.ReadMessage<StartupMessage>();
            // The startup state goes through the same timestamp filter as later state messages and
            // fills the roster before any history is replayed.
            ProcessStateUpdate(message.CurrentState);


            // Anything still queued from an earlier session is discarded, and only the server's
            // history is replayed. Catch-up starts again for this session.
            _commandsQueue.Clear();
            _commandCatchUpCompleted.Value = false;
            // Example: a history of LoadLesson, MuteUser, KickUser, ChangeSlide raises UserMuted
            // now for the mute, drops the kick, and queues LoadLesson then ChangeSlide for Tick.
            foreach (var command in message.Commands)
            {
                if (command.Type != ExCommandTypes.KickUser)
                {
                    if (command.Type == ExCommandTypes.MuteUser)
                    {
                        UserMuted(command);
                    }
                    else
                    {
                        _commandsQueue.Enqueue(command);
                    }
                }
            }
            // Set directly, not through the setter, so the catch-up flag is not cleared again and the
            // following Ticks can replay the history.
            _canProcessCommands = true;
        }

        private void OnPlayerSettingsUpdated(NetworkMessage netMsg)
        {
            // Only stored; no event is raised, and callers read it through PlayerSettings.
            var message = netMsg.ReadMessage<PlayerSettingsUpdateMessage>();
            _playerSettings = message;
        }

        private void OnSceneObjectUpdated(NetworkMessage netMsg)
        {
            // Updates arriving while processing is disabled are dropped, not queued, so none are
            // replayed later.
            if (!_canProcessCommands)
            {
                return;
            }

            var message = netMsg.ReadMessage<SceneObjectUpdateMessage>();
            // The event may have no subscriber, so it is raised only when its invocation list is
            // non-empty.
            if (GetInvokeListCount(SceneObjectUpdated) != 0)
            {
                SceneObjectUpdated(message);
            }
        }

        private void OnDrawFragmentRecieved(NetworkMessage netMsg)
        {
            var message = netMsg.ReadMessage<DrawFragment>();
            // Fragment 0 starts a new shape; the buffer is created on the first one and reused
            // afterwards.
            if (message.FragmentNumber == 0)
            {
                if (_stream == null)
                {
                    //The stream grows with the fragments actually received.
                    _stream = new MemoryStream();
                }

                // The buffer must be empty here, since the last shape reset it on completion.
                Assert.That(_stream.Position == 0, "Unexpected data in temporary stream");
            }
            else if (_stream == null)
            {
                // Later fragments that arrive before any fragment 0 has created the buffer are
                // dropped.
                return;
            }

            _stream.Write(message.Bytes, 0, message.Bytes.Length);

            // Example: a shape sent as 3 fragments completes on fragment 2; a single fragment 0 of
            // 1 starts and completes in the same call.
            if (message.FragmentNumber == message.FragmentCount - 1)
            {
                // The assembled shape enters the command queue as DrawShapeAdd under the sender's
                // name, so it is dispatched in order with other commands.
                _commandsQueue.Enqueue(new ExCommandMessage
                {
                    Type = ExCommandTypes.DrawShapeAdd,
                    User = message.Username,
                    Bytes = _stream.ToArray()
                });

                // Position and length are both reset, so the next shape writes into an empty
                // buffer.
                _stream.Position = 0;
                _stream.SetLength(0);
            }
        }

        private void OnStateChanged(NetworkMessage netMsg)
        {
            var message = netMsg.ReadMessage<FullStateMessage>();
            // Periodic full states go through ProcessStateUpdate, which ignores any that are not
            // newer than the last one accepted.
            ProcessStateUpdate(message);
        }

        private void OnCommand(NetworkMessage netMsg)
        {
            var message = netMsg.ReadMessage<ExCommandMessage>();

            //if the command is userspecific, the current user the command is from, should still process it on connect,
            //so as to get initial ability state completed.
            _commandsQueue.Enqueue(message);
        }

        /// <summary>
        /// Each TriggerAction overload builds a TriggerAction command under this user and returns
        /// IssueCommand's result, which is false before catch-up or when an online non-presenter
        /// issues it.
        /// </summary>
        public bool TriggerAction(byte[] data)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.TriggerAction,
                User = _userId,
                Name = String.Empty,
                Bytes = data
            };

             return IssueCommand(command);
        }

        /// <summary>
        /// BooleanValue carries the caller's flag for how Name should be read.
        /// </summary>
        public bool TriggerAction(string source, byte[] data, bool sourceIsPid)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.TriggerAction,
                User = _userId,
                Name = source,
                Bytes = data,
                BooleanValue = sourceIsPid
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// Adds a pose to the command in LocalPosition and LocalRotation.
        /// </summary>
        public bool TriggerAction(string source, byte[] data, bool isSceneObject, Vector3 position, Quaternion rotation)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.TriggerAction,
                User = _userId,
                Name = source,
                Bytes = data,
                BooleanValue = isSceneObject,
                LocalPosition = position,
                LocalRotation = rotation
            };

            return IssueCommand(command);
        }

        public bool HideDisplayCommand()
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.HideDisplay,
                User = _userId
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// Unlike most commands here, this one and SceneObjectViewChange set no User.
        /// </summary>
        public bool StateDataChangeCommand(byte[] bytes)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.StateDataChange,
                Bytes = bytes
            };

            return IssueCommand(command);
        }

        public bool SceneObjectViewChange(byte[] bytes)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.SceneObjectViewChange,
                Bytes = bytes
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// The Pid is sent as its string form in Name, as in the other move commands.
        /// </summary>
        public bool StartSceneObjectMoveCommand(Pid id)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.StartSceneObjectMove,
                User = _userId,
                Name = id.ToString(),
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// The end of a move carries the final offset pose and a velocity.
        /// </summary>
        public bool EndSceneObjectMoveCommand(Pid id, Vector3 offsetPosition, Quaternion offsetRotation, Vector3 velocity)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.EndSceneObjectMove,
                User = _userId,
                Name = id.ToString(),
                LocalPosition = offsetPosition,
                LocalRotation = offsetRotation,
                Velocity = velocity,
            };

            return IssueCommand(command);
        }

        public bool StartDummySceneObjectMoveCommand(Pid id)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.StartDummySceneObjectMove,
                User = _userId,
                Name = id.ToString(),
            };

            return IssueCommand(command);
        }

        public bool EndDummySceneObjectMoveCommand(Pid id, Vector3 offsetPosition, Quaternion offsetRotation)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.EndDummySceneObjectMove,
                User = _userId,
                Name = id.ToString(),
                LocalPosition = offsetPosition,
                LocalRotation = offsetRotation
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// This type is in ValidUserCommands, so a user who is not the presenter may send it.
        /// </summary>
        public bool ToolLaserPointerTargetUpdatedCommand(string id)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.ToolLaserPointerTargetUpdated,
                User = _userId,
                Name = id
            };


            return IssueCommand(command);
        }

        /// <summary>
        /// The look-at point travels in LocalPosition and the per-user placement in Bytes.
        /// </summary>
        public bool ToolGroupTeleport(Vector3 lookAt, byte[] positionData)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.GroupTeleport,
                LocalPosition = lookAt,
                Bytes = positionData
            };

            return IssueCommand(command);
        }

        public bool ToolPlaceBeacon(byte[] beaconViewData)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.PlaceBeacon,
                Bytes = beaconViewData
            };

            return IssueCommand(command);
        }

        public bool ToolEnableBeaconLights(bool lightsEnabled)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.BeaconLightsEnabled,
                BooleanValue = lightsEnabled
            };

            return IssueCommand(command);
        }

        public bool ToolBeaconRemoved()
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.RemoveBeacon
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// Draws the shape locally at once through ProcessCommand, bypassing the queue, the
        /// catch-up gate and the presenter check; online, it then sends the same bytes in
        /// fragments. It returns true on every path.
        /// </summary>
        public bool ShapeAddCommand(Stream stream)
        {
            //body is split into multiple messages if the length of the body is larger than MaxByteArrayLength.
            //Based on https://developer.valvesoftware.com/wiki/Networking_Entities
            using (var ms = new MemoryStream())
            {
                // CopyTo reads the source to its end, so the stream is rewound below before it is
                // read again for fragmenting.
                stream.CopyTo(ms);
                var shapeAddCommand = new ExCommandMessage
                {
                    Type = ExCommandTypes.DrawShapeAdd,
                    User = _userId,
                    Bytes = ms.ToArray()
                };

                ProcessCommand(shapeAddCommand);
            }

            // Offline there is nobody to send to, so the local draw is all that happens.
            if (!_isOnline)
            {
                return true;
            }

            // The stream is cut into chunks of up to 1024 bytes: 2500 bytes become chunks of 1024,
            // 1024 and 452, with FragmentCount 3 and TotalLength 2500.
            var fragments = new List<byte[]>();
            var totalLength = 0;
            stream.Position = 0;
            while (true)
            {
                var buffer = new byte[1024];
                var count = stream.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                {
                    //No more data to read.
                    break;
                }

                // Only the final chunk can be short; it is trimmed so no padding bytes are sent.
                if (count < buffer.Length)
                {
                    Array.Resize(ref buffer, count);
                }

                fragments.Add(buffer);
                totalLength += count;
            }

            // Each fragment carries its index, the fragment count and the total length, which the
            // receiver uses to detect the last piece.
            for (var i = 0; i < fragments.Count; i++)
            {
                var fragment = new DrawFragment
                {
                    Username = _userId,
                    FragmentNumber = i,
                    FragmentCount = fragments.Count,
                    TotalLength = totalLength,
                    Bytes = fragments[i]
                };
                _client.Send(ExplorerMessageTypes.ShapeDrawMessage, fragment);
            }
            return true;
        }

        public bool ShapesClearCommand()
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.ShapesClear,
                User = _userId,
            };

            return IssueCommand(command);
        }

        public bool ChangeSlideCommand(Guid id)
        {
            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.ChangeSlide,
                User = _userId,
                Name = id.ToString()
            };

            return IssueCommand(command);
        }

        /// <summary>
        /// LoadLesson is issued first and resets the slide to Guid.Empty; because of &amp;&amp;,
        /// the slide command is issued only if the load was accepted.
        /// </summary>
        public bool ChangeLesson(Guid key)
        {
            var loadCommand = new ExCommandMessage()
            {
                Type = ExCommandTypes.LoadLesson,
                Name = key.ToString()
            };

            var slideCommand = new ExCommandMessage
            {
                Type = ExCommandTypes.ChangeSlide,
                User = _userId,
                Name = Guid.Empty.ToString()
            };

            return IssueCommand(loadCommand) && IssueCommand(slideCommand);
        }

        /// <summary>
        /// Offline there is no room to change, so this returns false without touching the
        /// presenter.
        /// </summary>
        public async Task<bool> SetPresenter(string userId)
        {
            if (!_isOnline)
            {
                return false;
            }

            // The presenter is changed locally before the server is asked, so PresenterStream
            // subscribers see it at once.
            _presenter.Value = userId;

            var success = await _portalHelper.ChangePresenter(_room, userId);
            // A null result sets the presenter to this client's own user id and returns false
            // without issuing any command.
            if (success == null)
            {
                _presenter.Value = UserId;
                return false;
            }

            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.SetPresenter,
                Name = userId
            };

            // By now the local presenter is already the target user, so IsPresenter would be false
            // unless that user is this client; the presenter check is skipped so the command is
            // still sent.
            return IssueCommand(command, checkPresenter: false);
        }

        /// <summary>
        /// Unlike most commands, a kick is not queued locally while offline; it returns false.
        /// </summary>
        public bool KickUser(string userId)
        {
            if (!_isOnline)
            {
                return false;
            }

            var command = new ExCommandMessage
            {
                Type = ExCommandTypes.KickUser,
                Name = userId
            };

            return IssueCommand(command);
        }

        public bool MuteUser(string userId, bool mute)
        {
            // The presenter may mute anyone, while other users may only mute themselves; MuteUser
            // is in ValidUserCommands, so IssueCommand lets either case through.
            if (IsPresenter || userId == UserId)
            {
                var command = new ExCommandMessage()
                {
                    Type = ExCommandTypes.MuteUser,
                    Name = userId,
                    BooleanValue = mute,
                    User = UserId
                };

                return IssueCommand(command);
            }
            return false;
        }

        /// <summary>
        /// Only fills the reused update message; nothing is sent until Tick finds the sync interval
        /// has passed.
        /// </summary>
        public void SetPlayerState(Vector3 basePosition, Quaternion baseRotation, Vector3 leftHandPosition,
            Quaternion leftHandRotation, Vector3 rightHandPosition, Quaternion rightHandRotation,
            bool leftHandEnabled, bool rightHandEnabled)
        {

            // DateTime.Ticks counts 100-nanosecond units, so receivers can order updates finely.
            _playerUpdate.UpdateTimeUTC = DateTime.UtcNow.Ticks;

            _playerUpdate.BasePosition = basePosition;
            _playerUpdate.BaseRotation = baseRotation;

            _playerUpdate.LeftHandPosition = leftHandPosition;
            _playerUpdate.LeftHandRotation = leftHandRotation;

            _playerUpdate.RightHandPosition = rightHandPosition;
            _playerUpdate.RightHandRotation = rightHandRotation;

            _playerUpdate.LeftHandEnabled = leftHandEnabled;
            _playerUpdate.RightHandEnabled = rightHandEnabled;
        }

        /// <summary>
        /// For callers without tracked hands: hand poses are reset to zero and identity and both
        /// hands are marked disabled.
        /// </summary>
        public void SetPlayerState(Vector3 basePosition, Quaternion baseRotation)
        {
            _playerUpdate.UpdateTimeUTC = DateTime.UtcNow.Ticks;

            _playerUpdate.BasePosition = basePosition;
            _playerUpdate.BaseRotation = baseRotation;

            _playerUpdate.LeftHandPosition = Vector3.zero;
            _playerUpdate.LeftHandRotation = Quaternion.identity;

            _playerUpdate.RightHandPosition = Vector3.zero;
            _playerUpdate.RightHandRotation = Quaternion.identity;

            _playerUpdate.LeftHandEnabled = false;
            _playerUpdate.RightHandEnabled = false;
        }

        /// <summary>
        /// Settings are built under this client's own user id, stored locally and sent.
        /// </summary>
        public void UpdatePlayerSettings(string voip, string camera, string touchCamera)
        {
            var message = new PlayerSettingsUpdateMessage()
            {
                Username = _userId,
                Voip = voip,
                Camera = camera,
                TouchCamera = touchCamera
            };

            IssuePlayerSettingsUpdate(message);
        }

        /// <summary>
        /// Both scene object update methods differ only in IsDummy, which tells receivers which
        /// kind of object Id names.
        /// </summary>
        public void UpdateSceneObject(Pid id, Vector3 offsetPosition, Quaternion offsetRotation)
        {
            var message = new SceneObjectUpdateMessage()
            {
                Id = id.ToString(),
                Username = _userId,
                IsDummy = false,
                Position = offsetPosition,
                Rotation = offsetRotation
            };

            IssueSceneObjectUpdate(message);
        }

        public void UpdateDummySceneObject(Pid id, Vector3 position, Quaternion rotation)
        {
            var message = new SceneObjectUpdateMessage()
            {
                Id = id.ToString(),
                Username = _userId,
                IsDummy = true,
                Position = position,
                Rotation = rotation
            };

            IssueSceneObjectUpdate(message);
        }

        /// <summary>
        /// Whoever handles a dispatched command must call this; until then _commandProcessing stays
        /// true and Tick dispatches nothing further.
        /// </summary>
        public void CommandComplete()
        {
            if (_activeCommand != null)
            {
                Log.Info("CommandComplete: {0}", _activeCommand.Type.ToString());
            }

            _activeCommand = null;
            _commandProcessing = false;
        }

        /// <summary>
        /// Order per frame: send the pose if due, then check whether catch-up has finished, then
        /// dispatch at most one queued command.
        /// </summary>
        public void Tick()
        {
            // Nothing is sent or replayed while command processing is disabled. Player updates are
            // sent only while online.
            if (_canProcessCommands)
            {
                var currentTime = DateTime.UtcNow;
                // The pose is sent only when strictly more than the interval has passed since the
                // last send.
                if (_isOnline && (currentTime - _lastSyncTime).TotalMilliseconds > _syncIntervalMS)
                {
                    // Pose, settings and scene object updates all use channel index 1, while
                    // commands and draw fragments use Send.
                    _client.SendByChannel(ExplorerMessageTypes.PlayerUpdateMessage, _playerUpdate, 1);
                    _lastSyncTime = currentTime;
                }

                // Catch-up completes on the first Tick that finds the queue empty and no command
                // outstanding; from then on IssueCommand accepts commands and the suspended flag
                // is cleared.
                if (!_commandCatchUpCompleted.Value && _commandsQueue.Count == 0 && !_commandProcessing)
                {
                    Log.Info("Initial Command queue finished");
                    _clientSuspended.Value = false;
                    _commandCatchUpCompleted.Value = true;
                }

                // At most one command is dispatched per Tick, and only when the previous one has
                // completed and its event has a handler.
                if (CanTriggerCommandEvents())
                {
                    var commandToProcess = _commandsQueue.Dequeue();
                    _activeCommand = commandToProcess;
                    Log.Info("Command Removed from queue: {0} {1}", commandToProcess.Type.ToString(), commandToProcess.Name);
                    _commandProcessing = true;
                    ProcessCommand(commandToProcess);
                }
            }
        }

        /// <summary>
        /// Only settings under this client's own user id are stored and sent.
        /// </summary>
        private void IssuePlayerSettingsUpdate(PlayerSettingsUpdateMessage message)
        {
            if (UserId == message.Username)
            {
                _playerSettings = message;
                _client.SendByChannel(ExplorerMessageTypes.PlayerSettingsUpdateMessage, message, 1);
            }
        }

        private void IssueSceneObjectUpdate(SceneObjectUpdateMessage message)
        {
            // Offline, the update is only raised locally.
            if (!_isOnline)
            {
                SceneObjectUpdated(message);
                return;
            }

            // Online, only the presenter sends and applies updates; anyone else's call is silently
            // dropped.
            if (IsPresenter)
            {
                _client.SendByChannel(ExplorerMessageTypes.SceneObjectUpdateMessage, message, 1);
                SceneObjectUpdated(message);
            }
        }

        /// <summary>
        /// Central gate for queued commands: false before catch-up; offline, the command is queued
        /// only locally; online, it is both sent and queued when allowed.
        /// </summary>
        private bool IssueCommand(ExCommandMessage message, bool checkPresenter = true)
        {
            if (!_commandCatchUpCompleted.Value)
            {
                return false;
            }

            // Offline, the local queue alone applies the command, and this counts as success.
            if (!_isOnline)
            {
                _commandsQueue.Enqueue(message);
                return true;
            }

            // With checkPresenter false any online user may send; otherwise the sender must be
            // presenter or the type must be in ValidUserCommands.
            if (!checkPresenter || IsPresenter || ValidUserCommands.Contains(message.Type))
            {
                _client.Send(ExplorerMessageTypes.CommandMessage, message);
                //We enqueue the command in addition to sending it through the net, so that we don't loopback when we dequeue it.
                _commandsQueue.Enqueue(message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raises the event matching the command type; any type missing from this switch is
        /// ignored.
        /// </summary>
        private void ProcessCommand(ExCommandMessage message)
        {
            switch (message.Type)
            {
                case ExCommandTypes.LoadLesson:
                    LessonChanged(message);
                    break;
                case ExCommandTypes.ChangeSlide:
                    SlideChanged(message);
                    break;
                case ExCommandTypes.SetPresenter:
                    // The presenter value is set before the event, so handlers already see the new
                    // Presenter and IsPresenter.
                    _presenter.Value = message.Name;
                    PresenterChanged(message);
                    break;
                case ExCommandTypes.HideDisplay:
                    DisplayHidden(message);
                    break;
                case ExCommandTypes.ToolLaserPointerTargetUpdated:
                    LaserPointerTargetUpdated(message);
                    break;
                case ExCommandTypes.TriggerAction:
                    ActionTriggered(message);
                    break;
                case ExCommandTypes.StartSceneObjectMove:
                    SceneObjectMoveStarted(message);
                    break;
                case ExCommandTypes.EndSceneObjectMove:
                    SceneObjectMoveEnded(message);
                    break;
                case ExCommandTypes.SceneObjectViewChange:
                    SceneObjectViewChanged(message);
                    break;
                case ExCommandTypes.StartDummySceneObjectMove:
                    DummySceneObjectMoveStarted(message);
                    break;
                case ExCommandTypes.EndDummySceneObjectMove:
                    DummySceneObjectMoveEnded(message);
                    break;
                case ExCommandTypes.StateDataChange:
                    StateDataChanged(message);
                    break;
                case ExCommandTypes.ShapesClear:
                    ShapesCleared(message);
                    break;
                case ExCommandTypes.GroupTeleport:
                    GroupTeleported(message);
                    break;
                case ExCommandTypes.PlaceBeacon:
                    BeaconPlaced(message);
                    break;
                case ExCommandTypes.BeaconLightsEnabled:
                    BeaconLightsEnabled(message);
                    break;
                case ExCommandTypes.RemoveBeacon:
                    BeaconRemoved(message);
                    break;
                case ExCommandTypes.DrawShapeAdd:
                    DrawShapeAdded(message);
                    break;
                case ExCommandTypes.KickUser:
                    UserKicked(message);
                    break;
                case ExCommandTypes.MuteUser:
                    UserMuted(message);
                    break;
            }
        }

        /// <summary>
        /// Applies a full state only when it is the first or strictly newer, then reconciles the
        /// roster and raises FullStateRecieved.
        /// </summary>
        private void ProcessStateUpdate(FullStateMessage stateMessage)
        {
            if (_lastStateUpdate == null || stateMessage.UpdateTimeUTC > _lastStateUpdate.UpdateTimeUTC)
            {
                _lastStateUpdate = stateMessage;

                // Roster reconciliation happens only when FullStateRecieved has a delegate.
                if (FullStateRecieved != null)
                {
                    var toRemove = ListPool<string>.Instance.Spawn();
                    var currentUsers = ListPool<string>.Instance.Spawn();

                    // Example: roster {a, b} and players {b, c}: c is created through the factory,
                    // b and c get the new player state, and a is removed and disposed.
                    foreach (var player in stateMessage.Players)
                    {
                        currentUsers.Add(player.UserId);
                        ExplorerUser user;
                        if (!_userDictionary.TryGetValue(player.UserId, out user))
                        {
                            user = _explorerUserFactory.Create(player.UserId);
                            _userDictionary.Add(player.UserId, user);
                        }

                        user.UpdatePlayerState(player);
                    }

                    //Slow but not every tick, this could also check the size of both lists
                    //and if the sized are equal, don't do anything.
                    foreach (var userId in _userDictionary.Keys)
                    {
                        if (!currentUsers.Contains(userId))
                        {
                            toRemove.Add(userId);
                        }
                    }

                    foreach (var userId in toRemove)
                    {
                        // Each user is removed from the dictionary before being disposed.
                        var user = _userDictionary[userId];
                        _userDictionary.Remove(userId);
                        user.Dispose();
                    }

                    // Both pooled lists are returned after use.
                    ListPool<string>.Instance.Despawn(toRemove);
                    ListPool<string>.Instance.Despawn(currentUsers);

                    // Raised only after the roster matches the message, so handlers see the
                    // updated UserDictionary.
                    FullStateRecieved(stateMessage);
                }
            }
        }

        /// <summary>
        /// Decides whether Tick may dequeue the front command: nothing may be outstanding, the
        /// queue must be non-empty, and the front command's event must have a handler.
        /// </summary>
        private bool CanTriggerCommandEvents()
        {
            //we check if command processing is done before checking length incase the stream is momentarily empty
            if (_commandProcessing)
            {
                return false;
            }

            if (_commandsQueue.Count == 0)
            {
                return false;
            }

            var invokeListCount = 0;
            // The front command is only peeked, so a command with no handler stays first and
            // blocks the commands behind it until a handler subscribes.
            var command = _commandsQueue.Peek();
            switch (command.Type)
            {
                case ExCommandTypes.LoadLesson:
                    invokeListCount = GetInvokeListCount(LessonChanged);
                    break;
                case ExCommandTypes.ChangeSlide:
                    invokeListCount = GetInvokeListCount(SlideChanged);
                    break;
                case ExCommandTypes.SetPresenter:
                    invokeListCount = GetInvokeListCount(PresenterChanged);
                    break;
                case ExCommandTypes.HideDisplay:
                    invokeListCount = GetInvokeListCount(DisplayHidden);
                    break;
                case ExCommandTypes.ToolLaserPointerTargetUpdated:
                    invokeListCount = GetInvokeListCount(LaserPointerTargetUpdated);
                    break;
                case ExCommandTypes.TriggerAction:
                    invokeListCount = GetInvokeListCount(ActionTriggered);
                    break;
                case ExCommandTypes.StartSceneObjectMove:
                    invokeListCount = GetInvokeListCount(SceneObjectMoveStarted);
                    break;
                case ExCommandTypes.EndSceneObjectMove:
                    invokeListCount = GetInvokeListCount(SceneObjectMoveEnded);
                    break;
                case ExCommandTypes.SceneObjectViewChange:
                    invokeListCount = GetInvokeListCount(SceneObjectViewChanged);
                    break;
                case ExCommandTypes.StartDummySceneObjectMove:
                    invokeListCount = GetInvokeListCount(DummySceneObjectMoveStarted);
                    break;
                case ExCommandTypes.EndDummySceneObjectMove:
                    invokeListCount = GetInvokeListCount(DummySceneObjectMoveEnded);
                    break;
                case ExCommandTypes.StateDataChange:
                    invokeListCount = GetInvokeListCount(StateDataChanged);
                    break;
                case ExCommandTypes.ShapesClear:
                    invokeListCount = GetInvokeListCount(ShapesCleared);
                    break;
                case ExCommandTypes.GroupTeleport:
                    invokeListCount = GetInvokeListCount(GroupTeleported);
                    break;
                case ExCommandTypes.PlaceBeacon:
                    invokeListCount = GetInvokeListCount(BeaconPlaced);
                    break;
                case ExCommandTypes.BeaconLightsEnabled:
                    invokeListCount = GetInvokeListCount(BeaconLightsEnabled);
                    break;
                case ExCommandTypes.RemoveBeacon:
                    invokeListCount = GetInvokeListCount(BeaconRemoved);
                    break;
                case ExCommandTypes.DrawShapeAdd:
                    invokeListCount = GetInvokeListCount(DrawShapeAdded);
                    break;
                case ExCommandTypes.KickUser:
                    invokeListCount = GetInvokeListCount(UserKicked);
                    break;
                case ExCommandTypes.MuteUser:
                    invokeListCount = GetInvokeListCount(UserMuted);
                    break;
            }

            // A type missing from the switch above keeps a count of zero, so such a command would
            // never leave the queue.
            if (invokeListCount == 0)
            {
                Log.Info("Cant do next command because no delegates {0} {1}", command.Type, command.Name);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns how many delegates are subscribed to the event, or zero when it is null.
        /// </summary>
        private int GetInvokeListCount<T>(Action<T> action)
        {
            if (action != null)
            {
                return action.GetInvocationList().Length;
            }

            return 0;
        }
    }
}
