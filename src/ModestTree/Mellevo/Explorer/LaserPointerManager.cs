/*
 * Tracks which scene object each user's laser pointer is aimed at and keeps each view's IsLasered
 * flag in step with that. The _pointedObjects map, keyed by user id, is written by laser-target
 * commands from the client and by local calls while offline. Its entries are set to null when a
 * user disconnects, is kicked, or the active state changes. Tick rebuilds the set of targeted
 * views each frame and flips IsLasered only on views that entered or left the set since the
 * previous frame. Per-user subscriptions to connection changes are created and disposed as users
 * enter and leave the user dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.DorriZa;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public class LaserPointerManager : DisposableCollectorBase, IInitializable, ITickable
    {
        /* As more users join we should watch the performance of this class.
         * We check to see if a user is lasing an object every frame, so a possible optimization is to keep
         * a map of every laser'd object and a list of users who were lasing it */
        private readonly ExplorerUserManager _explorerUserManager;
        private readonly ExplorerClient _explorerClient;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly SignalBus _signalBus;
        
        /// <summary>
        /// One CompositeDisposable per user holds that user's IsConnected subscription, so it can
        /// be dropped when the user is removed or all users are cleared.
        /// </summary>
        private readonly Dictionary<ExplorerUser, CompositeDisposable> _userSubscriptions = new Dictionary<ExplorerUser, CompositeDisposable>();
        /// <summary>
        /// Maps user id to targeted view. A null value means the user targets nothing but keeps the
        /// key. While offline, the local user is stored under string.Empty.
        /// </summary>
        private readonly Dictionary<string, SceneObjectView> _pointedObjects = new Dictionary<string, SceneObjectView>();

        /// <summary>
        /// Two sets are swapped every Tick, so the last frame's targets can be compared with this
        /// frame's without allocating new sets.
        /// </summary>
        private HashSet<SceneObjectView> _currentHighlight = new HashSet<SceneObjectView>();
        private HashSet<SceneObjectView> _previousHighlight = new HashSet<SceneObjectView>();

        public LaserPointerManager( ExplorerUserManager explorerUserManager, ExplorerClient explorerClient, SceneManager sceneManager,
            StateManager stateManager, SignalBus signalBus)
        {
            _explorerUserManager = explorerUserManager;
            _explorerClient = explorerClient;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _explorerClient.SubscribeToCommand(CommandTypes.ToolLaserPointerTargetUpdated, OnLaserPointerTargetUpdated);

            _explorerClient.SubscribeToCommand(CommandTypes.KickUser, ClientUserKicked);

            // Each subscription is registered with this object through AddTo, tying its lifetime
            // to this object's disposal.
            _explorerUserManager.UserDictionary.ObserveAdd().Subscribe(x =>
            {
                OnUserAdded(x.Value);
            }).AddTo(this);

            _explorerUserManager.UserDictionary.ObserveRemove().Subscribe(x =>
            {
                OnUserRemoved(x.Value);
            }).AddTo(this);

            _explorerUserManager.UserDictionary.ObserveReset().Subscribe(_ =>
            {
                OnUsersCleared();
            }).AddTo(this);

            // Users already in the dictionary before the Observe subscriptions existed get their
            // connection subscription here.
            foreach (var entry in _explorerUserManager.UserDictionary)
            {
                OnUserAdded(entry.Value);
            }

            // Offline, the local user is keyed by string.Empty, which matches the key
            // SetLaserTarget and IsUserLaseringObject use when not connected.
            if (!_explorerClient.IsConnected.Value)
            {
                _pointedObjects.Add(string.Empty, null);
            }

            _stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(this);
        }

        public override void Dispose()
        {
            _explorerClient.UnsubscribeFromCommand(CommandTypes.ToolLaserPointerTargetUpdated, OnLaserPointerTargetUpdated);

            _explorerClient.UnsubscribeFromCommand(CommandTypes.KickUser, ClientUserKicked);
            
            // Disposes per-user subscriptions and turns off IsLasered on every currently targeted
            // view before the base disposal.
            OnUsersCleared();
            
            base.Dispose();
        }

        private void OnUserAdded(ExplorerUser user)
        {
            var userSubscription = new CompositeDisposable();
            
            // Dictionary.Add throws if the same user is added twice without a removal in between.
            _userSubscriptions.Add(user, userSubscription);

            user.IsConnected.Subscribe(isConnected => {
                OnUserConnectedChanged(user.UserId, isConnected);
            }).AddTo(userSubscription);
        }

        private void OnUserRemoved(ExplorerUser user)
        {
            // The indexer throws KeyNotFoundException if the user was never added here.
            _userSubscriptions[user].Dispose();
            _userSubscriptions.Remove(user);
        }

        private void OnUsersCleared()
        {
            foreach (var subscription in _userSubscriptions.Values)
            {
                subscription.Dispose();
            }
            
            foreach (var view in _pointedObjects.Values)
            {
                if (view != null)
                {
                    view.IsLasered = false;
                }
            }
            
            _userSubscriptions.Clear();
            _pointedObjects.Clear();
        }

        private void OnUserConnectedChanged(string userId, bool isConnected)
        {
            //If the user is not connected then clear their laser'd view
            if(!isConnected)
            {
                if(_pointedObjects.ContainsKey(userId))
                {
                    // The key is kept with a null view rather than removed, so Tick drops that
                    // user's highlight on the next frame.
                    _pointedObjects[userId] = null;
                }
            }
        }

        private void OnStateChanged()
        {
            // Clear the state of any laser that had a view assigned to it
            var keys = _pointedObjects.Keys.ToList();
            for(int i = 0; i < keys.Count; i++)
            {
                _pointedObjects[keys[i]] = null;
            }
        }

        public void Tick()
        {
            // Sync highlight data
            _currentHighlight.Clear();

            // Users with no target add null too; the set holds at most one null, and the null
            // checks below skip it.
            foreach(var objData in _pointedObjects)
            {
                _currentHighlight.Add(objData.Value);
            }

            // Example: previous {A} and current {B, null}. A is not in current, so A.IsLasered
            // becomes false. B is not in previous, so B becomes true. A view in both sets is left
            // untouched.
            foreach(var prevView in _previousHighlight)
            {
                if(!_currentHighlight.Contains(prevView) && prevView != null)
                {
                    prevView.IsLasered = false;
                }
            }

            foreach(var curView in _currentHighlight)
            {
                if(!_previousHighlight.Contains(curView) && curView != null)
                {
                    curView.IsLasered = true;
                }
            }


            // Swap highlight data
            var t = _currentHighlight;
            _currentHighlight = _previousHighlight;
            _previousHighlight = t;
        }

        public void SetLaserTarget(Pid id)
        {
            if (_explorerClient.IsConnected.Value)
            {
                // When connected, the target is only sent as a command; the map changes when a
                // ToolLaserPointerTargetUpdated command arrives in OnLaserPointerTargetUpdated.
                _explorerClient.IssueToolLaserPointerTargetUpdatedCommand(id.ToString());
            }
            else
            {
                UpdateLaserFor(string.Empty, id);
            }
        }

        /// <summary>
        /// Checks the local user's entry: the client's UserId when connected, string.Empty
        /// otherwise. GetLaserStateFor asserts that the pid resolves to a view.
        /// </summary>
        public bool IsUserLaseringObject(Pid id)
        {
            string username = string.Empty;
            if (_explorerClient.IsConnected.Value)
            {
                username = _explorerClient.UserId;
            }
            return GetLaserStateFor(username, id);
        }

        private void OnLaserPointerTargetUpdated(CommandMessage message)
        {
            // The command's Name carries the target pid as text, the same form SetLaserTarget
            // sends via id.ToString(), and Pid.Parse converts it back.
            UpdateLaserFor(message.User, Pid.Parse(message.Name));
            _explorerClient.CommandComplete();
        }

        private void ClientUserKicked(CommandMessage message)
        {
            //Remove user's data from the map
            if(_pointedObjects.ContainsKey(message.Name))
            {
                _pointedObjects[message.Name] = null;
            }
        }

        private void UpdateLaserFor(string userId, Pid id)
        {
            // The view is null when the pid matches no scene object. That null is still stored
            // below, which clears the user's highlight.
            var view = _sceneManager.GetSceneObjectView(id);

            // A toast is raised only when connected and the view exists. It uses the user's
            // Username if they are in the user dictionary, otherwise the raw id.
            if(_explorerClient.IsConnected.Value && view != null)
            {
                string userDisplayName = userId;
                if (_explorerUserManager.UserDictionary.TryGetValue(userId,out var explorerUser))
                {
                    userDisplayName = explorerUser.Username.Value;    
                }

                var toastData = new PlayerNotificationSignal(ToastHandler.Types.Info, $"{userDisplayName} lasered {view.DisplayName}");
                _signalBus.Fire(toastData);
            }

            //Add/Update data
            if(!_pointedObjects.ContainsKey(userId))
            {
                _pointedObjects.Add(userId, view);
            }
            else
            {
                _pointedObjects[userId] = view;
            }
        }

        private bool GetLaserStateFor(string username, Pid id)
        {
            Assert.That(_sceneManager.GetSceneObjectView(id) != null, $"Tried to get the laser'd state of an object, but the given pid '{id}' didn't link to a view");

            // Returns true only when the user has an entry whose view is non-null and carries the
            // given id.
            if(_pointedObjects.ContainsKey(username))
            {
                var view = _pointedObjects[username];

                if (view == null)
                {
                    return false;
                }

                return view.Id == id;
            }

            return false;
        }
    }
}
