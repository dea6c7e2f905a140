/*
 * Tracks which scene object each user's laser pointer is aimed at and sets each view's IsLasered
 * flag once per frame. Targets arrive as client command messages when online, or are written
 * directly under the empty-string key when offline, and both paths end in UpdateLaserFor.
 * Disconnects, kicks and active-state changes set a user's target to null but keep the key. Tick
 * turns the map into a set of targets, compares it with the previous frame's set to flip only the
 * flags that changed, then swaps the two sets. Initialize hooks the client and state events, and
 * Dispose unhooks the client events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class LaserPointerManager : DisposableCollectorBase, IInitializable, ITickable
    {
        private readonly ExplorerClient _explorerClient;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        /// <summary>
        /// Maps a user key to the view that user points at; a null value means no target, and keys
        /// are never removed.
        /// </summary>
        private readonly Dictionary<string, SceneObjectView> _pointedObjects;
        /// <summary>
        /// This set and the previous-frame set are swapped each Tick, so neither is reallocated.
        /// </summary>
        private HashSet<SceneObjectView> _currentHighlight = new HashSet<SceneObjectView>();
        private HashSet<SceneObjectView> _previousHighlight = new HashSet<SceneObjectView>();
        private SceneObjectView _localLaseredObject;

        public LaserPointerManager(ExplorerClient explorerClient, SceneManager sceneManager, StateManager stateManager)
        {
            _explorerClient = explorerClient;
            _sceneManager = sceneManager;
            _stateManager = stateManager;

            _pointedObjects = new Dictionary<string, SceneObjectView>();
        }

        public void Initialize()
        {
            _explorerClient.LaserPointerTargetUpdated += OnLaserPointerTargetUpdated;
            _explorerClient.UserKicked += ClientUserKicked;

            // Users who join later get the same per-user connection subscription that the loop
            // below gives existing users.
            _explorerClient.UserDictionary.ObserveAdd().Subscribe(OnUserAdded).AddTo(this);

            // This class doesn't use a dictionary subscription since its easier to track indiviudal users rather than the
            // entire dictionary.
            foreach (var kvp in _explorerClient.UserDictionary)
            {
                var user = kvp.Value;

                // AddTo(user) ties this subscription to the user's lifetime, not to this
                // manager's.
                user.IsConnected.Subscribe(isConnected =>
                {
                    OnUserConnectedChanged(user.UserId, isConnected);
                }).AddTo(user);
            }

            if (!_explorerClient.IsOnline)
            {
                // Offline, the local pointer is stored under the empty-string key, which
                // SetLaserTarget also uses offline.
                _pointedObjects.Add(string.Empty, null);
            }

            _stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(this);
        }

        public override void Dispose()
        {
            _explorerClient.LaserPointerTargetUpdated -= OnLaserPointerTargetUpdated;
            _explorerClient.UserKicked -= ClientUserKicked;

            base.Dispose();
        }

        private void OnUserAdded(DictionaryAddEvent<string, ExplorerUser> addEvent)
        {
            var user = addEvent.Value;

            user.IsConnected.Subscribe(isConnected =>
            {
                OnUserConnectedChanged(user.UserId, isConnected);
            }).AddTo(user);
        }

        private void OnUserConnectedChanged(string userId, bool isConnected)
        {
            // Only users who have already pointed are cleared, and the entry stays in the map with
            // a null value.
            if (!isConnected && _pointedObjects.ContainsKey(userId))
            {
                _pointedObjects[userId] = null;
            }
        }

        private void OnStateChanged()
        {
            // The keys are copied to a list first, so values can be assigned while looping over
            // them.
            var keys = _pointedObjects.Keys.ToList();
            for (int i = 0; i < keys.Count; ++i)
            {
                _pointedObjects[keys[i]] = null;
            }
        }

        public void Tick()
        {
            _currentHighlight.Clear();

            // Null targets are added too, and two users on one object give a single entry.
            foreach (var pair in _pointedObjects)
            {
                _currentHighlight.Add(pair.Value);
            }

            foreach (var nodePath in _previousHighlight)
            {
                // For example, with a previous set of {A, B} and a current set of {B, C}, A is
                // cleared here, C is set below, and B is left alone.
                if (!_currentHighlight.Contains(nodePath) && nodePath != null)
                {
                    nodePath.IsLasered = false;
                }
            }

            foreach (var nodePath in _currentHighlight)
            {
                if (!_previousHighlight.Contains(nodePath) && nodePath != null)
                {
                    nodePath.IsLasered = true;
                }
            }

            // After the swap, _previousHighlight holds this frame's targets, and the stale set is
            // cleared at the start of the next Tick.
            var oldHash = _currentHighlight;
            _currentHighlight = _previousHighlight;
            _previousHighlight = oldHash;
        }

        public void SetLaserTarget(Pid id)
        {
            // Online, this method only sends the command and leaves the map unchanged.
            if (_explorerClient.IsOnline)
            {
                _explorerClient.ToolLaserPointerTargetUpdatedCommand(id.ToString());
            }
            else
            {
                UpdateLaserFor(String.Empty, id);
            }
        }

        private void OnLaserPointerTargetUpdated(ExCommandMessage message)
        {
            Assert.That(message.Type == ExCommandTypes.ToolLaserPointerTargetUpdated);
            // The sender's User is the map key, and Name carries the target id as text, which is
            // parsed back from the ToString form sent in SetLaserTarget.
            UpdateLaserFor(message.User, Pid.Parse(message.Name));
            _explorerClient.CommandComplete();
        }

        private void ClientUserKicked(ExCommandMessage message)
        {
            // For a kick message, Name holds the kicked user's key.
            if (_pointedObjects.ContainsKey(message.Name))
            {
                _pointedObjects[message.Name] = null;
            }
        }

        private void UpdateLaserFor(string username, Pid id)
        {
            var sceneObject = _sceneManager.GetSceneObjectView(id);

            // Adds the key on a user's first target and overwrites it afterwards.
            if (!_pointedObjects.ContainsKey(username))
            {
                _pointedObjects.Add(username, sceneObject);
            }
            else
            {
                _pointedObjects[username] = sceneObject;
            }

            // local client is handled later in the Tick()
        }
    }
}
