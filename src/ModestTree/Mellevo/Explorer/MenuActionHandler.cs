/*
 * Routes actions triggered from scene objects, hitpoint layers and state tools. It also replays
 * the action and hide commands that arrive from the explorer client. Each trigger first resolves
 * its action type from the cached active state and checks whether it repeats the interaction on
 * display. It then either issues a client command or runs the action locally, depending on
 * connection, presenter role, permissions and type. Local execution dispatches on type: state
 * change, toggle or zoom display, animation, lesson change, scripts or front end. Action commands
 * received before catch-up completes are buffered, keeping only the latest, and replayed once
 * catch-up reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Mellevo.Explorer;
using ModestTree.Mellevo.Explorer.PlayerApi;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Acts as the single gate between user-triggered actions, the connected session and local
    /// effects. `_activeInfo` records which toggle or zoom interaction is currently shown.
    /// </summary>
    public class MenuActionHandler : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Emits once for every toggle or zoom action run locally through ProcessAction, carrying
        /// the ids, pose and resolved action data.
        /// </summary>
        public IObservableRx<InteractionInfo> ActionTriggeredStream
        {
            get { return _actionTriggeredStream; }
        }

        /// <summary>
        /// Emits whenever the display is hidden: on an active-state change, a local or remote hide,
        /// or a completed catch-up with nothing buffered.
        /// </summary>
        public IObservableRx<Unit> HideDisplayStream
        {
            get { return _hideDisplayStream; }
        }

        private readonly ProductSceneSettings _sceneSettings;
        private readonly SerializationManager _serializationManager;
        private readonly PermissionsManager _permissionsManager;
        private readonly TeakExecutionManager _explorerTeakPlayer;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ExplorerClient _explorerClient;
        private readonly IAssetManager _assetManager;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly SignalBus _signalBus;

        private readonly Subject<InteractionInfo> _actionTriggeredStream = new Subject<InteractionInfo>();
        private readonly Subject _hideDisplayStream = new Subject();

        /// <summary>
        /// Latest TriggerAction command received while catch-up is pending. Each newer command
        /// replaces it. A HideDisplay command during catch-up clears it, and so does the replay.
        /// </summary>
        private CommandMessage _lastInitialMessage;
        /// <summary>
        /// Gates buffering. While false, incoming action commands are held instead of run. It
        /// follows each catch-up report and is forced true in Initialize when there is no
        /// connection.
        /// </summary>
        private bool _clientInitialComplete;

        /// <summary>
        /// Set only by ProcessAction and cleared by HideDisplayInternal and at the start of every
        /// local action. It therefore only ever holds a toggle or zoom interaction.
        /// </summary>
        private InteractionInfo _activeInfo;

        [Inject]
        public MenuActionHandler(ProductSceneSettings sceneSettings, SerializationManager serializationManager,
            PermissionsManager permissionsManager, TeakExecutionManager explorerTeakPlayer, AsyncProcessor asyncProcessor,
            ExplorerClient explorerClient, IAssetManager assetManager, AudioHandler audioHandler, SceneManager sceneManager,
            StateManager stateManager, SignalBus signalBus)
        {
            _sceneSettings = sceneSettings;
            _serializationManager = serializationManager;
            _permissionsManager = permissionsManager;
            _explorerTeakPlayer = explorerTeakPlayer;
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _assetManager = assetManager;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // Any change of active state clears the shown interaction and signals a hide.
            // AddTo(this) ties these stream subscriptions to Dispose.
            _stateManager.ActiveStateChangedStream.Subscribe(HideDisplayInternal).AddTo(this);
            _explorerClient.CommandCatchUpCompleted.Subscribe(ClientCommandCatchUpCompleted).AddTo(this);

            // Command subscriptions are not collected by AddTo, which is why Dispose removes them
            // by hand with the same handler delegates.
            _explorerClient.SubscribeToCommand(CommandTypes.TriggerAction, OnClientActionTriggered);
            _explorerClient.SubscribeToCommand(CommandTypes.HideDisplay, OnClientHideDisplay);

            // With no connection no catch-up report is expected, so the flag is set here to let
            // commands run immediately. A later catch-up report overwrites it.
            if (!_explorerClient.IsConnected.Value)
            {
                _clientInitialComplete = true;
            }
        }

        public override void Dispose()
        {
            // Command handlers are removed before base.Dispose releases the collected stream
            // subscriptions.
            _explorerClient.UnsubscribeFromCommand(CommandTypes.TriggerAction, OnClientActionTriggered);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.HideDisplay, OnClientHideDisplay);

            base.Dispose();
        }

        public void TriggerActionFromSceneObject(Pid sceneObjectId, Guid actionId, Vector3 position, Quaternion rotation)
        {
            // Ids are turned into strings so all three sources share one path, and the same
            // strings can be carried in the client command.
            TriggerActionFromSource(ActionSource.SceneObject, sceneObjectId.ToString(), null, actionId.ToString(), position, rotation);
        }

        public void TriggerActionFromHitpointLayer(Pid hitpointId, Guid layerId, Guid actionId, Vector3 position, Quaternion rotation)
        {
            TriggerActionFromSource(ActionSource.HitpointLayer, hitpointId.ToString(), layerId.ToString(), actionId.ToString(), position, rotation);
        }

        public void TriggerActionFromStateTool(Guid toolId, Guid actionId)
        {
            // State tools have no world placement, so the zero position and identity rotation are
            // passed.
            TriggerActionFromSource(ActionSource.StateTool, toolId.ToString(), null, actionId.ToString(), Vector3.zero,
                Quaternion.identity);
        }

        /// <summary>
        /// Decision order: repeat check, then connection, then send-versus-local rules. For
        /// example, a connected non-presenter triggering Zoom cannot send (only ChangeLesson may be
        /// sent) but can run Zoom locally. The same user triggering Animation does neither, so
        /// nothing happens. A presenter triggering Script cannot send it, but the presenter clause
        /// runs it locally.
        /// </summary>
        private void TriggerActionFromSource(ActionSource source, string primaryId, string secondaryId, string actionId, Vector3 position,
            Quaternion rotation)
        {
            // The type is resolved before ShouldHide because the repeat check also compares the
            // type of the active interaction.
            var actionType = GetActionType(source, primaryId, secondaryId);

            if (ShouldHide(primaryId, secondaryId, actionId, actionType))
            {
                // A repeated zoom closes the display instead of reopening it. HideDisplay applies
                // the same connected or offline rules, so this may become a hide command.
                HideDisplay();
                return;
            }

            if (_explorerClient.IsConnected.Value)
            {
                if (CanSendCommand(actionType))
                {
                    // In this branch the action is not run locally; only the command carrying the
                    // source, ids, action id and pose is issued.
                    _explorerClient.IssueTriggerActionCommand((int)source, primaryId, secondaryId, actionId, position, rotation);
                }
                else if (CanPerformLocally(actionType) || (_explorerClient.IsPresenter && actionType == ActionData.ActionTypes.Script))
                {
                    var actionData = GetActionData(source, primaryId, secondaryId);
                    TriggerActionInternal(actionId, actionData, source, primaryId, secondaryId, position, rotation);
                }
            }
            else
            {
                // Offline, every action type runs locally with no permission or role check.
                var actionData = GetActionData(source, primaryId, secondaryId);
                TriggerActionInternal(actionId, actionData, source, primaryId, secondaryId, position, rotation);
            }
        }

        /// <summary>
        /// Because CanPerformLocally accepts Hide, a connected caller always hides somehow. A
        /// presenter issues the hide command, and anyone else hides only their own display.
        /// </summary>
        public void HideDisplay()
        {
            if (_explorerClient.IsConnected.Value)
            {
                if (CanSendCommand(ActionData.ActionTypes.Hide))
                {
                    _explorerClient.IssueHideDisplayCommand();
                }
                else if (CanPerformLocally(ActionData.ActionTypes.Hide))
                {
                    HideDisplayInternal();
                }
            }
            else
            {
                HideDisplayInternal();
            }
        }

        /// <summary>
        /// Script and FrontEnd are never sent, even by a presenter. A presenter may send every
        /// other type. A non-presenter may send only ChangeLesson, and only while
        /// ChangeLessonEnabled is set.
        /// </summary>
        private bool CanSendCommand(ActionData.ActionTypes type)
        {
            if (type == ActionData.ActionTypes.Script || type == ActionData.ActionTypes.FrontEnd)
            {
                return false;
            }

            if (_explorerClient.IsPresenter)
            {
                return true;
            }

            return type == ActionData.ActionTypes.ChangeLesson
                && _permissionsManager.CurrentPermissions.ChangeLessonEnabled;
        }

        /// <summary>
        /// Only Hide, Zoom, Toggle and FrontEnd may run locally while connected without sending.
        /// Every other value, including any type not listed, returns false.
        /// </summary>
        private bool CanPerformLocally(ActionData.ActionTypes type)
        {
            switch (type)
            {
                case ActionData.ActionTypes.Hide:
                case ActionData.ActionTypes.Zoom:
                case ActionData.ActionTypes.Toggle:
                case ActionData.ActionTypes.FrontEnd:
                {
                    return true;
                }
                case ActionData.ActionTypes.Animation:
                case ActionData.ActionTypes.ChangeState:
                case ActionData.ActionTypes.ChangeLesson:
                case ActionData.ActionTypes.Script:
                {
                    return false;
                }
                default:
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// All four of action id, primary id, secondary id and type must equal the active
        /// interaction. Even then only Zoom returns true. Toggle and any other type fall through to
        /// false, so a repeated toggle runs again.
        /// </summary>
        private bool ShouldHide(string primarySourceId, string secondarySourceId, string actionId, ActionData.ActionTypes type)
        {
            if (_activeInfo != null && _activeInfo.ActionId == actionId && _activeInfo.PrimarySourceId == primarySourceId
                && _activeInfo.SecondarySourceId == secondarySourceId && _activeInfo.Data.ActionType == type)
            {
                switch (type)
                {
                    case ActionData.ActionTypes.Zoom:
                    {
                        return true;
                    }
                    case ActionData.ActionTypes.Toggle:
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Hide is returned only when the source is none of the three handled values. A known
        /// source with no stored data falls back to ActionData.Defaults.ActionType. Pid.Parse and
        /// Guid.Parse throw on malformed id strings.
        /// </summary>
        private ActionData.ActionTypes GetActionType(ActionSource source, string sourcePrimaryId,
            string sourceSecondaryId)
        {
            var type = ActionData.ActionTypes.Hide;

            switch (source)
            {
                case ActionSource.SceneObject:
                {
                    var sceneObjectId = Pid.Parse(sourcePrimaryId);

                    var changeData = _stateManager.CachedActiveState.GetSceneObjectChangeData(sceneObjectId);
                    type = changeData?.ActionData?.ActionType ?? ActionData.Defaults.ActionType;

                    break;
                }
                case ActionSource.HitpointLayer:
                {
                    var hitpointId = Pid.Parse(sourcePrimaryId);
                    var layerId = Guid.Parse(sourceSecondaryId);
                    var changeData = _stateManager.CachedActiveState.GetHitPointChangeData(hitpointId);

                    ActionData layerActionData = null;

                    if (changeData != null)
                    {
                        // Only the first layer change with the matching id is used. Only image and
                        // text layer changes carry action data, so any other layer kind leaves the
                        // data null and yields the default type.
                        var layerChange = changeData.LayerChanges.FirstOrDefault(x => x.LayerId == layerId);

                        if (layerChange != null)
                        {
                            var imageLayerChange = layerChange as HitPointImageLayerChangeData;

                            if (imageLayerChange != null)
                            {
                                layerActionData = imageLayerChange.ImageActionData;
                            }
                            else
                            {
                                var textLayerChange = layerChange as HitPointTextLayerChangeData;

                                if (textLayerChange != null)
                                {
                                    layerActionData = textLayerChange.TextActionData;
                                }
                            }
                        }
                    }

                    type = layerActionData?.ActionType ?? ActionData.Defaults.ActionType;
                    break;
                }
                case ActionSource.StateTool:
                {
                    var toolId = Guid.Parse(sourcePrimaryId);
                    var changeData = _stateManager.CachedActiveState.GetToolActionData(toolId);
                    type = changeData?.ActionData?.ActionType ?? ActionData.Defaults.ActionType;
                    break;
                }
            }

            return type;
        }

        /// <summary>
        /// Repeats the same lookups as GetActionType, so the type and the data come from the same
        /// stored entries. The result is always a fresh ActionData filled from whatever was found,
        /// possibly null.
        /// </summary>
        private ActionData GetActionData(ActionSource source, string primarySourceId, string secondarySourceId)
        {
            var actionData = new ActionData();

            switch (source)
            {
                case ActionSource.SceneObject:
                {
                    var sceneObjectId = Pid.Parse(primarySourceId);

                    var changeData = _stateManager.CachedActiveState.GetSceneObjectChangeData(sceneObjectId);
                    var data = changeData?.ActionData;

                    ActionData.PopulateFromActionData(actionData, data);

                    break;
                }
                case ActionSource.HitpointLayer:
                {
                    var hitpointId = Pid.Parse(primarySourceId);
                    var layerId = Guid.Parse(secondarySourceId);
                    var changeData = _stateManager.CachedActiveState.GetHitPointChangeData(hitpointId);

                    ActionData layerActionData = null;

                    if (changeData != null)
                    {
                        var layerChange = changeData.LayerChanges.FirstOrDefault(x => x.LayerId == layerId);

                        if (layerChange != null)
                        {
                            var imageLayerChange = layerChange as HitPointImageLayerChangeData;

                            if (imageLayerChange != null)
                            {
                                layerActionData = imageLayerChange.ImageActionData;
                            }
                            else
                            {
                                var textLayerChange = layerChange as HitPointTextLayerChangeData;

                                if (textLayerChange != null)
                                {
                                    layerActionData = textLayerChange.TextActionData;
                                }
                            }
                        }
                    }

                    ActionData.PopulateFromActionData(actionData, layerActionData);
                    break;
                }
                case ActionSource.StateTool:
                {
                    var toolId = Guid.Parse(primarySourceId);
                    var changeData = _stateManager.CachedActiveState.GetToolActionData(toolId);
                    var data = changeData?.ActionData;

                    ActionData.PopulateFromActionData(actionData, data);
                    break;
                }
            }

            return actionData;
        }

        private void TriggerActionInternal(string actionId, ActionData actionData, ActionSource source, string primarySourceId,
            string secondarySourceId, Vector3 position, Quaternion rotation)
        {
            // Clearing first means every local action except toggle and zoom, which set it again
            // in ProcessAction, leaves nothing marked active. The same holds when the action stops
            // early on a failure.
            _activeInfo = null;

            switch (actionData.ActionType.Value)
            {
                case ActionData.ActionTypes.ChangeState:
                {
                    // Both checks run before SetState. A missing state id and an unknown state are
                    // each reported as an alert toast, and nothing else changes.
                    if (!actionData.StateId.HasValue)
                    {
                        var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "State not set for action");
                        _signalBus.Fire(signal);
                        return;
                    }

                    if (!_stateManager.HasState(actionData.StateId.Value))
                    {
                        var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Missing desired state");
                        _signalBus.Fire(signal);
                        return;
                    }

                    _stateManager.SetState(actionData.StateId.Value, false);
                    break;
                }
                case ActionData.ActionTypes.Toggle:
                case ActionData.ActionTypes.Zoom:
                {
                    ProcessAction(actionId,actionData, source, primarySourceId, secondarySourceId, position, rotation);
                    break;
                }
                case ActionData.ActionTypes.Animation:
                {
                    PlayAnimation(actionData);
                    break;
                }
                case ActionData.ActionTypes.ChangeLesson:
                {
                    if (!actionData.FileId.HasValue)
                    {
                        var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Lesson not set for action");
                        _signalBus.Fire(signal);
                        return;
                    }

                    // FileId is first looked up as a source key. If no source matches, it is
                    // looked up as an entry key; otherwise the first entry of that source is used.
                    var fileSource = _assetManager.FindSource((SourceKey)actionData.FileId.Value);

                    FileManifestEntry entry;

                    if (fileSource == null)
                    {
                        entry = _assetManager.FindEntry((EntryKey)actionData.FileId.Value);
                    }
                    else
                    {
                        entry = _assetManager.FindEntriesBySource(fileSource).FirstOrDefault();
                    }

                    if (entry != null)
                    {
                        // A non-default referenced key is resolved asynchronously before changing
                        // lesson. A default key is treated as no reference and falls through to
                        // the entry's own validity check.
                        if (entry.ReferencedEntry.HasValue
                            && entry.ReferencedEntry.Value != default(EntryKey))
                        {
                            _asyncProcessor.Process(ChangeLessonByResolvingEntry(entry.ReferencedEntry.Value));
                        }
                        else if (entry.IsValid)
                        {
                            ChangeLesson(entry.Source);
                        }
                        else
                        {
                            var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Lesson is not compatible with your device");
                            _signalBus.Fire(signal);
                        }
                    }
                    else
                    {
                        var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Missing lesson");
                        _signalBus.Fire(signal);
                        // A missing entry both shows a toast and logs the key, so the failing
                        // FileId can be traced.
                        Log.Error(string.Format("Tried to change lesson with key {0}, but key was not found.", actionData.FileId.Value));
                    }
                    break;
                }
                case ActionData.ActionTypes.Script:
                {
                    RunScripts(primarySourceId, secondarySourceId, actionData);
                    break;
                }
                case ActionData.ActionTypes.FrontEnd:
                {
                    _signalBus.Fire(new LoadFrontendSignal(false, true, _sceneSettings.DeepLink.Valid));
                    break;
                }
            }
        }

        private void PlayAnimation(ActionData actionData)
        {
            // The animation is applied as a one-object state change through the state manager
            // rather than by driving the animator directly.
            var animation = actionData.AnimationData;

            // Requires animation data and a non-empty scene id. The warning text covers both
            // cases.
            if (animation == null || !actionData.SceneId.HasValue || actionData.SceneId.Value == Pid.Empty)
            {
                Log.Warn("Tried to play an animation action when the animation data for the action is null. ");
                return;
            }

            var sceneObjectView = _sceneManager.GetSceneObjectView(actionData.SceneId.Value);

            // The `== true` comparison turns a missing animator or missing name list into a failed
            // check instead of an exception. The clip name must be one the animator lists.
            if (sceneObjectView != null
                && sceneObjectView.Animator?.AnimationNames?.ContainsItem(animation.AnimationName) == true)
            {
                var stateData = new StateData
                {
                    ModelState = StateData.ModelStates.Complete,
                    SceneObjectChanges = new Dictionary<Pid, SceneObjectChangeData>()
                };

                // True only when the requested clip is current and playing. It is stored as
                // IsPaused, so triggering a playing clip pauses it. Triggering the same clip while
                // paused resumes it, and a different clip starts unpaused.
                var skipReset = sceneObjectView.Animator.AnimationName.Value == animation.AnimationName && !sceneObjectView.Animator.IsPaused.Value;
                var animationData = new AnimationData();

                if (sceneObjectView.Animator.AnimationName.Value == animation.AnimationName)
                {
                    // For the current clip the animator's own data is copied, so playback keeps
                    // its position. A different clip starts from the configured normalized time
                    // instead.
                    sceneObjectView.Animator.GetAnimationData(animationData);
                }
                else
                {
                    animationData.AnimationNormalizedTime = animation.AnimationNormalizedTime;
                }

                // These fields always come from the action, overriding whatever was copied from
                // the animator.
                animationData.AnimationEnabled = true;
                animationData.AnimationName = animation.AnimationName;
                animationData.AnimationPlaySpeed = animation.AnimationPlaySpeed;
                animationData.AnimationPlayMode = animation.AnimationPlayMode;
                animationData.IsPaused = skipReset;

                stateData.SceneObjectChanges.Add(sceneObjectView.Id, new SceneObjectChangeData
                {
                    Id = sceneObjectView.Id,
                    AnimationData = animationData
                });

                _stateManager.ApplyChange(stateData);
            }
            else
            {
                Log.Warn("Animation '{0}' is not a valid animation for the current animation root", animation.AnimationName);
            }
        }

        private async Task ChangeLessonByResolvingEntry(EntryKey entryKey)
        {
            // Runs through the async processor. CancellationToken.None means the resolution is
            // never cancelled from here.
            var entry = await _assetManager.ResolveEntry(entryKey, CancellationToken.None);

            if (entry.IsValid)
            {
                ChangeLesson(entry.Source);
            }
            else
            {
                var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Lesson is not compatible with your device");
                _signalBus.Fire(signal);
            }
        }

        /// <summary>
        /// Checks that the source exists, then the permission. Without ChangeLessonEnabled the call
        /// ends silently, with no toast.
        /// </summary>
        private void ChangeLesson(SourceKey key)
        {
            if (_assetManager.FindSource(key) == null)
            {
                var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Unable to get lesson file");
                _signalBus.Fire(signal);
                return;
            }

            if (_permissionsManager.CurrentPermissions.ChangeLessonEnabled)
            {
                if (_explorerClient.IsConnected.Value)
                {
                    // Connected, the lesson change goes out as a client command. Offline, the
                    // lesson loads directly through LoadLessonSignal.
                    _explorerClient.IssueChangeLessonCommand((Guid)key, null);
                }
                else
                {
                    _signalBus.Fire(new LoadLessonSignal(key));
                }
            }
        }

        private void RunScripts(string primarySourceId, string secondarySourceId, ActionData actionData)
        {
            // A null or empty list gets one toast. Otherwise scripts run in list order, and a null
            // entry gets its own toast without stopping the rest.
            if (actionData.Scripts == null || actionData.Scripts.Count == 0)
            {
                var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Scripts not set for action");
                _signalBus.Fire(signal);
                return;
            }

            for (int i = 0; i < actionData.Scripts.Count; i++)
            {
                RunScript(primarySourceId, secondarySourceId, actionData.Scripts[i]);
            }
        }

        private void RunScript(string primarySourceId, string secondarySourceId, ScriptCallSettings scriptCallSettings)
        {
            if (scriptCallSettings == null)
            {
                var signal = new PlayerNotificationSignal(ToastHandler.Types.Alert, "Action Failed", "Script not set for action");
                _signalBus.Fire(signal);
                return;
            }

            Pid sceneId;

            Guid hitpointId;

            // An id that parses as a Guid is converted with HitPointDataHelper.ConvertIdToPid. Any
            // other non-empty id goes through Pid.Parse, which throws if malformed. A null or
            // empty id gives Pid.Empty.
            if (Guid.TryParse(primarySourceId, out hitpointId))
            {
                sceneId = HitPointDataHelper.ConvertIdToPid(hitpointId);
            }
            else if (!string.IsNullOrEmpty(primarySourceId))
            {
                sceneId = Pid.Parse(primarySourceId);
            }
            else
            {
                sceneId = Pid.Empty;
            }

            object triggeringObj;

            // A secondary id is taken to mean a hitpoint layer. If the found object is not a
            // TeakHitPoint, including when nothing is found, an InvalidOperationException is
            // thrown.
            if (secondarySourceId != null)
            {
                var hitpoint = _explorerTeakPlayer.Scene.Find(sceneId);

                if (!(hitpoint is TeakHitPoint))
                {
                    throw new InvalidOperationException(string.Format(
                        "Currently only hitpoint layers use the secondary ID, encountered '{0}' instead", hitpoint));
                }

                var hitpointLayerId = Guid.Parse(secondarySourceId);

                triggeringObj = ((TeakHitPoint)hitpoint).FindLayer(hitpointLayerId);
            }
            else
            {
                triggeringObj = _explorerTeakPlayer.Scene.Find(sceneId);
            }

            // The script starts as an OnClick event whose context object is the layer or scene
            // object found above, with Guid.Empty as the second argument.
            _explorerTeakPlayer.StartClickActionScript(
                new TeakContext(triggeringObj, Guid.Empty, TeakEventType.OnClick), scriptCallSettings);
        }

        private void ProcessAction(string actionId, ActionData data, ActionSource source, string primarySourceId, string secondarySourceId,
            Vector3 position, Quaternion rotation)
        {
            // DisplayInWorld is always false here, and IsSceneObject keeps its default.
            var interactionInfo = new InteractionInfo();
            interactionInfo.ActionId = actionId;
            interactionInfo.DisplayInWorld = false;
            interactionInfo.Source = source;
            interactionInfo.PrimarySourceId = primarySourceId;
            interactionInfo.SecondarySourceId = secondarySourceId;
            interactionInfo.Position = position;
            interactionInfo.Rotation = rotation;
            interactionInfo.Data = data;

            // A toggle bound to a scene object also flips that object's sound between playing and
            // stopped.
            if (interactionInfo.Data?.ActionType == ActionData.ActionTypes.Toggle && data.SceneId.HasValue)
            {
                var sound = _sceneManager.GetSoundObject(data.SceneId.Value);

                if (sound != null)
                {
                    if (sound.IsPlaying)
                    {
                        sound?.StopAudio();
                    }
                    else
                    {
                        sound?.PlayAudio();
                    }
                }
            }

            // Recorded before emitting, so subscribers and the next ShouldHide call already see
            // this as the active interaction.
            _activeInfo = interactionInfo;

            _actionTriggeredStream.OnNext(interactionInfo);
        }

        private void HideDisplayInternal()
        {
            _activeInfo = null;

            _hideDisplayStream.OnNext();
        }

        private void ClientCommandCatchUpCompleted(bool value)
        {
            // A false report turns buffering back on, and the method returns without touching the
            // buffered message.
            _clientInitialComplete = value;

            if (!_clientInitialComplete)
            {
                return;
            }

            // The buffered message is cleared after replay, so a later catch-up with no new
            // command closes the display.
            if (_lastInitialMessage != null)
            {
                var actionId = _lastInitialMessage.Name;
                var actionSource = (ActionSource)_lastInitialMessage.IntValue;
                // Name carries the action id and IntValue the source. The primary and secondary
                // ids come from the serialized payload.
                var actionCommandData = _serializationManager.DeserializeFromBinary<ActionCommandData>(_lastInitialMessage.Bytes);

                var actionData = GetActionData(actionSource, actionCommandData.PrimarySourceId, actionCommandData.SecondarySourceId);
                // The replay runs locally through TriggerActionInternal, with the same steps as a
                // live command.
                TriggerActionInternal(actionId, actionData, actionSource, actionCommandData.PrimarySourceId, actionCommandData.SecondarySourceId, _lastInitialMessage.Position, _lastInitialMessage.Rotation);
            }
            else
            {
                HideDisplayInternal();
            }

            _lastInitialMessage = null;
        }

        private void OnClientActionTriggered(CommandMessage message)
        {
            // During catch-up only the newest action is kept, so the replay restores the last
            // state rather than every step. After catch-up the command runs locally whatever its
            // type.
            if (!_clientInitialComplete)
            {
                _lastInitialMessage = message;
            }
            else
            {
                var actionId = message.Name;
                var actionSource = (ActionSource)message.IntValue;
                var actionCommandData = _serializationManager.DeserializeFromBinary<ActionCommandData>(message.Bytes);

                var actionData = GetActionData(actionSource, actionCommandData.PrimarySourceId, actionCommandData.SecondarySourceId);
                TriggerActionInternal(actionId, actionData, actionSource, actionCommandData.PrimarySourceId, actionCommandData.SecondarySourceId, message.Position, message.Rotation);
            }

            // Acknowledged in both branches, whether the command was buffered or run.
            _explorerClient.CommandComplete();
        }

        private void OnClientHideDisplay(CommandMessage message)
        {
            if (!_clientInitialComplete)
            {
                // Dropping the buffered action makes the later catch-up replay hide the display
                // instead.
                _lastInitialMessage = null;
            }
            else
            {
                HideDisplayInternal();
            }

            _explorerClient.CommandComplete();
        }

        /// <summary>
        /// Describes one toggle or zoom interaction. It is sent on ActionTriggeredStream and
        /// compared by ShouldHide.
        /// </summary>
        public class InteractionInfo
        {
            public string ActionId;
            public ActionSource Source;
            public string PrimarySourceId;
            public string SecondarySourceId;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool DisplayInWorld;
            public bool IsSceneObject;
            public ActionData Data;
        }
    }
}
