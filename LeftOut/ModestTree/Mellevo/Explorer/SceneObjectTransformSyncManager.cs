/*
 * Keeps dragged scene objects in step between local input and ExplorerClient events, in two modes.
 * A dummy move spawns a mesh-only copy of the object for each user and id. The copy is moved, and
 * on release its final pose becomes an offset change for StateManager before the copy is
 * destroyed. A direct move records the object's starting offset for each user, sends each update
 * straight into StateManager, and on release applies either the reported offset or the starting
 * offset. Online, each public Start, Update and End method sends a client command. Offline, it
 * calls the matching private handler itself with an empty username, so both paths end in the same
 * handlers.
 */
using System;
using System.Collections.Generic;
using Galmelia.Zenject.Signals.Old;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneObjectTransformSyncManager : DisposableCollectorBase, IInitializable
    {
        readonly StateManager _stateManager;
        readonly SceneManager _sceneManager;
        readonly ExplorerClient _client;

        /// <summary>
        /// Dummy copies, keyed first by username and then by object id. A user can hold several
        /// dummies at once, but the Add in the start handler throws if the same user starts the
        /// same id twice before ending it.
        /// </summary>
        readonly Dictionary<string, Dictionary<Pid, Transform>> _dummySceneObjects = 
            new Dictionary<string, Dictionary<Pid, Transform>>();

        /// <summary>
        /// Holds at most one direct move per user. A new start overwrites the entry, and an end
        /// sets it to null instead of removing the key, so lookups must treat null as no active
        /// move.
        /// </summary>
        readonly Dictionary<string, MovingObject> _movingSceneObjects = 
            new Dictionary<string, MovingObject>();

        public SceneObjectTransformSyncManager(
            StateManager stateManager,
            SceneManager sceneManager,
            ExplorerClient client)
        {
            _stateManager = stateManager;
            _sceneManager = sceneManager;
            _client = client;
        }

        public void Initialize()
        {
            // Every handler attached here is detached in Dispose with the same grouping, so keep
            // both lists in step when adding events.
            _client.DummySceneObjectMoveStarted += OnDummySceneObjectMoveStarted;
            _client.DummySceneObjectMoveEnded += OnDummySceneObjectMoveEnded;
            
            _client.SceneObjectMoveStarted += OnSceneObjectMoveStarted;
            _client.SceneObjectMoveEnded += OnSceneObjectMoveEnded;

            _client.SceneObjectUpdated += OnSceneObjectUpdated;
            
            if (!_client.IsOnline)
            {
                // Offline calls always pass string.Empty as the username, so the dummy map for
                // that key is created up front. GetDummyDictionary would otherwise create it on
                // first use.
                _dummySceneObjects.Add(string.Empty, new Dictionary<Pid, Transform>());
            }
        }

        public override void Dispose()
        {
            _client.DummySceneObjectMoveStarted -= OnDummySceneObjectMoveStarted;
            _client.DummySceneObjectMoveEnded -= OnDummySceneObjectMoveEnded;
            
            _client.SceneObjectMoveStarted -= OnSceneObjectMoveStarted;
            _client.SceneObjectMoveEnded -= OnSceneObjectMoveEnded;
            
            _client.SceneObjectUpdated -= OnSceneObjectUpdated;
            base.Dispose();
        }
        
        /// <summary>
        /// Online, nothing changes locally here: the dummy is created only when the client raises
        /// DummySceneObjectMoveStarted. Offline, the handler runs at once under the empty username.
        /// </summary>
        public void StartDummySceneObjectMove(Pid id)
        {
            if (_client.IsOnline)
            {
                _client.StartDummySceneObjectMoveCommand(id);
            }
            else
            {
                OnDummySceneObjectMoveStarted(id, string.Empty);
            }
        }
        
        /// <summary>
        /// Dummy updates carry the world pose as given, unlike the direct-move updates below,
        /// because the handler writes it straight onto the copy's Transform.
        /// </summary>
        public void UpdateDummySceneObjectMove(Pid id, Vector3 position, Quaternion rotation)
        {
            if (_client.IsOnline)
            {
                _client.UpdateDummySceneObject(id, position, rotation);
            }
            else
            {
                OnDummySceneObjectMoveUpdated(id, string.Empty, position, rotation);
            }
        }

        public void EndDummySceneObjectMove(Pid id, Vector3 position, Quaternion rotation)
        {
            if (_client.IsOnline)
            {
                _client.EndDummySceneObjectMoveCommand(id, position, rotation);
            }
            else
            {
                OnDummySceneObjectMoveEnded(id, string.Empty, position, rotation);
            }
        }
        
        public void StartSceneObjectMove(Pid id)
        {
            if (_client.IsOnline)
            {
                _client.StartSceneObjectMoveCommand(id);
            }
            else
            {
                OnSceneObjectMoveStarted(id, string.Empty);
            }
        }

        /// <summary>
        /// Converts the world pose into the object's offset space in two steps, world to the view's
        /// local space and then local to offset, composing rotations with each matrix's rotation in
        /// the same order. The view is looked up by id, so the id must resolve to a scene object
        /// view.
        /// </summary>
        public void UpdateSceneObjectMove(Pid id, Vector3 position, Quaternion rotation)
        {
            var view = _sceneManager.GetSceneObjectView(id);
            var globalToLocal = view.GetGlobalToLocalMatrix();
            var localToOffset = view.GetLocalToOffsetMatrix();
            
            var offsetPosition = localToOffset.MultiplyPoint(globalToLocal.MultiplyPoint(position));
            var offsetRotation = localToOffset.rotation * (globalToLocal.rotation * rotation);
            
            if (_client.IsOnline)
            {
                _client.UpdateSceneObject(id, offsetPosition, offsetRotation);
            }
            else
            {
                OnSceneObjectMoveUpdated(id, string.Empty, offsetPosition, offsetRotation);
            }
        }

        /// <summary>
        /// Uses the same conversion as UpdateSceneObjectMove. Velocity is passed through
        /// untransformed and is used only if the end handler re-enables physics.
        /// </summary>
        public void EndSceneObjectMove(Pid id, Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            var view = _sceneManager.GetSceneObjectView(id);
            var globalToLocal = view.GetGlobalToLocalMatrix();
            var localToOffset = view.GetLocalToOffsetMatrix();
            
            var offsetPosition = localToOffset.MultiplyPoint(globalToLocal.MultiplyPoint(position));
            var offsetRotation = localToOffset.rotation * (globalToLocal.rotation * rotation);
            
            if (_client.IsOnline)
            {
                _client.EndSceneObjectMoveCommand(id, offsetPosition, offsetRotation, velocity);
            }
            else
            {
                OnSceneObjectMoveEnded(id, string.Empty, offsetPosition, offsetRotation, velocity);
            }
        }
        
        /// <summary>
        /// On the client event path, the message Name holds the object id as text and User holds
        /// the sender. CommandComplete is called only after the local handler has run.
        /// </summary>
        void OnDummySceneObjectMoveStarted(ExCommandMessage message)
        {
            OnDummySceneObjectMoveStarted(Pid.Parse(message.Name), message.User);
            _client.CommandComplete();
        }

        /// <summary>
        /// Builds a visual copy of the object and records it under the sender, so the real object
        /// stays untouched while the copy is dragged.
        /// </summary>
        void OnDummySceneObjectMoveStarted(Pid id, string username)
        {
            var view = _sceneManager.GetSceneObjectView(id); 
            var obj = GenerateDummyObject(view);
            
            GetDummyDictionary(username).Add(id, obj);
        }
        
        void OnDummySceneObjectMoveEnded(ExCommandMessage message)
        {
            OnDummySceneObjectMoveEnded(Pid.Parse(message.Name), message.User, message.LocalPosition,
                message.LocalRotation);
            _client.CommandComplete();
        }
        
        /// <summary>
        /// Places the copy at the dropped world pose, decides the object's new offset, applies it
        /// through StateManager and destroys the copy. The copy is taken out of the user's map
        /// before use.
        /// </summary>
        void OnDummySceneObjectMoveEnded(Pid id, string username, Vector3 position, Quaternion rotation)
        {
            var view = _sceneManager.GetSceneObjectView(id);
            var transform = GetDummyDictionary(username).GetValueAndRemove(id);
            transform.position = position;
            transform.rotation = rotation;
            
            var collider = transform.GetComponent<Collider>();
            var data = new SceneObjectChangeData();
            data.Id = id;
            var fromBounds = transform.gameObject.GetHierarchyBounds();
            // If the copy's collider contains the object's original position, the drop counts as a
            // return to the original spot and the offset is reset to zero and identity.
            if (collider != null && collider.bounds.Contains(view.OriginalPosition))
            {
                data.OffsetPosition = Vector3.zero;
                data.OffsetRotation = Quaternion.identity;
            }
            else if(fromBounds.size != Vector3.zero && fromBounds.Intersects(view.OriginalBounds))
            {
                data.OffsetPosition = Vector3.zero;
                data.OffsetRotation = Quaternion.identity;
            }
            else
            {
                // Only a drop away from the original spot keeps the moved pose, converted from
                // world to local to offset space as in the public update methods.
                var currentView = _sceneManager.GetSceneObjectView(id);
                var globalToLocal = currentView.GetGlobalToLocalMatrix();
                var localToOffset = currentView.GetLocalToOffsetMatrix();
            
                var localPosition = globalToLocal.MultiplyPoint(position);
                var offsetPosition = localToOffset.MultiplyPoint(localPosition);
                var offsetRotation = localToOffset.rotation * (globalToLocal.rotation * rotation);
                
                data.OffsetPosition = offsetPosition;
                data.OffsetRotation = offsetRotation;
            }
            
            _stateManager.ApplyChange(data);
            // Destroying the copy after ApplyChange ends the dummy move. The id is no longer in
            // the user's map, so OnDummySceneObjectMoveUpdated finds nothing for later updates to
            // it.
            GameObject.Destroy(transform.gameObject);
        }
        
        void OnSceneObjectMoveStarted(ExCommandMessage message)
        {
            OnSceneObjectMoveStarted(Pid.Parse(message.Name), message.User);
            _client.CommandComplete();
        }
        
        /// <summary>
        /// Switches physics off for the drag, then converts the object's current world pose to
        /// offset space and stores it as the start pose so the end handler can restore it.
        /// </summary>
        void OnSceneObjectMoveStarted(Pid id, string username)
        {
            var view = _sceneManager.GetSceneObjectView(id);
            view.DisablePhysics();
            
            var globalToLocal = view.GetGlobalToLocalMatrix();
            var localToOffset = view.GetLocalToOffsetMatrix();
            
            var offsetPosition = localToOffset.MultiplyPoint(globalToLocal.MultiplyPoint(view.Position));
            var offsetRotation = localToOffset.rotation * (globalToLocal.rotation * view.Rotation);
            
            _movingSceneObjects[username] = new MovingObject
            {
                View = view,
                StartPosition =  offsetPosition,
                StartRotation = offsetRotation,
            };
        }
        
        void OnSceneObjectMoveEnded(ExCommandMessage message)
        {
            OnSceneObjectMoveEnded(Pid.Parse(message.Name), message.User, 
                message.LocalPosition, message.LocalRotation, message.Velocity);
            _client.CommandComplete();
        }
        
        /// <summary>
        /// The offset applied depends on the view's physics state at the end. With physics enabled,
        /// the reported pose is kept and physics resumes with the given velocity. Otherwise, the
        /// object returns to the offsets recorded at start. The entry is then nulled, so a repeated
        /// end only logs a warning.
        /// </summary>
        void OnSceneObjectMoveEnded(Pid id, string username, Vector3 offsetPosition, Quaternion offsetRotation, Vector3 velocity)
        {
            MovingObject movingObject;
            if (_movingSceneObjects.TryGetValue(username, out movingObject) && movingObject != null)
            {
                var data = new SceneObjectChangeData();
                data.Id = id;
                if (movingObject.View.IsPhysicsEnabled)
                {
                    data.OffsetPosition = offsetPosition;
                    data.OffsetRotation = offsetRotation;
                }
                else
                {
                    data.OffsetPosition = movingObject.StartPosition;
                    data.OffsetRotation = movingObject.StartRotation;
                }
                _stateManager.ApplyChange(data);

                if (movingObject.View.IsPhysicsEnabled)
                {
                    movingObject.View.EnablePhysics(velocity);
                }
                _movingSceneObjects[username] = null;
            }
            else
            {
                Log.Warn("User '{0}' Tried to end scene object move when there is no started move.", username);
            }
        }

        /// <summary>
        /// Updates arrive as one message type and are split on IsDummy. Unlike move start and end,
        /// no CommandComplete follows.
        /// </summary>
        void OnSceneObjectUpdated(SceneObjectUpdateMessage message)
        {
            if (message.IsDummy)
            {
                OnDummySceneObjectMoveUpdated(Pid.Parse(message.Id), message.Username, message.Position, message.Rotation);
            }
            else
            {
                OnSceneObjectMoveUpdated(Pid.Parse(message.Id), message.Username, message.Position, message.Rotation);    
            }
        }

        void OnDummySceneObjectMoveUpdated(Pid id, string username, Vector3 position, Quaternion rotation)
        {
            var transform = GetDummyDictionary(username).TryGetValue(id);
            if (transform != null)
            {
                transform.position = position;
                transform.rotation = rotation;
            }
        }
        
        void OnSceneObjectMoveUpdated(Pid id, string username, Vector3 offsetPosition, Quaternion offsetRotation)
        {
            MovingObject movingObject;
            // Applies each update as a state change while the user has an entry in the map. The id
            // comes from the update itself, not from the stored MovingObject.
            if (_movingSceneObjects.TryGetValue(username, out movingObject))
            {
                var data = new SceneObjectChangeData();
                data.Id = id;
                data.OffsetPosition = offsetPosition;
                data.OffsetRotation = offsetRotation;
                _stateManager.ApplyChange(data);
            }
        }
        
        /// <summary>
        /// Builds an unparented copy of the object's mesh and renderer. For a view with a group,
        /// each direct child is also copied and parented under the copy. The i-th child is paired
        /// with the i-th LOD of the original LODGroup, keeping that LOD's transition height but
        /// rendering only the copied child's renderer.
        /// </summary>
        Transform GenerateDummyObject(SceneObjectView view)
        {
            var originalTransform = view.Transform;
            var mainObject = CreateObject(originalTransform);
            if (view.HasGroup)
            {
                var lodGroup = mainObject.gameObject.AddComponent<LODGroup>();
                var lodResult = new LOD[originalTransform.childCount];
                var lods = originalTransform.gameObject.GetComponent<LODGroup>().GetLODs();
                for (var i = 0; i < originalTransform.childCount; i++)
                {
                    var lodChild = CreateObject(originalTransform.GetChild(i));
                    // Assigning parent keeps the child's world pose, so the child stays where
                    // CreateObject placed it.
                    lodChild.parent = mainObject;
                    var renderer = lodChild.GetComponent<Renderer>();
                    lodResult[i] = new LOD(lods[i].screenRelativeTransitionHeight, new[] { renderer });
                }
                
                lodGroup.SetLODs(lodResult);
            }
            
            return mainObject.transform;
        }

        /// <summary>
        /// Copies only the mesh filter, renderer, name and world pose of one Transform. lossyScale
        /// is used as localScale because the new object has no parent, so its local scale equals
        /// its world scale.
        /// </summary>
        Transform CreateObject(Transform transform)
        {
            var dummy = new GameObject();
            var filter = transform.GetComponent<MeshFilter>();
            if (filter != null)
            {
                var newFilter = dummy.AddComponent<MeshFilter>();
                newFilter.sharedMesh = filter.sharedMesh;
            }
            
            var renderer = transform.GetComponent<Renderer>();
            if (renderer != null)
            {
                // AddComponent with the source renderer's runtime type keeps the same renderer
                // subtype. sharedMaterials then replaces the single material set on the line
                // before.
                var newRenderer = (Renderer) dummy.AddComponent(renderer.GetType());
                newRenderer.sharedMaterial = renderer.sharedMaterial;
                newRenderer.sharedMaterials = renderer.sharedMaterials;
            }

            dummy.transform.name = transform.name;
            dummy.transform.position = transform.position;
            dummy.transform.rotation =  transform.rotation;
            dummy.transform.localScale = transform.lossyScale;
            return dummy.transform;
        }
        
        /// <summary>
        /// Returns the user's dummy map, creating and storing an empty one on first use so callers
        /// always get a map.
        /// </summary>
        Dictionary<Pid, Transform> GetDummyDictionary(string username)
        {
            if (_dummySceneObjects.ContainsKey(username))
            {
                return _dummySceneObjects[username];
            }
            
            var dictionary = new Dictionary<Pid, Transform>();
            _dummySceneObjects.Add(username, dictionary);
            return dictionary;
        }

        /// <summary>
        /// Per-user record of a direct move: the view being dragged and its offset-space pose when
        /// the move started.
        /// </summary>
        class MovingObject
        {
            public SceneObjectView View;
            public Vector3 StartPosition;
            public Quaternion StartRotation;
        }
    }
}
