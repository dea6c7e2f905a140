/*
 * Keeps scene object moves in step between local input and the explorer session, both for a moved
 * object and for a "dummy" copy dragged in its place. When connected, each public Start/Update/End
 * method sends a command through ExplorerClient. Offline, it calls the matching private handler
 * directly with an empty username, and incoming commands reach those same handlers. Moves are
 * tracked per username and id: dummies by their copied Transform, real moves by their starting
 * offset pose. Start must therefore precede Update and End for a user and id. End handlers write
 * the resulting offset pose through StateManager.ApplyChangeLocal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    using Pid = ModestTree.Util.Pid;

    public class SceneObjectTransformSyncManager : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerClient _explorerClient;
        private readonly StateManager _stateManager;
        private readonly SceneManager _sceneManager;
        private readonly ModelManager _modelManager;
        
        /// <summary>
        /// Dummy copies keyed first by username (empty when offline) and then by object id.
        /// OnDummySceneObjectMoveStarted fills them, and the dummy move-ended handler or Dispose
        /// empties them, destroying the copies' GameObjects.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Pid, Transform>> _dummySceneObjects
            = new Dictionary<string, Dictionary<Pid, Transform>>();

        /// <summary>
        /// Real moves in progress, keyed by username and then id. Each entry holds the offset pose
        /// captured at move start so that an end with tryReturn can restore it. Updates and ends
        /// for an id missing here change nothing.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Pid, MovingObject>> _movingSceneObjects
            = new Dictionary<string, Dictionary<Pid, MovingObject>>();

        public SceneObjectTransformSyncManager(
            ExplorerClient explorerClient, StateManager stateManager, SceneManager sceneManager, ModelManager modelManager)
        {
            _explorerClient = explorerClient;
            _stateManager = stateManager;
            _sceneManager = sceneManager;
            _modelManager = modelManager;
        }

        public void Initialize()
        {
            _explorerClient.SubscribeToCommand(CommandTypes.DummySceneObjectMoveStarted, OnDummySceneObjectMoveStarted);
            _explorerClient.SubscribeToCommand(CommandTypes.DummySceneObjectMoveEnded, OnDummySceneObjectMoveEnded);
            _explorerClient.SubscribeToCommand(CommandTypes.SceneObjectMoveStarted, OnSceneObjectMoveStarted);
            _explorerClient.SubscribeToCommand(CommandTypes.SceneObjectMoveEnded, OnSceneObjectMoveEnded);
            _explorerClient.SceneObjectUpdated += OnSceneObjectUpdated;
            // Offline, all local dummy moves are stored under the empty username, so that inner
            // dictionary is created up front.
            if (!_explorerClient.IsConnected.Value)
            {
                _dummySceneObjects.Add(String.Empty, new Dictionary<Pid, Transform>());
            }
        }

        public override void Dispose()
        {
            _explorerClient.UnsubscribeFromCommand(CommandTypes.DummySceneObjectMoveStarted, OnDummySceneObjectMoveStarted);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.DummySceneObjectMoveEnded, OnDummySceneObjectMoveEnded);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.SceneObjectMoveStarted, OnSceneObjectMoveStarted);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.SceneObjectMoveEnded, OnSceneObjectMoveEnded);
            _explorerClient.SceneObjectUpdated -= OnSceneObjectUpdated;
            // SelectMany flattens every user's dummies so that each copy's GameObject is destroyed
            // before the map is cleared.
            foreach (var dummyObject in _dummySceneObjects.SelectMany(x => x.Value))
            {
                UnityEngine.Object.Destroy(dummyObject.Value.gameObject);
            }
            _dummySceneObjects.Clear();
            base.Dispose();
        }

        /// <summary>
        /// When connected, the dummy is created only when the command returns through
        /// OnDummySceneObjectMoveStarted; offline it is created at once. Starting twice for the
        /// same id without an end throws from Dictionary.Add in the handler.
        /// </summary>
        public void StartDummySceneObjectMove(Pid id)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.IssueStartDummySceneObjectMoveCommand(id);
            }
            else
            {
                OnDummySceneObjectMoveStarted(id, String.Empty);
            }
        }
        
        /// <summary>
        /// Dummy poses travel as given, with none of the offset conversion that real moves use, and
        /// the handler writes them straight to the dummy Transform.
        /// </summary>
        public void UpdateDummySceneObjectMove(Pid id, Vector3 position, Quaternion rotation)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.UpdateDummySceneObject(id, position, rotation);
            }
            else
            {
                OnDummySceneObjectMoveUpdated(id, String.Empty, position, rotation);
            }
        }
        
        public void EndDummySceneObjectMove(Pid id, Vector3 position, Quaternion rotation)
        {
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
            Matrix4x4 globalToLocalMatrix = view.GetGlobalToLocalMatrix();
            Matrix4x4 localToOffsetMatrix = view.GetLocalToOffsetMatrix();

            // Converts the dropped pose into the object's offset space. The position goes through
            // InverseScaleBy with the model scale vector, then the global-to-local matrix, then
            // the local-to-offset matrix. The rotation is premultiplied by the rotations of the
            // same two matrices. UpdateSceneObjectMove and EndSceneObjectMove repeat this
            // conversion.
            Vector3 offsetPosition = localToOffsetMatrix.MultiplyPoint(globalToLocalMatrix.MultiplyPoint(position.InverseScaleBy(_modelManager.ScaleVector)));
            Quaternion offsetRotation = localToOffsetMatrix.rotation * (globalToLocalMatrix.rotation * rotation);
            
            // Reads the caller's own dummy, keyed by UserId when connected and by the empty
            // username offline. The Dictionary indexer throws KeyNotFoundException if no dummy was
            // started for this id.
            Transform dummy = GetDummyFromDictionary(id);
            
            // The object's stored offset pose, or the defaults when no change is stored, is where
            // the object stays if the drop is rejected.
            SceneObjectChangeData existingChange = _stateManager.CachedActiveState.GetSceneObjectChangeData(id, false);
            Vector3 defaultOffsetPosition = existingChange?.OffsetPosition != null ? existingChange.OffsetPosition.Value : SceneObjectChangeData.Defaults.OffsetPosition;
            Quaternion defaultOffsetRotation = existingChange?.OffsetRotation != null ? existingChange.OffsetRotation.Value : SceneObjectChangeData.Defaults.OffsetRotation;
            
            bool animateObjectReturning = false;
            // If the dummy's bounds overlap the object at its stored placement, the drop is
            // rejected: the offsets revert to that placement and the end handler animates the
            // object back from the dummy.
            if (dummy != null && DoesDummyObjectIntersect(dummy.gameObject, id))
            {
                animateObjectReturning = true;
                offsetPosition = defaultOffsetPosition;
                offsetRotation = defaultOffsetRotation;
            }

            if (_explorerClient.IsConnected.Value)
            {
                // The sender's scale vector travels with the command, and each receiver passes it
                // to InverseScaleBy on the dummy position before animating.
                _explorerClient.IssueEndDummySceneObjectMoveCommand(id, offsetPosition, offsetRotation, animateObjectReturning, _modelManager.ScaleVector);
            }
            else
            {
                OnDummySceneObjectMoveEnded(id, String.Empty, offsetPosition, offsetRotation, animateObjectReturning, _modelManager.ScaleVector);
            }
        }
        
        public void StartSceneObjectMove(Pid id)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.IssueStartSceneObjectMoveCommand(id);
            }
            else
            {
                OnSceneObjectMoveStarted(id, String.Empty);
            }
        }
        
        public void UpdateSceneObjectMove(Pid id, Vector3 position, Quaternion rotation)
        {
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
            Matrix4x4 globalToLocalMatrix = view.GetGlobalToLocalMatrix();
            Matrix4x4 localToOffsetMatrix = view.GetLocalToOffsetMatrix();

            Vector3 offsetPosition = localToOffsetMatrix.MultiplyPoint(globalToLocalMatrix.MultiplyPoint(position.InverseScaleBy(_modelManager.ScaleVector)));
            Quaternion offsetRotation = localToOffsetMatrix.rotation * (globalToLocalMatrix.rotation * rotation);

            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.UpdateSceneObject(id, offsetPosition, offsetRotation);
            }
            else
            {
                OnSceneObjectMoveUpdated(id, String.Empty, offsetPosition, offsetRotation);
            }
        }
        
        /// <summary>
        /// With tryReturn at its default of true, the end handler restores the pose captured at
        /// move start, and the offsets computed here are not applied.
        /// </summary>
        public void EndSceneObjectMove(Pid id, Vector3 position, Quaternion rotation, bool tryReturn = true)
        {
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
            Matrix4x4 globalToLocalMatrix = view.GetGlobalToLocalMatrix();
            Matrix4x4 localToOffsetMatrix = view.GetLocalToOffsetMatrix();

            Vector3 offsetPosition = localToOffsetMatrix.MultiplyPoint(globalToLocalMatrix.MultiplyPoint(position.InverseScaleBy(_modelManager.ScaleVector)));
            Quaternion offsetRotation = localToOffsetMatrix.rotation * (globalToLocalMatrix.rotation * rotation);

            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.IssueEndSceneObjectMoveCommand(id, offsetPosition, offsetRotation, tryReturn);
            }
            else
            {
                OnSceneObjectMoveEnded(id, String.Empty, offsetPosition, offsetRotation, tryReturn);
            }
        }

        /// <summary>
        /// Each command callback parses the id from message.Name, runs the overload that the
        /// offline path also calls, and then calls CommandComplete.
        /// </summary>
        private void OnDummySceneObjectMoveStarted(CommandMessage message)
        {
            OnDummySceneObjectMoveStarted(Pid.Parse(message.Name), message.User);
            _explorerClient.CommandComplete();
        }

        private void OnDummySceneObjectMoveStarted(Pid id, string username)
        {
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
            Transform dummyTransform = GenerateDummyObject(view);
            // Add throws if this user already has a dummy for the id, so each dummy move must end
            // before the same id starts again.
            GetDummyDictionary(username).Add(id, dummyTransform);
        }
        
        private void OnDummySceneObjectMoveEnded(CommandMessage message)
        {
            OnDummySceneObjectMoveEnded(
                Pid.Parse(message.Name), message.User, message.Position, message.Rotation,
                message.BooleanValue, message.UsersScale);
            _explorerClient.CommandComplete();
        }

        private void OnDummySceneObjectMoveEnded(
            Pid id, string username, Vector3 offsetPosition, Quaternion offsetRotation,
            bool animateObjectReturning, Vector3 inverseScale)
        {
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
            // The dummy's entry is taken out before the state change, so later updates for this id
            // no longer find it; its Transform is still read below and destroyed last.
            Transform dummyObject = GetDummyDictionary(username).GetValueAndRemove(id);

            _stateManager.ApplyChangeLocal(new SceneObjectChangeData
            {
                Id = id,
                OffsetPosition = offsetPosition,
                OffsetRotation = offsetRotation
            });

            if (animateObjectReturning)
            {
                // Animates the view starting from the dummy's pose, with the dummy position passed
                // through InverseScaleBy using the sender's scale. The change applied above
                // already holds the reverted offsets.
                view.TransitionFrom(dummyObject.position.InverseScaleBy(inverseScale), dummyObject.rotation, 0.25f);
            }
            UnityEngine.Object.Destroy(dummyObject.gameObject);
        }
        
        private void OnSceneObjectMoveStarted(CommandMessage message)
        {
            OnSceneObjectMoveStarted(Pid.Parse(message.Name), message.User);
            _explorerClient.CommandComplete();
        }
        
        private void OnSceneObjectMoveStarted(Pid id, string username)
        {
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
    
            Matrix4x4 globalToLocalMatrix = view.GetGlobalToLocalMatrix();
            Matrix4x4 localToOffsetMatrix = view.GetLocalToOffsetMatrix();

            // Captures the current pose in offset space so that a tryReturn end can restore it.
            // The position starts from view.LocalPosition and goes through only the
            // local-to-offset matrix, while the rotation goes through both matrices.
            Vector3 objectPosition = localToOffsetMatrix.MultiplyPoint(view.LocalPosition);
            Quaternion objectRotation = localToOffsetMatrix.rotation * (globalToLocalMatrix.rotation * view.Rotation);

            // A user's inner dictionary is created on that user's first move; the Add below throws
            // if the same user starts the same id twice without ending it.
            if (!_movingSceneObjects.ContainsKey(username))
            {
                _movingSceneObjects.Add(username, new Dictionary<Pid, MovingObject>());
            }

            _movingSceneObjects[username].Add(id, new MovingObject
            {
                View = view, StartPosition = objectPosition, StartRotation = objectRotation
            });
        }

        private void OnSceneObjectMoveEnded(CommandMessage message)
        {
            OnSceneObjectMoveEnded(Pid.Parse(message.Name), message.User, message.Position, message.Rotation,
                message.BooleanValue);
            _explorerClient.CommandComplete();
        }

        private void OnSceneObjectMoveEnded(Pid id, string username, Vector3 offsetPosition, Quaternion offsetRotation, bool tryReturn)
        {
            // An end with no matching start only logs a warning, so a duplicate or late end
            // changes no state.
            if (_movingSceneObjects.TryGetValue(username, out var objects) && objects.TryGetValue(id, out var obj))
            {
                SceneObjectChangeData change = new SceneObjectChangeData { Id = id };

                // For example, a drag started at offset (0,0,0) and released at (2,0,1) applies
                // (2,0,1) when tryReturn is false. With tryReturn true it applies (0,0,0), the
                // captured start.
                if (!tryReturn)
                {
                    change.OffsetPosition = offsetPosition;
                    change.OffsetRotation = offsetRotation;
                }
                else
                {
                    change.OffsetPosition = obj.StartPosition;
                    change.OffsetRotation = obj.StartRotation;
                }

                _stateManager.ApplyChangeLocal(change);
                // Removing the entry ends the move, so further updates from this user for this id
                // are ignored until a new start.
                objects.Remove(id);
            }
            else
            {
                Log.Warn("User '{0}' Tried to end scene object move when there is no started move.", username);
            }
        }

        private void OnSceneObjectUpdated(SceneObjectUpdateMessage message)
        {
            // IsDummy selects between moving the dummy copy and applying offset changes to the
            // real object.
            if (message.IsDummy)
            {
                OnDummySceneObjectMoveUpdated(Pid.Parse(message.Id), message.UserId, message.Position, message.Rotation);
            }
            else
            {
                OnSceneObjectMoveUpdated(Pid.Parse(message.Id), message.UserId, message.Position, message.Rotation);
            }
        }
        
        private void OnDummySceneObjectMoveUpdated(Pid id, string username, Vector3 position, Quaternion rotation)
        {
            // When the lookup yields null, because this user has no dummy for the id, the update
            // is dropped.
            Transform transform = GetDummyDictionary(username).TryGetValue(id);
            if (transform != null)
            {
                transform.SetPositionAndRotation(position, rotation);
            }
        }
        
        /// <summary>
        /// Updates are applied only for objects that the user has a started move for.
        /// </summary>
        private void OnSceneObjectMoveUpdated(Pid id, string username, Vector3 offsetPosition, Quaternion offsetRotation)
        {
            if (_movingSceneObjects.TryGetValue(username, out var objects) && objects.ContainsKey(id))
            {
                SceneObjectChangeData change = new SceneObjectChangeData
                {
                    Id = id,
                    OffsetPosition = offsetPosition,
                    OffsetRotation = offsetRotation
                };

                _stateManager.ApplyChangeLocal(change);
            }
        }

        /// <summary>
        /// Builds the dummy from the view's own Transform. For grouped views it also copies each
        /// direct child whose Renderer is currently visible; deeper descendants and invisible
        /// children are not copied.
        /// </summary>
        private Transform GenerateDummyObject(SceneObjectView view)
        {
            Transform transform = view.Transform;
            Transform dummyTransform = CreateObject(transform);
            if (view.HasGroup)
            {
                for (int i = 0; i < transform.childCount; i++)
                {
                    Transform child = transform.GetChild(i);
                    Renderer childRenderer = child.GetComponent<Renderer>();
                    if (childRenderer != null && childRenderer.isVisible)
                    {
                        Transform dummyChild = CreateObject(child);
                        // Assigning parent keeps the copy's world pose, so the child copy stays
                        // where the original child is.
                        dummyChild.parent = dummyTransform;
                    }
                }
            }
            return dummyTransform.transform;
        }

        private Transform CreateObject(Transform transform)
        {
            // The copy shares the source's mesh and materials and takes its world position and
            // rotation. lossyScale goes into localScale, which matches the source's world scale
            // while the copy has no parent.
            var dummyObject = new UnityEngine.GameObject();
            if (transform.TryGetComponent(out MeshFilter meshFilter))
            {
                dummyObject.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            }
            if (transform.TryGetComponent(out Renderer renderer))
            {
                // AddComponent with the runtime type gives the copy the same Renderer subclass as
                // the source.
                Renderer dummyRenderer = (Renderer) dummyObject.AddComponent(renderer.GetType());
                dummyRenderer.sharedMaterial = renderer.sharedMaterial;
                dummyRenderer.sharedMaterials = renderer.sharedMaterials;
            }
            dummyObject.transform.name = transform.name;
            dummyObject.transform.position = transform.position;
            dummyObject.transform.rotation = transform.rotation;
            dummyObject.transform.localScale = transform.lossyScale;
            return dummyObject.transform;
        }

        /// <summary>
        /// Returns the user's dummy map, creating and storing an empty one on first use, so an
        /// unknown username never fails here.
        /// </summary>
        private Dictionary<Pid, Transform> GetDummyDictionary(string username)
        {
            if (_dummySceneObjects.ContainsKey(username))
            {
                return _dummySceneObjects[username];
            }
            else
            {
                var dictionary = new Dictionary<Pid, Transform>();
                _dummySceneObjects.Add(username, dictionary);
                return dictionary;
            }
        }

        private Transform GetDummyFromDictionary(Pid id)
        {
            string username = _explorerClient.IsConnected.Value ? _explorerClient.UserId : String.Empty;
            return GetDummyDictionary(username)[id];
        }

        private Bounds GetSceneObjectAtOffset(SceneObjectView view, Vector3 offsetPosition, Quaternion offsetRotation)
        {
            // Rebuilds the object's placement at the given offset: a unit-scale offset TRS under
            // the view's ModelMatrix, under the parent's global matrix when there is a parent.
            // Only the transformed origin becomes the box center, and the box keeps the
            // OriginalBounds size, so rotation doesn't change its extents. Center and size are
            // then scaled componentwise by the model scale vector.
            Matrix4x4 offsetMatrix = Matrix4x4.TRS(offsetPosition, offsetRotation, Vector3.one);
            Matrix4x4 modelMatrix = view.ModelMatrix * offsetMatrix;
            Matrix4x4 localMatrix = (view.Parent != null ? view.Parent.GetGlobalMatrix() : Matrix4x4.identity) * modelMatrix;

            var bounds = view.OriginalBounds;
            bounds.center = Vector3.Scale(localMatrix.MultiplyPoint(Vector3.zero), _modelManager.ScaleVector);
            bounds.size = Vector3.Scale(bounds.size, _modelManager.ScaleVector);

            return bounds;
        }

        private bool DoesDummyObjectIntersect(GameObject dummy, Pid id)
        {
            Bounds dummyBounds = dummy.GetHierarchyBounds();
            // A dummy whose hierarchy bounds have zero size never counts as intersecting.
            if (dummyBounds.size == Vector3.zero)
            {
                return false;
            }
            
            // The comparison target is the object at its stored offset pose, the same fallback
            // pose that EndDummySceneObjectMove uses.
            SceneObjectView view = _sceneManager.GetSceneObjectView(id);
            SceneObjectChangeData existingChange = _stateManager.CachedActiveState.GetSceneObjectChangeData(id, false);
            Vector3 defaultOffsetPosition = existingChange?.OffsetPosition != null ? existingChange.OffsetPosition.Value : SceneObjectChangeData.Defaults.OffsetPosition;
            Quaternion defaultOffsetRotation = existingChange?.OffsetRotation != null ? existingChange.OffsetRotation.Value : SceneObjectChangeData.Defaults.OffsetRotation;
            Bounds defaultBounds = GetSceneObjectAtOffset(view, defaultOffsetPosition, defaultOffsetRotation);
            
            return dummyBounds.Intersects(defaultBounds);
        }

        /// <summary>
        /// Per-user move record. StartPosition and StartRotation are in offset space and are what a
        /// tryReturn end restores.
        /// </summary>
        private class MovingObject
        {
            public SceneObjectView View;
            public Vector3 StartPosition;
            public Quaternion StartRotation;
        }
    }
}
