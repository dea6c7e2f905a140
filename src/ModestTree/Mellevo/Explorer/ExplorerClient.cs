/*
 * Keeps a client in a shared multiplayer session over a binary WebSocket: it answers the server's
 * auth challenge, takes the startup backlog, and then runs one ordered stream of commands.
 * OnReceive turns each frame into a Message envelope and routes it by type. Commands join a queue
 * that Tick drains one at a time, handing each to the delegates registered for its type through
 * SubscribeToCommand. A handler must call CommandComplete before Tick will dispatch the next
 * queued command. Tick also sends the local player state and the latest scene object update at
 * most about 15 times a second. While connected, locally issued commands are sent and also queued,
 * so they run through the same handlers as remote ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BestHTTP.PlatformSupport.Memory;
using BestHTTP.WebSocket;
using ModestTree;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using WebSocket = BestHTTP.WebSocket.WebSocket;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Zenject drives the lifecycle. Initialize registers the client's own Presenter and
    /// StateDataChanged handlers, Dispose removes them and closes the socket, and LateDispose warns
    /// about any handler still subscribed.
    /// </summary>
    public class ExplorerClient : ITickable, System.IDisposable, ILateDisposable, IInitializable
    {
        private readonly SerializationManager _serializationManager;
        private readonly PortalHelper _portalHelper;

        private bool _paused;

        /// <summary>
        /// The constructor copies the current values of these event fields into _commandHandlers.
        /// Because delegates are immutable, later subscriptions change the dictionary entries and
        /// not these fields.
        /// </summary>
        private event System.Action<CommandMessage> _lessonChanged;
        private event System.Action<CommandMessage> _stateChanged;
        private event System.Action<CommandMessage> _presenterChanged;
        private event System.Action<CommandMessage> _displayHidden;
        private event System.Action<CommandMessage> _laserPointerTargetUpdated;
        private event System.Action<CommandMessage> _dummySceneObjectMoveStarted;
        private event System.Action<CommandMessage> _dummySceneObjectMoveEnded;
        private event System.Action<CommandMessage> _sceneObjectMoveStarted;
        private event System.Action<CommandMessage> _sceneObjectMoveEnded;
        private event System.Action<CommandMessage> _stateDataChanged;
        private event System.Action<CommandMessage> _actionTriggered;
        private event System.Action<CommandMessage> _shapesCleared;
        private event System.Action<CommandMessage> _groupTeleported;
        private event System.Action<CommandMessage> _beaconPlaced;
        private event System.Action<CommandMessage> _beaconLightsEnabled;
        private event System.Action<CommandMessage> _beaconRemoved;
        private event System.Action<CommandMessage> _userKicked;
        private event System.Action<CommandMessage> _userInvited;
        private event System.Action<CommandMessage> _userMuted;
        private event System.Action<CommandMessage> _drawShapeAdded;

        /// <summary>
        /// Rx subjects that pass decoded server data to subscribers through the read-only stream
        /// properties below.
        /// </summary>
        readonly Subject<StateNetworkChangeData> _onStateChangeDataReceivedStream = new Subject<StateNetworkChangeData>();
        readonly Subject<FullStateMessage> _onFullStateMessageReceivedStream = new Subject<FullStateMessage>();
        readonly Subject<UserMessage> _onUserMessageReceivedStream = new Subject<UserMessage>();
        readonly Subject<string> _disconnectReceived = new Subject<string>();
        readonly Subject<string> _errorReceived = new Subject<string>();
        readonly Subject<Unit> _connected = new Subject<Unit>();

        /// <summary>
        /// Latest scene object update from the presenter, resent by Tick every interval until an
        /// end-move command sets it back to null.
        /// </summary>
        private SceneObjectUpdateMessage _sceneObjectUpdateMessage;

        readonly ReactiveProperty<string> _presenter = new ReactiveProperty<string>(string.Empty);
        /// <summary>
        /// Becomes true only after the startup backlog has drained. Until then, IssueCommand and
        /// IssueSceneObjectUpdate refuse local input, and received scene updates are dropped.
        /// </summary>
        readonly ReactiveProperty<bool> _commandCatchUpCompleted = new ReactiveProperty<bool>();
        /// <summary>
        /// Set only in OnPresenterChanged by an exact, case-sensitive comparison. It decides
        /// whether IssueCommand may send any command type or only the user-allowed ones.
        /// </summary>
        readonly ReactiveProperty<bool> _isPresenter = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isConnected = new ReactiveProperty<bool>();

        /// <summary>
        /// Each command type maps to the combined delegate of its subscribers. The entry is null
        /// while nobody is subscribed.
        /// </summary>
        private readonly Dictionary<CommandTypes, System.Action<CommandMessage>> _commandHandlers = new Dictionary<CommandTypes, System.Action<CommandMessage>>();
        /// <summary>
        /// FIFO of commands waiting to run. It is filled from the startup backlog, from commands
        /// received while busy, and from locally issued commands.
        /// </summary>
        private readonly Queue<CommandMessage> _commandsQueue = new Queue<CommandMessage>();
        /// <summary>
        /// Reused instance that SetPlayerState overwrites and that Tick serializes on every sync.
        /// </summary>
        private readonly PlayerState _playerState = new PlayerState();

        /// <summary>
        /// Separate timestamps let player state and scene object updates each keep their own
        /// interval.
        /// </summary>
        private DateTime _lastSyncTime = DateTime.UtcNow;
        private DateTime _lastSceneObjectSyncTime = DateTime.UtcNow;
        /// <summary>
        /// The command most recently dequeued by Tick, kept until CommandComplete clears it. The
        /// CanProcessCommands setter uses it to release a pending Lesson command.
        /// </summary>
        private CommandMessage _activeCommand;

        private WebSocket _webSocket;

        /// <summary>
        /// 1000 / 15 ≈ 66.67 ms, which gives roughly 15 sends per second for each throttled stream.
        /// </summary>
        private const double _syncIntervalMs = 1000.0 / 15;
        /// <summary>
        /// While false, Tick returns at once, so no sync is sent and no queued command is
        /// dispatched.
        /// </summary>
        private bool _canProcessCommands = true;
        /// <summary>
        /// True from the moment Tick dispatches a queued command until a handler calls
        /// CommandComplete. While set, incoming commands are queued instead of run.
        /// </summary>
        private bool _commandProcessing;

        private string _address;
        private UInt16 _port;
        private string _userId = "";
        private string _room = "";
        private string _token = "";

        public ExplorerClient(SerializationManager serializationManager, PortalHelper portalHelper)
        {
            _serializationManager = serializationManager;
            _portalHelper = portalHelper;

            // Every command type gets an entry here, so SubscribeToCommand and ProcessCommand can
            // rely on the key existing.
            _commandHandlers = new Dictionary<CommandTypes, System.Action<CommandMessage>>()
            {
                { CommandTypes.Presenter, _presenterChanged },
                { CommandTypes.ChangeState, _stateChanged },
                { CommandTypes.Lesson, _lessonChanged },
                { CommandTypes.HideDisplay, _displayHidden },
                { CommandTypes.ToolLaserPointerTargetUpdated, _laserPointerTargetUpdated },
                { CommandTypes.DummySceneObjectMoveStarted, _dummySceneObjectMoveStarted },
                { CommandTypes.DummySceneObjectMoveEnded, _dummySceneObjectMoveEnded },
                { CommandTypes.SceneObjectMoveStarted, _sceneObjectMoveStarted },
                { CommandTypes.SceneObjectMoveEnded, _sceneObjectMoveEnded },
                { CommandTypes.StateDataChanged, _stateDataChanged },
                { CommandTypes.TriggerAction, _actionTriggered },
                { CommandTypes.DrawingShapeAdded, _drawShapeAdded },
                { CommandTypes.DrawingShapesCleared, _shapesCleared },
                { CommandTypes.GroupTeleport, _groupTeleported},
                { CommandTypes.PlaceBeacon, _beaconPlaced },
                { CommandTypes.BeaconLightsEnabled, _beaconLightsEnabled },
                { CommandTypes.RemoveBeacon, _beaconRemoved },
                { CommandTypes.KickUser, _userKicked },
                { CommandTypes.MuteUser, _userMuted },
                { CommandTypes.InviteUser, _userInvited }
            };

            // Fails construction if a CommandTypes value has no row above. Adding an enum member
            // requires adding its entry here.
            Assert.That(Enum.GetValues(typeof(CommandTypes)).Length == _commandHandlers.Count, "The number of command handlers does not match the expected count.");
        }

        public IReadOnlyReactiveProperty<string> Presenter => _presenter;
        public IReadOnlyReactiveProperty<bool> CommandCatchUpCompleted => _commandCatchUpCompleted;
        public IReadOnlyReactiveProperty<bool> IsConnected => _isConnected;
        public IObservableRx<StateNetworkChangeData> OnStateChangeDataReceivedStream => _onStateChangeDataReceivedStream;
        public IObservableRx<FullStateMessage> OnFullStateMessageReceivedStream => _onFullStateMessageReceivedStream;
        public IObservableRx<UserMessage> OnUserMessageReceivedStream => _onUserMessageReceivedStream;
        public IObservableRx<string> DisconnectReceived => _disconnectReceived;
        public IObservableRx<string> ErrorReceived => _errorReceived;
        public IObservableRx<Unit> Connected => _connected;

        public event System.Action<SceneObjectUpdateMessage> SceneObjectUpdated;

        public double SyncIntervalMs => _syncIntervalMs;
        public string UserId => _userId;
        /// <summary>
        /// Case-insensitive comparison, unlike _isPresenter. Before any presenter is known, both
        /// strings are empty, so this reads true.
        /// </summary>
        public bool IsPresenter => _presenter.Value.Equals(_userId, StringComparison.OrdinalIgnoreCase);

        public bool CanProcessCommands
        {
            get => _canProcessCommands;
            set
            {
                // Logged on every set, even when the value does not change.
                Log.Info("CanProcessCommands set to '{0}'", value);

                _canProcessCommands = value;

                if (_canProcessCommands)
                {
                    // A Lesson command can stay active while processing is off. Turning processing
                    // back on completes it, so Tick can move on to the next command.
                    if (_activeCommand != null && _activeCommand.Type == CommandTypes.Lesson)
                    {
                        CommandComplete();
                    }
                }

                if (!_canProcessCommands)
                {
                    // Turning processing off resets catch-up. Tick marks it complete again only
                    // once the queue is empty and nothing is active.
                    _commandCatchUpCompleted.Value = false;
                }
            }
        }

        public void Initialize()
        {
            SubscribeToCommand(CommandTypes.Presenter, OnPresenterChanged);
            SubscribeToCommand(CommandTypes.StateDataChanged, OnStateDataChanged);
        }

        public void Dispose()
        {
            UnsubscribeFromCommand(CommandTypes.Presenter, OnPresenterChanged);
            UnsubscribeFromCommand(CommandTypes.StateDataChanged, OnStateDataChanged);

            if (_webSocket != null)
            {
                Disconnect("Disconnecting");
            }
        }

        public void LateDispose()
        {
            foreach (var commandHandler in _commandHandlers)
            {
                if (GetInvokeListCount(commandHandler.Value) > 0)
                {
                    Log.Warn($"Command handler still has listeners: {commandHandler.Key}");
                }
            }
        }

        public void Tick()
        {
            if (!_canProcessCommands)
                return;

            // The elapsed time must strictly exceed about 66.67 ms. For example, a sync at 0 ms
            // blocks the next one until a tick after 66.67 ms.
            if (_isConnected.Value && (DateTime.UtcNow - _lastSyncTime).TotalMilliseconds > _syncIntervalMs)
            {
                _lastSyncTime = DateTime.UtcNow;

                // The timestamp that passed the check is sent with the state, so the receiver sees
                // when it was sampled.
                Send(new Message
                {
                    MessageType = MessageType.PlayerState,
                    Data = _serializationManager.SerializeToBinaryArray(new PlayerStateMessage
                    {
                        UpdateTimeUtc = _lastSyncTime.Ticks,
                        PlayerState = _playerState
                    })
                });
            }

            // The pending update is resent each interval, not only when it changes, until an
            // end-move command clears it.
            if (_isConnected.Value && _sceneObjectUpdateMessage != null)
            {
                if ((DateTime.UtcNow - _lastSceneObjectSyncTime).TotalMilliseconds > _syncIntervalMs)
                {
                    _lastSceneObjectSyncTime = DateTime.UtcNow;

                    Send(new Message
                    {
                        MessageType = MessageType.SceneObjectUpdate,
                        Data = _serializationManager.SerializeToBinaryArray(_sceneObjectUpdateMessage)
                    });
                }
            }

            // Catch-up is declared finished only when connected, the queue is empty and no command
            // is active, so startup commands finish first.
            if (_isConnected.Value && !_commandCatchUpCompleted.Value && _commandsQueue.Count == 0 && !_commandProcessing)
            {
                Log.Info("Initial Command queue finished");
                _commandCatchUpCompleted.Value = true;
            }

            // This stops here if a command is active, the queue is empty, or the next command's
            // type has no subscribers.
            if (!CanTriggerCommandEvents())
                return;

            // The command is marked active before dispatch, so a handler that calls
            // CommandComplete synchronously clears it again.
            var message = _commandsQueue.Dequeue();
            _activeCommand = message;

            _commandProcessing = true;

            ProcessCommand(message);
        }

        public void Connect(string hostOrIP, UInt16 port, string room, string userId, string token)
        {
            Log.Info($"ExplorerClient - Connect - trying to connect to \"{hostOrIP}:{port}\"");

            // Only one socket may exist at a time. _webSocket becomes null only after OnClosed or
            // the not-open branch of Disconnect runs.
            Assert.That(_webSocket == null, "WebSocket is already connected");

            _address = hostOrIP;
            _port = port;
            _userId = userId;
            _room = room;
            _token = token;

            _webSocket = new WebSocket(new System.Uri($"{_address}:{_port}"), string.Empty, "explorer");
            _webSocket.OnOpen += OnOpen;
            _webSocket.OnBinaryNoAlloc += OnReceive;
            _webSocket.OnError += OnError;
            _webSocket.OnClosed += OnClosed;
            // Opening the socket does not set IsConnected. That happens only when the Startup
            // message arrives after authentication.
            _webSocket.Open();
        }

        /// <summary>
        /// An open socket gets a normal close with code 1000, and cleanup then happens in OnClosed.
        /// Any other socket is detached and dropped at once.
        /// </summary>
        public void Disconnect(string reason = "Disconnecting")
        {
            if (_webSocket == null)
            {
                Log.Warn("WebSocket is already disconnected");
                return;
            }

            if (_webSocket.IsOpen)
            {
                _webSocket.Close(1000, reason);
            }
            else
            {
                _webSocket.OnOpen -= OnOpen;
                _webSocket.OnBinaryNoAlloc -= OnReceive;
                _webSocket.OnError -= OnError;
                _webSocket.OnClosed -= OnClosed;
                _webSocket = null;

                _isConnected.Value = false;
                _playerState.IsConnected = false;
            }
        }

        /// <summary>
        /// Appends to the combined delegate stored in the dictionary. An unknown type throws
        /// instead of silently creating an entry.
        /// </summary>
        public void SubscribeToCommand(CommandTypes type, System.Action<CommandMessage> action)
        {
            if (_commandHandlers.ContainsKey(type))
            {
                _commandHandlers[type] += action;
            }
            else
            {
                throw Assert.CreateException($"Trying to subscribe to a command that doesn't exist: {type}");
            }
        }

        /// <summary>
        /// Removing a delegate that was never added leaves the entry unchanged. The last removal
        /// leaves the entry null.
        /// </summary>
        public void UnsubscribeFromCommand(CommandTypes type, System.Action<CommandMessage> action)
        {
            if (_commandHandlers.ContainsKey(type))
            {
                _commandHandlers[type] -= action;
            }
            else
            {
                throw Assert.CreateException($"Trying to unsubscribe to a command that doesn't exist: {type}");
            }
        }

        /// <summary>
        /// Handlers must call this when they finish. Until then, Tick dispatches nothing further
        /// from the queue.
        /// </summary>
        public void CommandComplete()
        {
            _activeCommand = null;
            _commandProcessing = false;
        }

        void OnOpen(WebSocket webSocket)
        {
            Console.WriteLine("WebSocket connection opened");
        }

        /// <summary>
        /// The error is published before disconnecting, so subscribers see the reason first.
        /// </summary>
        void OnError(WebSocket webSocket, string reason)
        {
            Log.Error("WebSocket Error: '" + reason + "'");
            _errorReceived.OnNext(reason);
            Disconnect("Disconnecting");
        }

        /// <summary>
        /// Code 1000 is a normal closure, and anything else is logged as an error. Cleanup mirrors
        /// the not-open branch of Disconnect so a new Connect is allowed.
        /// </summary>
        void OnClosed(WebSocket webSocket, UInt16 code, string message)
        {
            if (code == 1000)
            {
                Log.Info("WebSocket connection closed");
            }
            else
            {
                Log.Error($"WebSocket connection closed with code: '{code}' message: '{message}'");
            }

            _webSocket.OnOpen -= OnOpen;
            _webSocket.OnBinaryNoAlloc -= OnReceive;
            _webSocket.OnError -= OnError;
            _webSocket.OnClosed -= OnClosed;
            _webSocket = null;

            _isConnected.Value = false;
            _playerState.IsConnected = false;
        }

        void Send(Message message)
        {
            if (_webSocket == null)
            {
                Log.Warn("WebSocket is not connected");
                return;
            }
            // The envelope is serialized into a pooled stream and rewound before sending.
            using (var stream = new MemoryStream())
            {
                _serializationManager.SerializeToBinary(message, stream);
                stream.Position = 0;

                // GetBuffer returns the whole backing array, which can be longer than the data, so
                // the length is passed explicitly.
                _webSocket.Send(stream.GetBuffer(), 0, (ulong)stream.Length);
            }
        }

        void OnReceive(WebSocket webSocket, BufferSegment data)
        {
            // Reads only the received slice of the shared buffer, from Offset for Count bytes.
            using (var stream = new MemoryStream(data.Data, data.Offset, data.Count))
            {
                var message = _serializationManager.DeserializeFromBinary<Message>(stream);
                switch (message.MessageType)
                {
                    case MessageType.PlayerState:
                    case MessageType.AuthResponse:
                        // These types only travel from client to server, so receiving them is
                        // treated as a protocol error.
                        throw Assert.CreateException($"Received {message.MessageType} from server. This should not happen.");
                    case MessageType.FullState:
                        OnFullStateReceived(DeserializeData<FullStateMessage>(message.Data));
                        break;
                    case MessageType.Command:
                        OnCommandReceived(DeserializeData<CommandMessage>(message.Data));
                        break;
                    case MessageType.UserMessage:
                        OnUserMessageReceived(DeserializeData<UserMessage>(message.Data));
                        break;
                    case MessageType.Startup:
                        OnStartupReceived(DeserializeData<StartupMessage>(message.Data));
                        break;
                    case MessageType.AuthChallenge:
                        OnAuthChallengeReceived(DeserializeData<AuthChallengeMessage>(message.Data));
                        break;
                    case MessageType.Disconnect:
                        OnDisconnectReceived(DeserializeData<DisconnectMessage>(message.Data));
                        break;
                    case MessageType.SceneObjectUpdate:
                        // Remote scene object updates are applied only once catch-up is done and
                        // processing is enabled. Otherwise they are dropped, not queued.
                        if (CanProcessCommands && CommandCatchUpCompleted.Value)
                        {
                            SceneObjectUpdated(DeserializeData<SceneObjectUpdateMessage>(message.Data));
                        }
                        break;
                    default:
                        throw Assert.CreateException($"MessageType {message.MessageType} not handled.");
                }
            }
        }

        /// <summary>
        /// The payload inside the envelope is a second serialized object, decoded here by type.
        /// </summary>
        T DeserializeData<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return _serializationManager.DeserializeFromBinary<T>(stream);
            }
        }

        void OnDisconnectReceived(DisconnectMessage disconnectMessage)
        {
            _disconnectReceived.OnNext(disconnectMessage.Reason);
        }

        void OnAuthChallengeReceived(AuthChallengeMessage authChallengeMessage)
        {
            // The client speaks protocol version 3. Editor builds skip the check, and other builds
            // report an error and disconnect on a mismatch.
            if (!UnityPlatformHelper.IsEditor && authChallengeMessage.ServerProtocolVersion != 3)
            {
                Log.Info($"[Multiplayer] ExplorerServer: Auth Challenge protocol version does not match - " +
                    $"Client: '3' Server: '{authChallengeMessage.ServerProtocolVersion}'");

                _errorReceived.OnNext(
                    "The server's protocol version does not match ours. Please verify you are up to date.");

                Disconnect("Client Protocol version does not match server.");
                return;
            }

            Log.Info($"[Multiplayer] ExplorerServer: Connected - Received Auth Challenge");

            // Answers the challenge with the room, user and token given to Connect, plus build,
            // platform and protocol information.
            var authMessage = new AuthResponseMessage();
            authMessage.RoomId = _room;
            authMessage.UserId = _userId;
            authMessage.Token = _token;
            authMessage.Version = BuildVersionHelper.VersionInfo.ToString();
            authMessage.Platform = UnityPlatformHelper.CurrentPlatform.ToString();
            authMessage.ClientProtocolVersion = 3;

            Send(new Message
            {
                MessageType = MessageType.AuthResponse,
                Data = _serializationManager.SerializeToBinaryArray(authMessage)
            });
        }

        void OnStartupReceived(StartupMessage startupMessage)
        {
            // Startup means authentication succeeded. Connected subscribers run before any user or
            // state data is published.
            Log.Info($"[Multiplayer] ExplorerServer: Connected - Authentication successful, processing Startup message");

            _isConnected.Value = true;

            _connected.OnNext(Unit.Default);

            // Each existing user is published first, then the full state, so consumers know the
            // users before applying state.
            foreach (var userMessage in startupMessage.Users)
            {
                _onUserMessageReceivedStream.OnNext(userMessage);
            }

            _onFullStateMessageReceivedStream.OnNext(startupMessage.CurrentState);

            // The backlog replaces the queue, discarding anything queued earlier. Tick then
            // replays it one command at a time before catch-up completes.
            _commandsQueue.Clear();
            _commandsQueue.EnqueueRange(startupMessage.Commands);

            // Sets the field directly, bypassing the setter, so there is no log and catch-up is
            // not reset.
            _canProcessCommands = true;
        }

        /// <summary>
        /// While a backlog exists or another command is still active, new commands join the back
        /// of the queue to keep the order. Otherwise the command is dispatched immediately.
        /// </summary>
        void OnCommandReceived(CommandMessage commandMessage)
        {
            if (_commandsQueue.Count > 0 || _commandProcessing)
            {
                _commandsQueue.Enqueue(commandMessage);
            }
            else
            {
                // Immediate dispatch leaves _activeCommand and _commandProcessing unchanged.
                ProcessCommand(commandMessage);
            }
        }

        void OnUserMessageReceived(UserMessage userMessage)
        {
            _onUserMessageReceivedStream.OnNext(userMessage);
        }

        void OnFullStateReceived(FullStateMessage fullStateMessage)
        {
            _onFullStateMessageReceivedStream.OnNext(fullStateMessage);
        }

        /// <summary>
        /// Publishes the new presenter's name and updates _isPresenter, then releases the queue.
        /// </summary>
        void OnPresenterChanged(CommandMessage message)
        {
            _presenter.Value = message.Name;
            _isPresenter.Value = message.Name == _userId;
            CommandComplete();
        }

        /// <summary>
        /// The command's Bytes carry a serialized StateNetworkChangeData, which is decoded and
        /// published before completing.
        /// </summary>
        void OnStateDataChanged(CommandMessage message)
        {
            var changeData = _serializationManager.DeserializeFromBinary<StateNetworkChangeData>(message.Bytes);
            _onStateChangeDataReceivedStream.OnNext(changeData);
            CommandComplete();
        }

        /// <summary>
        /// Offline, the update is applied locally only. When connected, only the presenter applies
        /// it and stores it for Tick to send. For everyone else it is dropped.
        /// </summary>
        private void IssueSceneObjectUpdate(SceneObjectUpdateMessage message)
        {
            if (!_commandCatchUpCompleted.Value)
            {
                Log.Warn("Attempted to send scene object updates before we have finished running through the startup commands.");
                return;
            }

            if (!_isConnected.Value)
            {
                SceneObjectUpdated(message);
                return;
            }

            if (IsPresenter)
            {
                _sceneObjectUpdateMessage = message;
                SceneObjectUpdated(message);
            }
        }

        /// <summary>
        /// Returns whether the command was accepted. Offline it is only queued locally, and while
        /// connected it is both sent and queued, so local handlers run it in order.
        /// </summary>
        internal bool IssueCommand(CommandMessage message)
        {
            if (!_commandCatchUpCompleted.Value)
            {
                Log.Warn("Attempted to send command before we have finished running through the startup commands.");
                return false;
            }

            if (!_isConnected.Value)
            {
                _commandsQueue.Enqueue(message);
                return true;
            }

            // The presenter may send any type. Other users may send only the types listed in
            // CommandMessage.ValidUserCommands.
            if (_isPresenter.Value || CommandMessage.ValidUserCommands.Contains(message.Type))
            {
                Send(new Message
                {
                    MessageType = MessageType.Command,
                    Data = _serializationManager.SerializeToBinaryArray(message)
                });

                _commandsQueue.Enqueue(message);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Invokes every subscriber of the type in subscription order.
        /// </summary>
        private void ProcessCommand(CommandMessage message)
        {
            if (_commandHandlers.TryGetValue(message.Type, out var commandHandler))
            {
                commandHandler(message);
            }
            else
            {
                throw Assert.CreateException($"Tried to process a command for a non-existant handler for type '{message.Type}'");
            }
        }

        /// <summary>
        /// A command whose type has no subscribers stays at the head and holds back everything
        /// behind it until someone subscribes.
        /// </summary>
        private bool CanTriggerCommandEvents()
        {
            if (_commandProcessing || _commandsQueue.Count == 0)
                return false;

            var nextCommand = _commandsQueue.Peek();

            if (_commandHandlers.TryGetValue(nextCommand.Type, out var commandHandler))
                return GetInvokeListCount(commandHandler) > 0;

            return false;
        }

        private int GetInvokeListCount<T>(System.Action<T> action)
        {
            // Returns 0 for a null delegate, meaning no subscribers.
            return action?.GetInvocationList().Length ?? 0;
        }

        public bool IssueChangeStateCommand(Guid id)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.ChangeState,
                User = _userId,
                Name = id.ToString()
            });
        }

        /// <summary>
        /// A lesson change is always followed by a State change, to the given state or a reset to
        /// Guid.Empty. The state change is issued only if the lesson command was accepted.
        /// </summary>
        public bool IssueChangeLessonCommand(Guid key, StateId? state = null)
        {
            var commandMessage = new CommandMessage
            {
                Type = CommandTypes.Lesson,
                Name = key.ToString()
            };

            var resetStateCommand = new CommandMessage
            {
                Type = CommandTypes.ChangeState,
                User = _userId,
                Name = (state ?? StateId.Empty).ToString()
            };

            // The && short-circuits, so a rejected lesson command never issues the state change.
            // An accepted lesson with a rejected state change still returns false.
            return IssueCommand(commandMessage) && IssueCommand(resetStateCommand);
        }

        public async Task<bool> IssueSetPresenterCommand(string userId)
        {
            // The portal must confirm the change before any command is issued. A null result
            // resets the local presenter to this user and reports failure.
            var result = await _portalHelper.ChangePresenter(_room, userId);
            if (result == null)
            {
                _presenter.Value = _userId;
                return false;
            }

            var commandMessage = new CommandMessage
            {
                Type = CommandTypes.Presenter,
                Name = userId
            };

            // If the command is refused, the presenter value is not changed locally.
            if(!IssueCommand(commandMessage))
            {
                return false;
            }

            // The presenter value is set locally right away, before the Presenter command comes
            // back through the queue.
            _presenter.Value = userId;
            return true;
        }

        public bool IssueInviteUserCommand(string userId)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.InviteUser,
                Name = userId
            });
        }

        public bool IssueKickUserCommand(string userId)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.KickUser,
                Name = userId
            });
        }

        public bool IssueMuteUserCommand(string userId, bool mute)
        {
            // Can only mute self, or if we are the presenter
            if (_isPresenter.Value || userId == _userId)
            {
                return IssueCommand(new CommandMessage
                {
                    Type = CommandTypes.MuteUser,
                    Name = userId,
                    BooleanValue = mute,
                    User = _userId
                });
            }

            return false;
        }

        public bool IssueTriggerActionCommand(int actionSource, string actionPrimarySourceId, string actionSecondarySourceId,
            string actionId, Vector3 position, Quaternion rotation)
        {
            // The source IDs travel serialized in Bytes, while the action ID, source kind,
            // position and rotation use the message's own fields.
            var actionCommandData = new ActionCommandData
            {
                PrimarySourceId = actionPrimarySourceId,
                SecondarySourceId = actionSecondarySourceId
            };

            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.TriggerAction,
                User = _userId,
                Name = actionId,
                IntValue = actionSource,
                Position = position,
                Rotation = rotation,
                Bytes = _serializationManager.SerializeToBinaryArray(actionCommandData)
            });
        }

        public bool IssueHideDisplayCommand()
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.HideDisplay,
                User = _userId
            });
        }

        /// <summary>
        /// The change data is serialized into Bytes and decoded again by OnStateDataChanged.
        /// </summary>
        public bool IssueStateDataChangeCommand(StateNetworkChangeData changeData)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.StateDataChanged,
                Bytes = _serializationManager.SerializeToBinaryArray(changeData)
            });
        }

        public bool IssueStartSceneObjectMoveCommand(Pid id)
        {
            // Restarting the scene sync timer makes the first resend of an update wait a full
            // interval after the move starts.
            _lastSceneObjectSyncTime = System.DateTime.UtcNow;

            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.SceneObjectMoveStarted,
                User = _userId,
                Name = id.ToString()
            });
        }

        public bool IssueEndSceneObjectMoveCommand(Pid id, Vector3 offsetPosition, Quaternion offsetRotation, bool tryReturn)
        {
            // Clearing the pending update stops Tick from resending positions once the move has
            // ended.
            _sceneObjectUpdateMessage = null;

            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.SceneObjectMoveEnded,
                User = _userId,
                Name = id.ToString(),
                Position = offsetPosition,
                Rotation = offsetRotation,
                BooleanValue = tryReturn
            });
        }

        public bool IssueStartDummySceneObjectMoveCommand(Pid id)
        {
            _lastSceneObjectSyncTime = System.DateTime.UtcNow;
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.DummySceneObjectMoveStarted,
                User = _userId,
                Name = id.ToString()
            });
        }

        public bool IssueEndDummySceneObjectMoveCommand(Pid id, Vector3 offsetPosition, Quaternion offsetRotation, bool animateObjectReturning, Vector3 userScale)
        {
            // Same as the real-object end move, but it also sends the user's scale.
            _sceneObjectUpdateMessage = null;

            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.DummySceneObjectMoveEnded,
                User = _userId,
                Name = id.ToString(),
                Position = offsetPosition,
                Rotation = offsetRotation,
                BooleanValue = animateObjectReturning,
                UsersScale = userScale
            });
        }

        public bool IssueToolLaserPointerTargetUpdatedCommand(string id)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.ToolLaserPointerTargetUpdated,
                User = _userId,
                Name = id
            });
        }

        /// <summary>
        /// The caller supplies the already serialized per-user position data, and the look-at point
        /// goes in Position.
        /// </summary>
        public bool IssueToolGroupTeleportCommand(Vector3 lookAt, byte[] positionData)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.GroupTeleport,
                Position = lookAt,
                Bytes = positionData
            });
        }

        public bool IssueToolPlaceBeaconCommand(byte[] beaconViewData)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.PlaceBeacon,
                Bytes = beaconViewData
            });
        }

        public bool IssueToolEnableBeaconLightsCommand(bool lightsEnabled)
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.BeaconLightsEnabled,
                BooleanValue = lightsEnabled
            });
        }

        public bool IssueToolBeaconRemoveCommand()
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.RemoveBeacon
            });
        }

        public bool IssueShapeAddCommand(DrawShapeData data)
        {
            return IssueCommand(new CommandMessage()
            {
                Type = CommandTypes.DrawingShapeAdded,
                User = _userId,
                Bytes = _serializationManager.SerializeToBinaryArray(data)
            });
        }

        public bool IssueShapesClearCommand()
        {
            return IssueCommand(new CommandMessage
            {
                Type = CommandTypes.DrawingShapesCleared,
                User = _userId
            });
        }

        /// <summary>
        /// Both update methods differ only in IsDummy, and both go through the same presenter and
        /// catch-up checks.
        /// </summary>
        public void UpdateSceneObject(Pid id, Vector3 offsetPosition, Quaternion offsetRotation)
        {
            IssueSceneObjectUpdate(new SceneObjectUpdateMessage
            {
                Id = id.ToString(),
                UserId = _userId,
                IsDummy = false,
                Position = offsetPosition,
                Rotation = offsetRotation
            });
        }

        public void UpdateDummySceneObject(Pid id, Vector3 position, Quaternion rotation)
        {
            IssueSceneObjectUpdate(new SceneObjectUpdateMessage
            {
                Id = id.ToString(),
                UserId = _userId,
                IsDummy = true,
                Position = position,
                Rotation = rotation
            });
        }

        /// <summary>
        /// Fills the shared player state that Tick sends next. IsConnected is set to true and the
        /// timestamp is refreshed on each call.
        /// </summary>
        public void SetPlayerState(Vector3 basePosition, Quaternion baseRotation,
            Vector3 leftHandPosition, Quaternion leftHandRotation,
            Vector3 rightHandPosition, Quaternion rightHandRotation,
            bool leftHandEnabled, bool rightHandEnabled, Vector3 baseScale)
        {
            _playerState.UpdateTimeUtc = System.DateTime.UtcNow.Ticks;
            _playerState.IsConnected = true;
            _playerState.BasePosition = basePosition;
            _playerState.BaseRotation = baseRotation;

            _playerState.LeftHandPosition = leftHandPosition;
            _playerState.LeftHandRotation = leftHandRotation;

            _playerState.RightHandPosition = rightHandPosition;
            _playerState.RightHandRotation = rightHandRotation;

            _playerState.LeftHandEnabled = leftHandEnabled;
            _playerState.RightHandEnabled = rightHandEnabled;

            _playerState.BaseScale = baseScale;
        }

        /// <summary>
        /// This overload is for a player without tracked hands. Both hands are disabled and reset
        /// to the origin with identity rotation.
        /// </summary>
        public void SetPlayerState(Vector3 basePosition, Quaternion baseRotation, Vector3 baseScale)
        {
            _playerState.UpdateTimeUtc = DateTime.UtcNow.Ticks;
            _playerState.IsConnected = true;
            _playerState.BasePosition = basePosition;
            _playerState.BaseRotation = baseRotation;

            _playerState.LeftHandPosition = Vector3.zero;
            _playerState.LeftHandRotation = Quaternion.identity;

            _playerState.RightHandPosition = Vector3.zero;
            _playerState.RightHandRotation = Quaternion.identity;

            _playerState.LeftHandEnabled = false;
            _playerState.RightHandEnabled = false;

            _playerState.BaseScale = baseScale;
        }
    }
}
