/*
 * Turns lesson events (state enter and exit, clicks on scene objects and hitpoints, finished
 * animations) into xAPI statements and sends each one through the xAPI manager as a
 * fire-and-forget task. Initialize wires up the state, scene, tool and click streams, and
 * Reinitialize loads the statement settings, lesson asset key and file manifest that later
 * statements read. Each event handler scans the settings lists and matches triggers against the
 * cached current state id. For each match it hands a build-and-send task to the async processor
 * with the shared cancellation token. Statements are assembled from verb, activity, context and
 * optional result parts, and Dispose cancels pending sends and drops all subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Xapi;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonXapiStatementController : DisposableCollectorBase, IInitializable
    {
        readonly CurrentToolSignal _currentToolSignal;
        readonly ProductSceneSettings _sceneSettings;
        readonly TickableManager _tickableManager;
        readonly AsyncProcessor _asyncProcessor;
        readonly StateManager _stateManager;
        readonly SceneManager _sceneManager;
        readonly ModelManager _modelManager;
        readonly XapiManager _xapiManager;
        readonly IMtCamera _camera;
        /// <summary>
        /// Custom settings carry a typed Trigger object; automatic settings below match on
        /// TriggerType plus a state filter instead. Both lists are replaced wholesale by
        /// Reinitialize.
        /// </summary>
        readonly List<XapiCustomStatementSettings> _xapiStatementSettings = new List<XapiCustomStatementSettings>();
        readonly List<XapiAutomaticStatementSettings> _xapiAutomaticStatementSettings = new List<XapiAutomaticStatementSettings>();
        /// <summary>
        /// Rebuilt from scratch whenever the number of animation root views changes, so it holds
        /// exactly one subscription per current animator.
        /// </summary>
        readonly DisposeGroup _animatorSubscriptions = new DisposeGroup();
        /// <summary>
        /// Same scheme as the animator group, keyed to the hitpoint view collection.
        /// </summary>
        readonly DisposeGroup _hitPointSubscriptions = new DisposeGroup();
        
        Tool.ToolType _currentTool;
        /// <summary>
        /// The state whose exit triggers fire on the next state change; default means no state has
        /// been seen since the last Reinitialize, so no exit statements are sent.
        /// </summary>
        StateId _cachedStateId;
        /// <summary>
        /// One source shared by every send task, so cancelling it in Dispose aborts all in-flight
        /// sends at once.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        Guid _currentLessonAssetKey;
        FileManifest _fileManifest;

        public LessonXapiStatementController(CurrentToolSignal currentToolSignal, ProductSceneSettings sceneSettings, TickableManager tickableManager,
            AsyncProcessor asyncProcessor, StateManager stateManager, SceneManager sceneManager, ModelManager modelManager, XapiManager xapiManager, IMtCamera camera)
        {
            _currentToolSignal = currentToolSignal;
            _sceneSettings = sceneSettings;
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
            _stateManager = stateManager;
            _sceneManager = sceneManager;
            _modelManager = modelManager;
            _xapiManager = xapiManager;
            _camera = camera;
        }

        public void Initialize()
        {
            // Sampling on the late tick delivers only the latest state change per frame, so a
            // state entered and left within one frame produces no enter or exit statements.
            _stateManager.ActiveStateChangedStream.Sample(_tickableManager.LateTickStream).Subscribe(OnStateChanged).AddTo(this);
            // Passing true emits the current count immediately, so animators already present get
            // subscribed without waiting for a change.
            _sceneManager.AnimationRootViews.ObserveCountChanged(true).Subscribe(OnAnimationRootViewsChanged).AddTo(this);
            _sceneManager.HitPointViewDictionary.ObserveCountChanged().Subscribe(OnHitpointViewsChanged).AddTo(this);
            // The hitpoint count stream is not asked for an initial value, so existing hitpoints
            // are subscribed by this explicit call.
            OnHitpointViewsChanged();
            _currentToolSignal.AsObservable.Subscribe(OnCurrentToolChanged).AddTo(this);
            _sceneManager.ObjectMouseClicked.Subscribe(args => OnSceneObjectClicked(args)).AddTo(this);
        }

        public override void Dispose()
        {
            // Cancel before clearing so tasks already handed to the async processor see the
            // cancelled token rather than continuing to send.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            
            _xapiStatementSettings.Clear();
            _xapiAutomaticStatementSettings.Clear();
            _animatorSubscriptions.Flush();
            _hitPointSubscriptions.Flush();
            
            base.Dispose();
        }

        /// <summary>
        /// Copies the given lists rather than keeping them, so later changes by the caller have no
        /// effect; a null list leaves the matching list empty. This must run before any trigger
        /// fires, because BuildContextData reads the manifest set here.
        /// </summary>
        public void Reinitialize(List<XapiCustomStatementSettings> xapiStatementSettings, List<XapiAutomaticStatementSettings> xapiAutomaticStatementSettings, Guid lessonAssetKey, FileManifest projectManifest)
        {
            _xapiStatementSettings.Clear();
            if (xapiStatementSettings != null)
            {
                _xapiStatementSettings.AddRange(xapiStatementSettings);
            }
            _xapiAutomaticStatementSettings.Clear();
            if (xapiAutomaticStatementSettings != null)
            {
                _xapiAutomaticStatementSettings.AddRange(xapiAutomaticStatementSettings);
            }
            // Resetting the cached state means the first state change after a lesson switch fires
            // only enter triggers, never exit triggers for the previous lesson's state.
            _cachedStateId = default(StateId);
            // A missing project id is tolerated; BuildContextData then omits the project parent
            // activity.
            if (_sceneSettings.Project.ProjectId == null)
            {
                Log.Warn("Missing Portal ProjectId for xAPI statement context, is this intended?");
            }
            _currentLessonAssetKey = lessonAssetKey;
            _fileManifest = projectManifest;
        }

        /// <summary>
        /// Fires exit statements for the cached state first, then enter statements for the new one,
        /// and only then updates the cache. For example, moving from state A to state B sends A's
        /// exit statements and B's enter statements, after which clicks and animations are matched
        /// against B.
        /// </summary>
        void OnStateChanged(StateManager.StateDataChangeArgs args)
        {
            var state = args.StateData;
            // Re-activating the current state sends nothing, so repeated notifications for the
            // same state never duplicate statements.
            if (_cachedStateId == state.Id)
            {
                return;
            }
            
            if (_cachedStateId != default(StateId))
            {
                foreach (var settings in _xapiStatementSettings)
                {
                    if (settings.Trigger is OnStateExitTriggerData data
                        && data.StateId == _cachedStateId)
                    {
                        _asyncProcessor.Process(ProcessCustomStatementSettings(settings, _cancellationTokenSource.Token));
                    }
                }
                foreach (var settings in _xapiAutomaticStatementSettings)
                {
                    if (settings.TriggerType == XapiAutomaticStatementTriggerTypes.StateExit
                        && (settings.SelectAllStates || settings.StateIds.Contains((Guid)_cachedStateId)))
                    {
                        // The old state id is passed explicitly because the automatic statement
                        // describes the state being left, not the one being entered.
                        Task task = ProcessAutomaticStatementSettings(settings, _cachedStateId, null, null, _cancellationTokenSource.Token);
                        _asyncProcessor.Process(task);
                    }
                }
            }
            foreach (var settings in _xapiStatementSettings)
            {
                if (settings.Trigger is OnStateEnterTriggerData data
                    && data.StateId == state.Id)
                {
                    _asyncProcessor.Process(ProcessCustomStatementSettings(settings, _cancellationTokenSource.Token));
                }
            }
            foreach (var settings in _xapiAutomaticStatementSettings)
            {
                if (settings.TriggerType == XapiAutomaticStatementTriggerTypes.StateEnter
                    && (settings.SelectAllStates || settings.StateIds.Contains((Guid)state.Id)))
                {
                    Task task = ProcessAutomaticStatementSettings(settings, state.Id, null, null, _cancellationTokenSource.Token);
                    _asyncProcessor.Process(task);
                }
            }
            _cachedStateId = state.Id;
        }

        void OnCurrentToolChanged(Tool.ToolType toolType)
        {
            _currentTool = toolType;
        }
        
        /// <summary>
        /// Object clicks count only while the interact tool is active; the tool is tracked by
        /// OnCurrentToolChanged.
        /// </summary>
        void OnSceneObjectClicked(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            if (_currentTool != Tool.ToolType.Interact)
            {
                return;
            }
            foreach (var settings in _xapiStatementSettings)
            {
                // A custom click trigger matches only when both its state and its object are
                // current, so the same object can report different statements in different states.
                if (settings.Trigger is OnClickTriggerData data
                    && data.StateId == _cachedStateId
                    && data.ObjectId == args.Sender.Id)
                {
                    _asyncProcessor.Process(ProcessCustomStatementSettings(settings, _cancellationTokenSource.Token));
                }
            }
            foreach (var settings in _xapiAutomaticStatementSettings)
            {
                if (settings.TriggerType == XapiAutomaticStatementTriggerTypes.ItemSelection 
                    && (settings.SelectAllStates || settings.StateIds.Contains((Guid)_cachedStateId)))
                {
                    // Automatic item-selection statements skip objects whose action type is None,
                    // so clicks on objects with no action are not reported.
                    if (args.Sender.ActionType.Value != ActionData.ActionTypes.None) // only track UI actions
                    {
                        Task task = ProcessAutomaticStatementSettings(settings, _cachedStateId, args.Sender, null, _cancellationTokenSource.Token);
                        _asyncProcessor.Process(task);
                    }
                }
            }
        }

        /// <summary>
        /// Drops every hitpoint subscription and resubscribes all current views. This is simpler
        /// than tracking which views were added or removed.
        /// </summary>
        void OnHitpointViewsChanged()
        {
            _hitPointSubscriptions.Flush();
            
            foreach (var hitpoint in _sceneManager.HitPointViews)
            {
                // The foreach variable is fresh in each iteration, so each lambda reports its own
                // hitpoint.
                hitpoint.LayerClickedStream.Subscribe(args => OnHitPointClicked(hitpoint, args)).AddTo(_hitPointSubscriptions);
            }
        }

        void OnHitPointClicked(HitPointView hitPoint, HitPointView.LayerClickArgs args)
        {
            // Unlike object clicks, hitpoint clicks are gated on the scene being interactive
            // rather than on the current tool.
            if (!_sceneManager.Interactive)
            {
                return;
            }
            
            foreach (var settings in _xapiStatementSettings)
            {
                if (settings.Trigger is OnClickTriggerData data
                    && data.StateId == _cachedStateId
                    && data.HitpointId == hitPoint.Id)
                {
                    _asyncProcessor.Process(ProcessCustomStatementSettings(settings, _cancellationTokenSource.Token));
                }
            }
            foreach (var settings in _xapiAutomaticStatementSettings)
            {
                if (settings.TriggerType == XapiAutomaticStatementTriggerTypes.HitpointSelection 
                    && (settings.SelectAllStates || settings.StateIds.Contains((Guid)_cachedStateId)))
                {
                    // The clicked layer must be interactable and carry an action; clicks on
                    // passive layers are not reported.
                    if (args.Layer.Interactable && args.Layer.ActionType != ActionData.ActionTypes.None) // only track UI actions
                    {
                        Task task = ProcessAutomaticStatementSettings(settings, _cachedStateId, null, hitPoint, _cancellationTokenSource.Token);
                        _asyncProcessor.Process(task);
                    }
                }
            }
        }

        void OnAnimationRootViewsChanged()
        {
            _animatorSubscriptions.Flush();
            
            foreach (var animatorRoot in _sceneManager.AnimationRootViews)
            {
                // The animator root's id is captured with the animation name, so triggers can tell
                // apart equally named animations on different roots.
                animatorRoot.Animator.AnimationFinishedStream.Subscribe(animationName =>
                                OnAnimationFinished(animatorRoot.Id, animationName))
                            .AddTo(_animatorSubscriptions);
            }
        }

        /// <summary>
        /// Only custom statements react to finished animations; there is no automatic trigger type
        /// for them. A trigger must match the current state, the root and the exact animation name.
        /// </summary>
        void OnAnimationFinished(Pid animationRoot, string animationName)
        {
            foreach (var settings in _xapiStatementSettings)
            {
                if (settings.Trigger is OnAnimationFinishedTriggerData data
                    && data.StateId == _cachedStateId
                    && data.AnimationRoot == animationRoot
                    && data.AnimationName == animationName)
                {
                    _asyncProcessor.Process(ProcessCustomStatementSettings(settings, _cancellationTokenSource.Token));
                }
            }
        }
    
        /// <summary>
        /// The statement is built before the first await, so the camera pose, scale and timestamp
        /// it records are those at trigger time. A failed send is logged, not rethrown, so one
        /// failure does not stop later statements.
        /// </summary>
        async Task ProcessCustomStatementSettings(XapiCustomStatementSettings statementSettings, CancellationToken token)
        {
            var statement = BuildCustomStatement(statementSettings);
            var response = await _xapiManager.SendStatements(new List<StatementData> { statement }, token);
            if (response.Response != XapiResponseCodes.Success)
            {
                Log.Error($"Response '{response.Response}' attempting to send xAPI " +
                          $"statements with error message '{response.ErrorMessage}'");
            }
        }

        /// <summary>
        /// sceneObject and hitPoint are null except on the click path that supplied them; they feed
        /// only the activity name.
        /// </summary>
        async Task ProcessAutomaticStatementSettings(XapiAutomaticStatementSettings statementSettings, StateId stateId, SceneObjectView sceneObject, HitPointView hitPoint, CancellationToken token)
        {
            var statement = BuildAutomaticStatement(statementSettings, stateId, sceneObject, hitPoint);
            var response = await _xapiManager.SendStatements(new List<StatementData> { statement }, token);
            if (response.Response != XapiResponseCodes.Success)
            {
                Log.Error($"Response '{response.Response}' attempting to send xAPI " +
                          $"automatic statements with error message '{response.ErrorMessage}'");
            }
        }
        
        /// <summary>
        /// Each custom statement gets a fresh GUID id and a UTC timestamp. The actor is whatever
        /// the xAPI manager has cached when the statement is built.
        /// </summary>
        StatementData BuildCustomStatement(XapiCustomStatementSettings statementSettings)
        {
            var statement = new StatementData();
            statement.Id = Guid.NewGuid().ToString();
            statement.Timestamp = DateTime.UtcNow;
            statement.ActorData = _xapiManager.CachedActorData;
            statement.VerbData = BuildVerbData(statementSettings);

            // ActivityName is read by indexer and cast with as, so a value that is not a string
            // becomes null. It must be a non-null string, because BuildActivityData lowercases it
            // to build the activity id.
            var activityName = statementSettings.Properties["ActivityName"] as string;
            statementSettings.Properties.TryGetValue("ActivityDescription", out string activityDescription);

            statement.ObjectData = BuildActivityData(activityName, activityDescription);
            statement.ContextData = BuildContextData();
            // Result data is attached only when ResultsEnabled is present and true; otherwise the
            // statement has no result at all.
            if (statementSettings.Properties.TryGetValue("ResultsEnabled", out bool resultsEnabled) && resultsEnabled)
            {
                statement.ResultData = BuildResultData(statementSettings);
            }
            return statement;
        }

        /// <summary>
        /// Automatic statements never carry result data, and their verb display name is always
        /// tagged en-US.
        /// </summary>
        StatementData BuildAutomaticStatement(XapiAutomaticStatementSettings statementSettings, StateId stateId, SceneObjectView sceneObject, HitPointView hitPoint)
        {
            var stateData = _stateManager.GetState(stateId);
            var verbData = new VerbData()
            {
                Id = statementSettings.Verb.Id,
                LanguageDisplayNamePairs = new Dictionary<string, string>()
                {
                    { "en-US", statementSettings.Verb.DisplayName },
                }
            };
            var activityName = GetActivityNameForAutomaticStatement(statementSettings, stateData, sceneObject, hitPoint);
            var description = statementSettings.Description;
            // The State description type ignores the configured text. For example, an unnamed
            // state yields "On State: Untitled State (" followed by its id and ")".
            if (statementSettings.DescriptionType == XapiAutomaticDescriptionType.State)
            {
                var stateName = string.IsNullOrEmpty(stateData.Name) ? "Untitled State" : stateData.Name;
                description = $"On State: {stateName} ({stateData.Id})";
            }
            
            return new StatementData()
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = DateTime.UtcNow,
                ActorData = _xapiManager.CachedActorData,
                VerbData = verbData,
                ObjectData = BuildActivityData(activityName, description),
                ContextData = BuildContextData(),
            };
        }
        
        /// <summary>
        /// The Hitpoint and SceneObject cases dereference the view supplied by the click path.
        /// State enter and exit triggers pass null for both, so only the State case suits them. An
        /// unknown name type throws.
        /// </summary>
        string GetActivityNameForAutomaticStatement(XapiAutomaticStatementSettings statementSettings, StateData stateData, SceneObjectView sceneObject, HitPointView hitPoint)
        {
            switch (statementSettings.ActivityNameType)
            {
                case XapiAutomaticActivityNameType.State:
                    var stateName = stateData.Name;
                    if (!string.IsNullOrEmpty(stateName))
                    {
                        return stateName;
                    }
                    return "Untitled State";
                case XapiAutomaticActivityNameType.Hitpoint:
                    return hitPoint.Name;
                case XapiAutomaticActivityNameType.SceneObject:
                    return sceneObject.DisplayName;
                default:
                    throw Assert.CreateException($"Invalid activity type {statementSettings.ActivityNameType}");
            }
        }
        
        VerbData BuildVerbData(XapiCustomStatementSettings statementSettings)
        {
            var verbData = new VerbData();
            // VerbId is required and cast the same way as the activity name; VerbName is optional,
            // and without it the verb has no display names.
            verbData.Id = statementSettings.Properties["VerbId"] as string;
            if (statementSettings.Properties.TryGetValue("VerbName", out string verbName))
            {
                verbData.LanguageDisplayNamePairs = new Dictionary<string, string>();
                verbData.LanguageDisplayNamePairs.Add("en-US", verbName);
            }
            return verbData;
        }

        /// <summary>
        /// The activity id is derived from the name: spaces become hyphens, the text is lowercased
        /// and percent-escaped, then joined to the application activity id. For example, "Open
        /// Valve" becomes "open-valve". Names that differ only in case, or in space versus hyphen,
        /// therefore share one activity id.
        /// </summary>
        ActivityData BuildActivityData(string activityName, string activityDescription)
        {
            var activityData = new ActivityData();
            activityData.LanguageDisplayNamePairs = new Dictionary<string, string>();
            activityData.LanguageDisplayNamePairs.Add("en-US", activityName);
            var encodedActivityName = Uri.EscapeDataString(activityName.Replace(' ', '-').ToLower());
            activityData.Id = UrlUtil.Combine(_xapiManager.ApplicationActivityId, encodedActivityName);
            // An empty or null description leaves the description map unset instead of adding an
            // empty entry.
            if (!string.IsNullOrEmpty(activityDescription))
            {
                activityData.LanguageDescriptionPairs = new Dictionary<string, string>();
                activityData.LanguageDescriptionPairs.Add("en-US", activityDescription);
            }
            return activityData;
        }

        /// <summary>
        /// Each result field is set only when its property is present, and the score is attached
        /// only when IsEmpty reports it has content. If nothing was set, the method returns null
        /// and the statement is sent without a result.
        /// </summary>
        ResultData BuildResultData(XapiCustomStatementSettings statementSettings)
        {
            var resultData = new ResultData();
            if (statementSettings.Properties.TryGetValue("Success", out bool success))
            {
                resultData.Success = success;
            }
            if (statementSettings.Properties.TryGetValue("Completion", out bool completion))
            {
                resultData.Completion = completion;
            }
            var scoreData = new ResultData.ScoreData();
            if (statementSettings.Properties.TryGetValue("ScaledScore", out float scaledScore))
            {
                scoreData.Scaled = scaledScore;
            }
            if (statementSettings.Properties.TryGetValue("RawScore", out float rawScore))
            {
                scoreData.Raw = rawScore;
            }
            if (statementSettings.Properties.TryGetValue("MinScore", out float minScore))
            {
                scoreData.Min = minScore;
            }
            if (statementSettings.Properties.TryGetValue("MaxScore", out float maxScore))
            {
                scoreData.Max = maxScore;
            }
            if (!scoreData.IsEmpty())
            {
                resultData.Score = scoreData;
            }
            if (resultData.IsEmpty())
            {
                return null;
            }
            return resultData;
        }

        /// <summary>
        /// Always adds the application as a parent activity. The project parent is added only when
        /// a project id exists, and the room grouping only when a multiplayer room id is non-empty.
        /// </summary>
        ContextData BuildContextData()
        {
            var contextData = new ContextData();
            contextData.ParentActivities = new List<ActivityData>();
            ActivityData appActivityData = new ActivityData();
            appActivityData.Id = _xapiManager.ApplicationActivityId;
            appActivityData.ActivityType = "https://vendor.example/activity/xplorer/lesson";
            contextData.ParentActivities.Add(appActivityData);
            if (_sceneSettings.Project.ProjectId != null)
            {
                ActivityData projectActivityData = new ActivityData();
                projectActivityData.Id = $"https://vendor.example/activity/portal/project/{_sceneSettings.Project.ProjectId}";
                projectActivityData.ActivityType = "https://vendor.example/activity/portal/project";
                contextData.ParentActivities.Add(projectActivityData);
            }
            if (!string.IsNullOrEmpty(_sceneSettings.Server.MultiplayerRoomId))
            {
                contextData.GroupingActivities = new List<ActivityData>();
                ActivityData roomActivityData = new ActivityData();
                roomActivityData.Id = $"https://vendor.example/activity/xplorer/room/{_sceneSettings.Server.MultiplayerRoomId}";
                roomActivityData.ActivityType = "https://vendor.example/activity/xplorer/room";
                contextData.GroupingActivities.Add(roomActivityData);
            }
            
            // Extensions record product, platform and build version, followed by the lesson path,
            // camera pose and model scale.
            contextData.Extensions = new Dictionary<string, object>();
            contextData.Extensions.Add("https://vendor.example/product", _sceneSettings.ProductInfo.Product.ToString());
            contextData.Extensions.Add("https://vendor.example/product/platform", UnityPlatformHelper.CurrentPlatform.ToString());
            contextData.Extensions.Add("https://vendor.example/product/version", BuildVersionHelper.VersionInfo.ToString());

            // The lesson key is first tried as a manifest entry key, and if that gives no source,
            // as a source key directly. If neither resolves, an error is logged but the statement
            // is still sent without the project path.
            var entry = _fileManifest.FindEntry((EntryKey)_currentLessonAssetKey);
            var source = _fileManifest.FindSource(entry) ?? _fileManifest.FindSource((SourceKey)_currentLessonAssetKey);
            if (source != null)
            {
                contextData.Extensions.Add("https://vendor.example/xplorer/lesson/project-path", source.ProjectPath);
            }
            else
            {
                Log.Error($"Could not resolve lesson source with lesson asset key '{_currentLessonAssetKey}'");
            }

            // The camera pose is read when the statement is built, which for every send path is at
            // trigger time.
            var serializedCamPosition = SimpleUnitySerializer.SerializeVector3(_camera.Position);
            var serializedCamRotation = SimpleUnitySerializer.SerializeQuaternion(_camera.Rotation);
            contextData.Extensions.Add("https://vendor.example/xplorer/lesson/camera/position", serializedCamPosition);
            contextData.Extensions.Add("https://vendor.example/xplorer/lesson/camera/rotation", serializedCamRotation);
            // The scale is added as the model manager's value itself, not converted to a string
            // like the other extension values.
            contextData.Extensions.Add("https://vendor.example/xplorer/lesson/scalar-root/scale", _modelManager.Scale);
            return contextData;
        }
    }
}
