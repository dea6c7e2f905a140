/*
 * Runs a Unity test panel that creates a configurable number of explorer network clients, gives
 * each one a UI row, and lets an operator connect, disconnect and load-test them. Initialize
 * creates the starting clients and wires up the global controls. AddClient registers each client
 * facade for ticking, hooks up its row buttons and toggles, and subscribes to the client's
 * commands and streams so that status appears in the row. Switching a toggle on starts an async
 * loop through AsyncProcessor that sends commands at random 1–5 second intervals while the client
 * stays connected and the toggle stays on. The _clients dictionary, keyed by user id, is the
 * shared state: DisposeClient reverses AddClient, and OnUserCountChanged grows or shrinks the set.
 */
#pragma warning disable CS0169

#pragma warning disable 67
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using ModestTree;
using ModestTree.Util;

using UniRx;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Zenject;


namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Zenject calls Initialize after injection, which builds the clients and UI, and calls Dispose
    /// on teardown, which runs DisposeClient for each client.
    /// </summary>
    class ExplorerClientTestManager : IInitializable, IDisposable
    {
        /// <summary>
        /// The presenter loop picks its random command type only from these six. For CommandTest,
        /// PresenterChanged and StateToolDeactivated, GeneratePresenterMessage adds nothing, so
        /// those messages carry only Type and User.
        /// </summary>
        readonly List<CommandTypes> _debugPresenterCommands;

        /// <summary>
        /// Keys run "Qa0", "Qa1" and so on with no gaps. OnUserCountChanged depends on this to add
        /// ids starting at the current count and to look up the highest ids by index.
        /// </summary>
        readonly Dictionary<string, ClientData> _clients;

        readonly ExplorerClientTestFacade.Factory _clientFactory;
        readonly SerializationManager _serializationManager;

        readonly TickableManager _tickableManager;
        readonly AsyncProcessor _asyncProcessor;

        readonly Settings _settings;

        /// <summary>
        /// Recomputed by counting connected clients on each connection change, not by incrementing
        /// or decrementing.
        /// </summary>
        int _activeConnections;
        /// <summary>
        /// The connection target is read when a connect is clicked, so edits to the room, address
        /// or port fields affect only later connects.
        /// </summary>
        string _activeRoom;
        string _activeServer;
        ushort _activePort;

        /// <summary>
        /// Only stores the injected dependencies and builds the empty collections. No clients or UI
        /// exist until Initialize runs.
        /// </summary>
        public ExplorerClientTestManager(ExplorerClientTestFacade.Factory clientFactory,
            SerializationManager serializationManager, TickableManager tickableManager,
            AsyncProcessor asyncProcessor, Settings settings)
        {
            _debugPresenterCommands = new List<CommandTypes>() {
                CommandTypes.CommandTest,
                CommandTypes.PresenterChanged,
                CommandTypes.StateToolDeactivated,
                CommandTypes.StateChanged,
                CommandTypes.StateEnded,
                CommandTypes.RoomSceneChanged
            };

            _clients = new Dictionary<string, ClientData>();

            _clientFactory = clientFactory;
            _serializationManager = serializationManager;

            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;

            _settings = settings;
        }

        public void Initialize()
        {
            // Ids are zero-based, so a ClientCount of 3 creates Qa0, Qa1 and Qa2.
            for (var i = 0; i < _settings.ClientCount; i++)
            {
                AddClient($"Qa{i}");
            }

            for (var i = 0; i < Protocol.TestRoomIds.Length; i++)
            {
                // Options are appended in TestRoomIds order, so dropdown index i maps back to
                // TestRoomIds[i] in the onValueChanged listener below, as long as the dropdown
                // starts with no options.
                _settings.RoomDropdown.options.Add(new Dropdown.OptionData($"Room {i} - {Protocol.TestRoomIds[i]}"));
            }

            _settings.ConnectAllButton.onClick.AddListener(OnConnectAllClicked);
            _settings.DisconnectAllButton.onClick.AddListener(OnDisconnectAllClicked);

            // Defaults to the first test room. Protocol.TestRoomIds must not be empty, or this
            // index throws.
            _activeRoom = Protocol.TestRoomIds[0];
            _settings.RoomDropdown.onValueChanged.AddListener((index) => _activeRoom = Protocol.TestRoomIds[index]);

            _activeServer = "ws://localhost";
            _settings.AddressInputField.text = "ws://localhost";
            // The raw edited text is stored without checks and passed on as the server address at
            // the next connect.
            _settings.AddressInputField.onEndEdit.AddListener(value => _activeServer = value);

            _activePort = 8080;
            _settings.PortInputField.text = "8080";
            // ushort.Parse throws on text that is not a whole number from 0 to 65535, for example
            // "70000". In that case _activePort keeps its previous value.
            _settings.PortInputField.onEndEdit.AddListener(value => _activePort = ushort.Parse(value));

            // Shows the real number of clients created above, which is the text that
            // OnUserCountChanged later compares against.
            _settings.UserCountInputField.text = _clients.Count.ToString();
            _settings.UserCountInputField.onEndEdit.AddListener(OnUserCountChanged);
        }

        public void Dispose()
        {
            foreach (var client in _clients.Values)
            {
                DisposeClient(client);
            }
        }

        /// <summary>
        /// Reverses AddClient's registrations for one client. It does not remove the entry from
        /// _clients, so OnUserCountChanged does that right after calling this.
        /// </summary>
        void DisposeClient(ClientData client)
        {
            // Only a live connection is closed, with a fixed reason string, so disposing a
            // disconnected client sends nothing.
            if (client.Client.IsConnected.Value)
            {
                client.Client.Disconnect("Disconnecting");
            }

            // Removes the facade from all three tick lists filled in AddClient. Without this, the
            // TickableManager would keep ticking the facade after it is disposed.
            _tickableManager.Remove(client.Facade);
            _tickableManager.RemoveLate(client.Facade);
            _tickableManager.RemoveFixed(client.Facade);

            // Clears the row button handlers, whose lambdas captured this client's data.
            client.Row.ConnectButton.onClick.RemoveAllListeners();
            client.Row.DisconnectButton.onClick.RemoveAllListeners();

            // Dispose is called before LateDispose, the same order Zenject uses for its own
            // disposal phases.
            client.Facade.Dispose();
            client.Facade.LateDispose();

            if (client.Row != null)
            {
                // Unity destroys the GameObject at the end of the current frame, not immediately.
                UnityEngine.Object.Destroy(client.Row.gameObject);
            }
        }

        /// <summary>
        /// The clientId must be unique. Dictionary.Add throws on a duplicate before any tick
        /// registration or UI wiring happens.
        /// </summary>
        void AddClient(string clientId)
        {
            var clientFacade = _clientFactory.Create();
            // The row is cloned from the prefab's GameObject under RowPanel and then activated
            // below, so the prefab itself can be kept inactive.
            var clientRow = UnityEngine.Object.Instantiate(_settings.RowPrefab.gameObject, _settings.RowPanel).GetComponent<ClientTestRow>();

            var data = new ClientData
            {
                UserId = clientId,
                Client = clientFacade.ExplorerClient,
                Facade = clientFacade,
                Row = clientRow
            };

            _clients.Add(clientId, data);

            // The facade is registered for Tick, LateTick and FixedTick before its Initialize
            // runs. DisposeClient undoes all three.
            _tickableManager.Add(clientFacade);
            _tickableManager.AddLate(clientFacade);
            _tickableManager.AddFixed(clientFacade);

            clientFacade.Initialize();

            clientRow.gameObject.SetActive(true);

            clientRow.UserIdText.text = clientId;

            // Each lambda captures this client's data, so every row's buttons and toggles act only
            // on their own client.
            clientRow.ConnectButton.onClick.AddListener(() => OnConnectClicked(data));
            clientRow.DisconnectButton.onClick.AddListener(() => OnDisconnectClicked(data));

            // Switching a toggle on starts a send loop. Switching it off does nothing directly:
            // the running loop sees isOn is false at its next condition check and exits.
            clientRow.SendUserMessagesToggle.onValueChanged.AddListener((value) => OnSendUserMessagesToggled(data, value));
            clientRow.SendObserverMessagesToggle.onValueChanged.AddListener((value) => OnSendObserverMessagesToggled(data, value));
            clientRow.SendPresenterMessagesToggle.onValueChanged.AddListener((value) => OnSendPresenterMessagesToggled(data, value));

            // All of these command types go through ProcessCommand, which shows the command in the
            // row and acknowledges it with CommandComplete.
            data.Client.SubscribeToCommand(CommandTypes.StateChanged, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.StateEnded, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.CommandTest, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.ObserverBeaconsActive, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.ObserverSyncChange, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.LocalCommand, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.LocalCommandCancelled, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.ToolLaserPointerTargetUpdated, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.PouchUpdated, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.RoomSceneChanged, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.MuteUser, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.PresenterChanged, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.UserPulse, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.ToolUpdated, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.StateToolActivated, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.StateToolDeactivated, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.ToolVisibleChanged, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.ObserverView, message => ProcessCommand(data, message));
            data.Client.SubscribeToCommand(CommandTypes.BeaconsActive, message => ProcessCommand(data, message));

            // AddTo(data) attaches these stream subscriptions to the ClientData collector, which
            // the lambdas also capture.
            data.Client.IsConnected.Subscribe(connected => OnIsConnected(data, connected)).AddTo(data);
            data.Client.DisconnectReceived.Subscribe(message => OnDisconnectReceived(data, message)).AddTo(data);
            data.Client.ErrorReceived.Subscribe(error => OnErrorReceived(data, error)).AddTo(data);
            data.Client.OnUserMessageReceivedStream.Subscribe(message => OnUserMessageReceived(data, message)).AddTo(data);
            data.Client.Presenter.Subscribe(presenter => OnPresenterChanged(data, presenter)).AddTo(data);
        }

        /// <summary>
        /// Ignored if the client is already connected. Otherwise it connects to the room, address
        /// and port currently selected, using the row's user id.
        /// </summary>
        void OnConnectClicked(ClientData data)
        {
            if (data.Client.IsConnected.Value)
            {
                return;
            }

            data.Client.Connect(_activeServer, _activePort, _activeRoom, data.UserId, string.Empty);
        }

        void OnDisconnectClicked(ClientData data)
        {
            if (!data.Client.IsConnected.Value)
            {
                return;
            }

            data.Client.Disconnect("Disconnecting");
        }

        /// <summary>
        /// The loop starts only on an off-to-on change while connected. A toggle switched on while
        /// disconnected stays on but sends nothing until it is switched off and on again after
        /// connecting.
        /// </summary>
        void OnSendUserMessagesToggled(ClientData data, bool value)
        {
            if (!data.Client.IsConnected.Value)
            {
                return;
            }

            if (value)
            {
                _asyncProcessor.Process(SendDebugUserMessages(data));
            }
        }

        void OnSendObserverMessagesToggled(ClientData data, bool value)
        {
            if (!data.Client.IsConnected.Value)
            {
                return;
            }

            if (value)
            {
                _asyncProcessor.Process(SendDebugObserverMessages(data));
            }
        }

        void OnSendPresenterMessagesToggled(ClientData data, bool value)
        {
            if (!data.Client.IsConnected.Value)
            {
                return;
            }

            if (value)
            {
                _asyncProcessor.Process(SendDebugPresenterMessages(data));
            }
        }

        /// <summary>
        /// Handles every subscribed command type the same way, including the client's own echoed
        /// commands. Name is added to the row text only when it is present.
        /// </summary>
        void ProcessCommand(ClientData data, CommandMessage message)
        {
            Log.Info($"[UserId {data.UserId}][CommandType {message.Type}] Client received Command");

            if (message.Name != null)
            {
                data.Row.MessageText.text = $"Command '{message.Type}' Received from User '{message.User}'. Name {message.Name}";
            }
            else
            {
                data.Row.MessageText.text = $"Command '{message.Type}' Received from User '{message.User}'";
            }

            // Called once for each command handled here, after the row text is updated.
            data.Client.CommandComplete();
        }

        void OnIsConnected(ClientData data, bool isConnected)
        {
            Log.Info($"[UserId {data.UserId}] OnIsConnected: {isConnected}");

            data.Row.StatusText.text = isConnected ? "Status: Connected" : "Status: Disconnected";

            // A fresh count across all clients keeps the total correct no matter which order
            // connect and disconnect events arrive in.
            _activeConnections = _clients.Values.Count(client => client.Client.IsConnected.Value);
            _settings.ConnectionsText.text = $"Total Connections: {_activeConnections}";
        }

        void OnDisconnectReceived(ClientData data, string message)
        {
            Log.Info($"[UserId {data.UserId}] OnDisconnectReceived: '{message}'");
            data.Row.MessageText.text = "Disconnect Received: " + message;
        }

        void OnErrorReceived(ClientData data, string error)
        {
            Log.Info($"[UserId {data.UserId}] OnErrorReceived: '{error}'");
            data.Row.MessageText.text = "Error Received: " + error;
        }

        void OnUserMessageReceived(ClientData data, UserMessage message)
        {
            Log.Info($"[UserId {data.UserId}] OnUserMessageReceived: '{message.UserId}'");
            data.Row.MessageText.text = "User Update for '" + message.UserId + "'";
        }

        /// <summary>
        /// A row shows its client as presenter only when the presenter id matches its own user id
        /// exactly.
        /// </summary>
        void OnPresenterChanged(ClientData data, string presenter)
        {
            data.Row.MessageText.text = $"Presenter Changed to '{presenter}'.";

            if (data.UserId == presenter)
            {
                data.Row.PresenterStatusText.text = $"Is Presenter: True";
            }
            else
            {
                data.Row.PresenterStatusText.text = $"Is Presenter: False";
            }
        }

        void OnConnectAllClicked()
        {
            // ProcessAsync takes the Task so that clients connect one after another instead of all
            // in the same frame.
            _asyncProcessor.ProcessAsync(ConnectAllAsync());
        }

        void OnDisconnectAllClicked()
        {
            foreach (var client in _clients.Values)
            {
                if (client.Client.IsConnected.Value)
                {
                    OnDisconnectClicked(client);
                }
            }
        }

        /// <summary>
        /// Connects clients one at a time, waiting until each reports connected and then one more
        /// second before the next. If a client never connects, the loop keeps waiting on it and
        /// later clients are not reached.
        /// </summary>
        async Task ConnectAllAsync()
        {
            foreach (var client in _clients.Values)
            {
                if (client.Client.IsConnected.Value)
                {
                    continue;
                }

                OnConnectClicked(client);

                await Awaiters.Until(() => client.Client.IsConnected.Value);
                await Awaiters.Seconds(1);
            }
        }

        /// <summary>
        /// Non-numeric input is ignored and negative values are clamped to 0. For example, with 5
        /// clients, entering 7 adds Qa5 and Qa6, and entering 3 removes Qa3 and Qa4.
        /// </summary>
        void OnUserCountChanged(string value)
        {
            int count;
            if (int.TryParse(value, out count))
            {
                if (count < 0)
                {
                    count = 0;
                }

                if (count > _clients.Count)
                {
                    // New ids continue from the current count, which keeps the ids gap-free.
                    for (var i = _clients.Count; i < count; i++)
                    {
                        AddClient($"Qa{i}");
                    }
                }
                else if (count < _clients.Count)
                {
                    // Clients are looked up by id from Qa{count} upwards, so the highest-numbered
                    // users are removed. The list is copied first because the loop removes entries
                    // from the dictionary it would otherwise still be reading.
                    foreach (var data in Enumerable.Range(count, _clients.Count - count).Select(i => _clients[$"Qa{i}"]).ToList())
                    {
                        // The client is torn down before its entry is removed. Each id exists
                        // because ids are kept contiguous.
                        DisposeClient(data);
                        _clients.Remove(data.UserId);
                    }
                }
            }
        }

        /// <summary>
        /// Each pass flips IsMuted and sends a mute command for this client's own id, so the state
        /// alternates true, false, true. The loop condition is checked only after the random 1–5
        /// second wait.
        /// </summary>
        async Task SendDebugUserMessages(ClientData data)
        {
            while (data.Client.IsConnected.Value && data.Row.SendUserMessagesToggle.isOn)
            {
                data.IsMuted = !data.IsMuted;

                data.Client.IssueMuteUserCommand(data.UserId, data.IsMuted);

                data.Row.MutedStatusText.text = $"Is Muted: {data.IsMuted}";

                Log.Info($"[UserId {data.UserId}][Muted {data.IsMuted}] Sent Mute command.");

                await Awaiters.Seconds(UnityEngine.Random.Range(1f, 5f));
            }
        }

        async Task SendDebugPresenterMessages(ClientData data)
        {
            // Also requires the client to be presenter. A client that is not presenter when the
            // toggle is switched on exits at once, even though the toggle stays on.
            while (data.Client.IsConnected.Value && data.Row.SendPresenterMessagesToggle.isOn && data.Client.IsPresenter)
            {
                // The integer Random.Range excludes its maximum, so the index stays within 0 to
                // Count - 1.
                var commandType = _debugPresenterCommands[UnityEngine.Random.Range(0, _debugPresenterCommands.Count)];
                var message = GeneratePresenterMessage(commandType, data.UserId);
                data.Client.IssueCommand(message);

                if (message.Name != null)
                {
                    data.Row.MessageText.text = $"Sent Command '{message.Type}'. Name {message.Name}";
                }
                else
                {
                    data.Row.MessageText.text = $"Sent Command '{message.Type}''{message.User}'";
                }

                await Awaiters.Seconds(UnityEngine.Random.Range(1f, 5f));
            }
        }

        /// <summary>
        /// Repeatedly sends a laser pointer target update tagged with this client's own id, waiting
        /// 1–5 seconds between sends.
        /// </summary>
        async Task SendDebugObserverMessages(ClientData data)
        {
            while (data.Client.IsConnected.Value && data.Row.SendObserverMessagesToggle.isOn)
            {
                data.Client.IssueToolLaserPointerTargetUpdatedCommand(data.UserId);

                Log.Info($"[UserId {data.UserId}] Sent observer laser command.");

                await Awaiters.Seconds(UnityEngine.Random.Range(1f, 5f));
            }
        }

        /// <summary>
        /// Every message starts with Type and the sender's User. The switch then adds a
        /// type-specific payload, and types with no case or an empty case are returned unchanged.
        /// </summary>
        CommandMessage GeneratePresenterMessage(CommandTypes commandType, string userId)
        {
            var message = new CommandMessage
            {
                Type = commandType,
                User = userId,
            };

            switch (commandType)
            {
                case CommandTypes.SceneChanged:
                    // Picks a random existing-style id from Qa0 to Qa(Count-1), since the integer
                    // range excludes the client count.
                    message.Name = $"Qa{UnityEngine.Random.Range(0, _clients.Count)}";
                    break;
                case CommandTypes.StateChanged:
                case CommandTypes.StateEnded:
                    // A new GUID each time gives every state message a distinct Name.
                    message.Name = Guid.NewGuid().ToString();
                    break;
                case CommandTypes.PouchUpdated:
                    {
                        // The binary payload holds a state named by a new GUID and one scene
                        // object change with Pid.Empty at zero offset and identity rotation.
                        var networkChangeData = new StateNetworkChangeData
                        {
                            SyncImmediate = true,
                            SceneObjectChanges = new List<SceneObjectNetworkChangeData>(),
                            StateData = new NetworkStateData { Name = Guid.NewGuid().ToString() }
                        };

                        networkChangeData.AddSceneObjectChange(new NetworkSceneObjectChangeData()
                        {
                            Id = Pid.Empty,
                            OffsetPosition = Vector3.zero,
                            OffsetRotation = Quaternion.identity,
                        });

                        message.Bytes = _serializationManager.SerializeToBinaryArray(networkChangeData);

                        break;
                    }
                case CommandTypes.RoomSceneChanged:
                    message.Name = Guid.NewGuid().ToString();
                    message.IntValue = 0;
                    message.Content = Guid.NewGuid().ToString();
                    message.Position = Vector3.zero;
                    message.Rotation = Quaternion.identity;
                    break;
                case CommandTypes.UserPulse:
                    {
                        // Adds one entry per current client, placed at a random point in the cube
                        // from -10 to 10 on each axis and looking at the origin. The list is
                        // serialized into Bytes.
                        var userData = new List<BeaconTeleportData>();
                        foreach (var client in _clients.Values)
                        {
                            userData.Add(new BeaconTeleportData
                            {
                                UserId = client.UserId,
                                Position = new Vector3(UnityEngine.Random.Range(-10f, 10f), UnityEngine.Random.Range(-10f, 10f), UnityEngine.Random.Range(-10f, 10f)),
                                LookAt = Vector3.zero,
                            });
                        }

                        message.Position = Vector3.zero;
                        message.Bytes = _serializationManager.SerializeToBinaryArray(userData);
                        break;
                    }
                case CommandTypes.ToolUpdated:
                    // Sends fixed beacon view data: zero offset, identity rotation, lights on, and
                    // an area radius of 1.
                    var beaconData = new BeaconViewData
                    {
                        LocalPosition = Vector3.zero,
                        LocalRotation = Quaternion.identity,
                        ShowLights = true,
                        AreaRadius = 1,
                    };
                    message.Bytes = _serializationManager.SerializeToBinaryArray(beaconData);
                    break;
                // Only StateToolActivated sets BooleanValue. The cases below it add no fields.
                case CommandTypes.StateToolActivated:
                    message.BooleanValue = true;
                    break;
                case CommandTypes.StateToolDeactivated:
                    break;
                case CommandTypes.ToolVisibleChanged:
                    break;
                case CommandTypes.ObserverView:
                    break;
                case CommandTypes.BeaconsActive:
                    break;
            }

            return message;
        }

        /// <summary>
        /// Holds one client's id, network client, facade and UI row. As a DisposableCollectorBase,
        /// it receives the stream subscriptions that AddClient attaches with AddTo. IsMuted holds
        /// the last state sent by the mute loop.
        /// </summary>
        class ClientData : DisposableCollectorBase
        {
            public string UserId;
            public ExplorerClient Client;
            public ExplorerClientTestFacade Facade;
            public ClientTestRow Row;
            public bool IsMuted;
        }

        /// <summary>
        /// Serializable so Unity can fill it from the inspector. ClientCount sets only the starting
        /// number of clients, and RowPrefab is cloned under RowPanel once per client.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public int ClientCount;
            public Transform RowPanel;
            public Text ConnectionsText;
            public Button ConnectAllButton;
            public Button DisconnectAllButton;
            public InputField AddressInputField;
            public InputField PortInputField;
            public InputField UserCountInputField;
            public Dropdown RoomDropdown;
            public ClientTestRow RowPrefab;
        }
    }
}
