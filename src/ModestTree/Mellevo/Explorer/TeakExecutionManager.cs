/*
 * Runs Teak scripts when the active state changes and when objects are clicked, and exposes the
 * runtime, scene, GUI and message streams to the player. Initialize subscribes to active state
 * changes. On each change, the forks started for the previous state are aborted and that state's
 * OnStateExit scripts may be started. Then the new state's OnStateEnter scripts are started and
 * its exit calls are kept for later. Every script goes through StartExternalScript, which records
 * its root fork in _stateForks until the thread manager reports the fork removed. Method
 * references are resolved against the runtime given to StartPlayer, and StartPlayer asserts that
 * ShutdownPlayer cleared any earlier runtime. Tick advances the threads while stepping is enabled.
 */
using System;
using System.Linq;
using ModestTree.Mellevo.Explorer.PlayerApi;
using System.Collections.Generic;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using UniRx;
using ModestTree.Xapi;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class TeakExecutionManager : StateManager.IStateExecutionHandler, 
        IInitializable, 
        IDisposable,
        ITickable,
        ITeakRestorable, 
        ITeakPlayerEvents
    {
        readonly TeakPersistentSettings _teakPersistentSettings;
        readonly TeakThreadManager _teakThreadManager;
        readonly TeakAssetManager _teakAssetManager;
        readonly ExplorerClient _explorerClient;
        readonly StateManager _stateManager;
        readonly XapiManager _xapiManager;
        readonly TeakUtil _teakUtil;
        readonly TeakGui _teakGui;

        /// <summary>
        /// Holds the state change subscription, which lasts until Dispose; _playerSubscriptions
        /// lasts only from StartPlayer until ShutdownPlayer.
        /// </summary>
        readonly CompositeDisposable _globalSubscriptions = new CompositeDisposable();
        readonly CompositeDisposable _playerSubscriptions = new CompositeDisposable();

        /// <summary>
        /// Info messages go to _outputStream, one for each started script and one for each console
        /// line; _errorStream receives failed method lookups, argument count mismatches and
        /// uncaught exceptions.
        /// </summary>
        readonly Subject<TeakMessage> _outputStream = new Subject<TeakMessage>();
        readonly Subject<TeakMessage> _errorStream = new Subject<TeakMessage>();

        TeakScene _teakScene;
        TeakRuntime _teakRuntime;
        /// <summary>
        /// Exit calls read when a state is entered and consumed by the next ClearState, which then
        /// sets this to null so they run at most once.
        /// </summary>
        List<ScriptCallSettings> _onStateExitCalls;
        
        /// <summary>
        /// Not readonly because RestoreState replaces the list. Click scripts are added here as
        /// well, so a state change also aborts them.
        /// </summary>
        List<TeakFork> _stateForks = new List<TeakFork>();

        /// <summary>
        /// Starts false, so no state or click scripts run until it is set; the other switches start
        /// true.
        /// </summary>
        bool _isActionsEnabled;
        bool _isTickEnabled = true;
        bool _isStateEnterActionsEnabled = true;
        bool _isStateExitActionsEnabled = true;
        bool _isObjectClickActionsEnabled = true;

        public TeakExecutionManager(
            TeakPersistentSettings teakPersistentSettings,
            TeakThreadManager teakThreadManager,
            TeakAssetManager teakAssetManager,
            ExplorerClient explorerClient,
            StateManager stateManager, 
            XapiManager xapiManager,
            TeakScene teakScene,
            TeakUtil teakUtil,
            TeakGui teakGui)
        {
            _teakPersistentSettings = teakPersistentSettings;
            _teakThreadManager = teakThreadManager;
            _teakAssetManager = teakAssetManager;
            _explorerClient = explorerClient;
            _stateManager = stateManager;
            _xapiManager = xapiManager;
            // Kept in a non-readonly field because RestoreState can swap in a different scene
            // instance.
            _teakScene = teakScene;
            _teakUtil = teakUtil;
            _teakGui = teakGui;
        }

        public void Initialize()
        {
            _stateManager.AddStateExecutionHandler(this);
            _stateManager.ActiveStateChangedStream
                .Subscribe(OnStateChanged)
                .AddTo(_globalSubscriptions);
        }

        public void Dispose()
        {
            _stateManager.RemoveStateExecutionHandler(this);
            _globalSubscriptions.Clear();
            _playerSubscriptions.Clear();
            // Passing false aborts the remaining forks and only logs a warning for pending exit
            // scripts instead of starting them during disposal.
            ClearState(false);
        }

        public bool IsActionsEnabled
        {
            get => _isActionsEnabled;
            set => _isActionsEnabled = value;
        }

        public bool IsStateEnterActionsEnabled
        {
            get => _isStateEnterActionsEnabled;
            set => _isStateEnterActionsEnabled = value;
        }

        public bool IsStateExitActionsEnabled
        {
            get => _isStateExitActionsEnabled;
            set => _isStateExitActionsEnabled = value;
        }

        public bool IsObjectClickActionsEnabled
        {
            get => _isObjectClickActionsEnabled;
            set => _isObjectClickActionsEnabled = value;
        }

        public bool IsExecutionSteppedOnUpdate
        {
            get => _isTickEnabled;
            set => _isTickEnabled = value;
        }

        public bool IsExecuting => _teakThreadManager.HasAnyThreads;

        public TeakAssetManager AssetManager => _teakAssetManager;

        public TeakRuntime Runtime => _teakRuntime;

        public TeakScene Scene => _teakScene;

        public TeakGui Gui => _teakGui;

        public IObservableRx<TeakMessage> OutputStream => _outputStream;

        public IObservableRx<TeakMessage> ErrorStream => _errorStream;

        /// <summary>
        /// The hierarchy events have empty accessors, so handlers attached to them are dropped and
        /// never called.
        /// </summary>
        public event Action<HiearchyItemAddedArgs> HiearchyItemAdded
        {
            add { } remove { }
        }

        public event Action<HiearchyItemRemovedArgs> HiearchyItemRemoved
        {
            add { } remove { }
        }

        public event Action<HiearchyItemReparentedArgs> HiearchyItemReparented
        {
            add { } remove { }
        }

        /// <summary>
        /// Forwards subscriptions to TeakUtil's event, so console messages raised there reach
        /// subscribers of this event.
        /// </summary>
        public event Action<ConsoleMessageArgs> ConsoleMessageAdded
        {
            add => _teakUtil.ConsoleMessageAdded += value;
            remove => _teakUtil.ConsoleMessageAdded -= value;
        }

        public void StartPlayer(TeakRuntime runtime)
        {
            Assert.IsNull(_teakRuntime, "previous runtime has not been shutdown");
            Assert.IsNotNull(runtime, "provided runtime is null");
            _teakRuntime = runtime;

            // SetStatics writes into the thread manager's Runtime, and it runs after LoadProgram
            // and before StartProgram.
            _teakThreadManager.LoadProgram(_teakRuntime);
            SetStatics();
            _teakThreadManager.StartProgram(true);

            _teakThreadManager.UncaughtExceptionStream
                .Subscribe(OnUncaughtException)
                .AddTo(_playerSubscriptions);

            _teakThreadManager.ForkRemovedStream
                .Subscribe(OnForkRemoved)
                .AddTo(_playerSubscriptions);

            // Wraps this class's own forwarding event, so console text from TeakUtil is
            // republished on OutputStream.
            Observable.FromEvent<ConsoleMessageArgs>(callback => ConsoleMessageAdded += callback, callback => ConsoleMessageAdded -= callback)
                .Subscribe(OnConsoleOutput)
                .AddTo(_playerSubscriptions);

            _teakScene.SetExecutionMode(_teakPersistentSettings.AnimationsEnabled, _teakPersistentSettings.UserInputEnabled, false);
            _teakScene.SetHighlightsEnabled(_teakPersistentSettings.HighlightsEnabled, false);

            _teakGui.SetEnabled(_teakPersistentSettings.GuiEnabled, false);
        }

        public void ShutdownPlayer()
        {
            // Clearing the runtime lets the next StartPlayer pass its null assertion; _stateForks
            // is left as it is.
            _teakThreadManager.StopProgram(true);
            _playerSubscriptions.Clear();
            _teakRuntime = null;
        }

        public void ClearState()
        {
            ClearState(true);
        }

        /// <summary>
        /// A call written as ClearState() binds to the parameterless overload, which then passes
        /// true explicitly.
        /// </summary>
        public void ClearState(bool startOnStateExitActions = true)
        {
            foreach (var stateFork in _stateForks)
            {
                stateFork.Abort();
            }

            _stateForks.Clear();
            // True when offline, or when online as presenter; for example, connected but not
            // presenting gives false and no exit scripts start.
            var isFacilitator = !_explorerClient.IsConnected.Value || _explorerClient.IsPresenter;
            if (_onStateExitCalls != null && _isActionsEnabled && _isStateExitActionsEnabled && isFacilitator)
            {
                foreach (var call in _onStateExitCalls)
                {
                    // Entries without a script reference are skipped, and a null parameter array
                    // is replaced with an empty one.
                    if (call.Script != SymbolReference.Empty)
                    {
                        if (startOnStateExitActions)
                        {
                            // The exit context carries LastActiveState's id and a null sender,
                            // whereas the enter context uses ActiveState's id.
                            var teakContext = new TeakContext(null, _stateManager.LastActiveState.Id, TeakEventType.OnStateExit);
                            StartExternalScript(teakContext, call.Script, call.ParametersArray ?? Array.Empty<object>());
                        }
                        else
                        {
                            Log.Warn("disposing teak execution manager without completing an OnStateExit script");
                        }
                    }
                }
            }

            _onStateExitCalls = null;
            // Steps execution once when stepping is on, so the warning below fires only for
            // threads that still exist after that step.
            if (_isTickEnabled)
            {
                _teakThreadManager.AdvanceTeakExecution();
            }
            if (_teakThreadManager.HasAnyThreads)
            {
                Log.Warn("teak methods from a previous state did not finish running during state cleanup");
            }
        }

        void OnStateChanged(StateManager.StateDataChangeArgs args)
        {
            var stateData = args.StateData;
            // Clearing happens before the enabled check, so forks from the previous state are
            // aborted even while actions are disabled.
            ClearState();
            
            if (_isActionsEnabled == false)
            {
                return;
            }
            
            StateData.Resolvers.OnStateEntered.GetStateValue(stateData, out List<ScriptCallSettings> onStateEnteredCalls);
            // The exit calls are only stored here; the next ClearState, on the following state
            // change or on Dispose, is what runs them.
            StateData.Resolvers.OnStateExited.GetStateValue(stateData, out _onStateExitCalls);
            // Same facilitator rule as in ClearState, written differently: offline, or connected
            // as presenter.
            var isFacilitator = _explorerClient.IsConnected.Value && _explorerClient.IsPresenter || !_explorerClient.IsConnected.Value;
            if (onStateEnteredCalls != null && _isStateEnterActionsEnabled && isFacilitator)
            {
                foreach (var call in onStateEnteredCalls)
                {
                    if (call.Script != SymbolReference.Empty)
                    {
                        var teakContext = new TeakContext(null, _stateManager.ActiveState.Id, TeakEventType.OnStateEnter);
                        StartExternalScript(teakContext, call.Script, call.ParametersArray ?? Array.Empty<object>());
                    }
                }
            }
        }

        /// <summary>
        /// Every root fork is tracked so that ClearState can abort it and OnForkRemoved can drop it
        /// once finished.
        /// </summary>
        public TeakFork StartExternalScript(TeakDelegate target, params object[] parameters)
        {
            var fork = _teakThreadManager.StartRootFork(target, parameters);
            _stateForks.Add(fork);

            _outputStream.OnNext(TeakMessage.Info(target.Method.Source, $"executing teak method {target.Method}"));
            return fork;
        }

        public TeakFork StartExternalScript(TeakContext sender, SymbolReference actionMethodReference, params object[] args)
        {
            // A reference that does not decode, or that decodes to something other than a method,
            // is reported on the error stream and null is returned.
            var decodedMethodSymbol = SymbolEncoder.TryDecode(_teakRuntime, actionMethodReference, null);
            if (!decodedMethodSymbol.HasValue || !decodedMethodSymbol.Value.IsMethod)
            {
                _errorStream.OnNext(TeakMessage.Error(null, $"failed to invoke script because unable to find method {actionMethodReference.Index}"));
                return null;
            }

            var decodedMethodSymbolValue = decodedMethodSymbol.Value;
            var teakDelegate = _teakRuntime.CreateDelegateInstance(null, decodedMethodSymbolValue);

            // Methods with no parameters start without arguments, and any supplied args are
            // ignored.
            if (decodedMethodSymbolValue.ParameterCount == 0)
            {
                return StartExternalScript(teakDelegate);
            }
            // Example: a method (TeakContext ctx, int a, string b) has three parameters but an
            // effective count of two, so args [5, "x"] pass the check and become [sender, 5, "x"].
            var effectiveParameterCount = GetEffectiveParameterCount(decodedMethodSymbolValue);
            if (args.Length != effectiveParameterCount)
            {
                _errorStream.OnNext(TeakMessage.Error(decodedMethodSymbolValue.Source, $"method {actionMethodReference.Index} had {effectiveParameterCount} arguments but only received {args.Length}"));
                return null;
            }

            var parameters = new object[args.Length + 1];
            parameters[0] = sender;

            for (var i = 0; i < args.Length; i++)
            {
                parameters[i + 1] = args[i];
            }

            return StartExternalScript(teakDelegate, parameters);
        }

        /// <summary>
        /// Does nothing unless both actions and object click actions are enabled; ParametersArray
        /// is passed on without the empty array fallback used for state scripts.
        /// </summary>
        public void StartClickActionScript(TeakContext sender, ScriptCallSettings scriptCallSettings)
        {
            if (_isActionsEnabled == false || _isObjectClickActionsEnabled == false)
            {
                return;
            }
            StartExternalScript(sender, scriptCallSettings.Script, scriptCallSettings.ParametersArray);
        }

        /// <summary>
        /// Returns the declared count, less one when the first parameter's system type is
        /// TeakContext; zero stays zero.
        /// </summary>
        int GetEffectiveParameterCount(SymbolInfo symbolInfo)
        {
            var res = symbolInfo.ParameterCount;
            if (symbolInfo.ParameterCount > 0)
            {
                if (symbolInfo.GetParameterType(0).GetSystemType() == typeof(TeakContext))
                {
                    res--;
                }
            }

            return res;
        }

        public void Tick()
        {
            if (_isTickEnabled)
            {
                _teakThreadManager.AdvanceTeakExecution();
            }
        }

        void SetStatics()
        {
            // Clearing first stops entries from a previous program from surviving; five services
            // are then registered under fixed keys.
            _teakThreadManager.Runtime.StaticsTable.Clear();
            _teakThreadManager.Runtime.StaticsTable["AssetManager"] = _teakAssetManager;
            _teakThreadManager.Runtime.StaticsTable["Scene"] = _teakScene;
            _teakThreadManager.Runtime.StaticsTable["Util"] = _teakUtil;
            _teakThreadManager.Runtime.StaticsTable["Gui"] = _teakGui;
            _teakThreadManager.Runtime.StaticsTable["Xapi"] = _xapiManager;
        }

        void OnForkRemoved(TeakFork fork)
        {
            _stateForks.Remove(fork);
        }

        /// <summary>
        /// Each access is null-conditional, so a missing fork or exception still produces a
        /// message, with "unknown exception" as the text.
        /// </summary>
        void OnUncaughtException(TeakFork fork)
        {
            var exceptionText = $"unhandled exception during teak execution: {fork?.LastException?.Message ?? "unknown exception"}";

            Log.ErrorWithStackTrace(fork?.LastExceptionTrace, exceptionText);
            // The error is attributed to the last recorded exception source, or to null when none
            // exists.
            _errorStream.OnNext(TeakMessage.Error(fork?.LastExceptionSources.LastOrDefault(), exceptionText));
        }

        void OnConsoleOutput(ConsoleMessageArgs args)
        {
            // Only the first source of a console message is kept.
            _outputStream.OnNext(TeakMessage.Info(args.Source.FirstOrDefault(), args.Text));
        }

        public void SaveState(TeakStateBuffer buffer)
        {
            // RestoreState reads in the same order: forks, exit calls, then scene; both methods
            // must change together.
            buffer.WriteInstance(_stateForks);
            buffer.WriteInstance(_onStateExitCalls);
            buffer.WriteInstance(_teakScene);
        }

        public void RestoreState(TeakStateBuffer buffer)
        {
            _stateForks = buffer.ReadInstance<List<TeakFork>>();
            _onStateExitCalls = buffer.ReadInstance<List<ScriptCallSettings>>();
            _teakScene = buffer.ReadInstance<TeakScene>();
        }
    }
}
