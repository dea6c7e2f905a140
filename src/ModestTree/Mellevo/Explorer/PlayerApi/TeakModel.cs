/*
 * Wraps one scene object view so that scripts can read and change it, and exposes a tree of these
 * wrappers that mirrors the view hierarchy. Most visual setters don't touch the view. They write
 * into one pending SceneObjectChangeData and register this model with the TeakScene once, and
 * SubmitChange later hands the combined change to the StateManager and clears it. Getters for
 * those values return the pending value when there is one, otherwise the view's current value.
 * Pose getters first ask the scene to submit its changes, so a read after a write sees the write.
 * While an animation is running, pose writes go straight to the transform sync manager instead of
 * the pending change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Teak;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Scripting-facing model for a single scene object; the Teak attributes on members control how
    /// each one is exposed to scripts.
    /// </summary>
    [TeakAttribute("Decorator", "Gizmos")]
    public class TeakModel : ITeakPlayerObject, ITeakTransform, IDisposable
    {
        /// <summary>
        /// One entry per renderer view, in the order the view lists them; Dispose skips null
        /// entries, so an entry can be empty when attaching failed.
        /// </summary>
        readonly List<TeakPlayerHandle> _teakRendererViewHandles = new List<TeakPlayerHandle>();
        /// <summary>
        /// Filled only by Factory.Create, which builds one child model for each child view.
        /// </summary>
        readonly List<TeakModel> _children = new List<TeakModel>();

        // All future updates will be combined with this change each frame so we can
        // minimize the amount of data that's sent
        SceneObjectChangeData _change = new SceneObjectChangeData();

        /// <summary>
        /// Builds a model for a view and, recursively, models for its whole subtree.
        /// </summary>
        public class Factory : PlaceholderFactory<ITeakTransform, SceneObjectView, TeakModel>
        {
            /// <summary>
            /// Depth-first recursion: the base factory constructs this model with the given parent,
            /// then each child view is created with this model as its parent. For example, a view
            /// with two children that each have one child yields five models.
            /// </summary>
            public override TeakModel Create(ITeakTransform parent, SceneObjectView view)
            {
                var model = base.Create(parent, view);

                foreach (var child in view.Children)
                {
                    // The nested factory can reach the private list directly; nothing else adds to
                    // it.
                    model._children.Add(Create(model, child));
                }

                return model;
            }
        }

        readonly SceneObjectTransformSyncManager _sceneObjectTransformSyncManager;
        readonly TeakPersistentSettings _teakPersistentSettings;
        readonly MenuActionHandler _menuActionHandler;
        readonly SceneObjectView _sceneObjectView;
        readonly StateManager _stateManager;
        readonly ITeakTransform _parent;
        readonly TeakScene _teakScene;

        /// <summary>
        /// Not readonly because Dispose sets it to null after destroying the component.
        /// </summary>
        TeakPlayerHandle _teakPlayerHandle;

        /// <summary>
        /// True between the first buffered write and the next SubmitChange; it keeps the model from
        /// registering with the scene more than once per flush.
        /// </summary>
        bool _hasChange;
        /// <summary>
        /// Set by StartAnimation and cleared by StopAnimation; SetWorld and SetLocal check it to
        /// choose between the live move path and the buffered path.
        /// </summary>
        bool _animating;

        public TeakModel(
            SceneObjectTransformSyncManager sceneObjectTransformSyncManager,
            TeakPersistentSettings teakPersistentSettings,
            MenuActionHandler menuActionHandler,
            SceneObjectView sceneObjectView,
            StateManager stateManager,
            ITeakTransform parent,
            TeakScene teakScene)
        {
            _sceneObjectTransformSyncManager = sceneObjectTransformSyncManager;
            _teakPersistentSettings = teakPersistentSettings;
            _menuActionHandler = menuActionHandler;
            _sceneObjectView = sceneObjectView;
            _stateManager = stateManager;
            _parent = parent;
            _teakScene = teakScene;

            // Attaches a handle component to the view's GameObject that refers back to this model;
            // Dispose and the mesh checks rely on it.
            _teakPlayerHandle = TeakPlayerHandle.TryAttach(sceneObjectView.GameObject, this);

            foreach (var rendererView in sceneObjectView.RendererViews)
            {
                _teakRendererViewHandles.Add(TeakPlayerHandle.TryAttach(rendererView.GameObject, this));
            }

            // The pending change carries the object's id, so StateManager knows which object it
            // applies to.
            _change.Id = sceneObjectView.Id;
        }
        
        /// <summary>
        /// Destroys every handle component this model attached, then disposes the child models, so
        /// disposing the root tears down the whole tree.
        /// </summary>
        public void Dispose()
        {
            if (_teakPlayerHandle != null)
            {
                GameObject.Destroy(_teakPlayerHandle);
            }

            foreach (var handle in _teakRendererViewHandles)
            {
                if (handle != null)
                {
                    GameObject.Destroy(handle);
                }
            }

            // Emptying the list and nulling the main handle means a second Dispose won't destroy
            // these handles again.
            _teakRendererViewHandles.Clear();

            _teakPlayerHandle = null;

            foreach (var child in _children)
            {
                child.Dispose();
            }
        }

        [TeakIgnore]
        public Transform UnityTransform
        {
            get
            {
                return _sceneObjectView.Transform;
            }
        }

        public ITeakTransform Parent
        {
            get
            {
                return _parent;
            }
        }

        public IReadOnlyList<TeakModel> Children
        {
            get
            {
                return _children;
            }
        }

        [TeakAttribute("SetupTarget")]
        public bool IsVisible
        {
            get
            {
                // A pending value set since the last submit wins over the view's applied state.
                return _change.IsVisible ?? _sceneObjectView.IsVisible;
            }
            set
            {
                RegisterChangeToScene();
                _change.IsVisible = value;
            }
        }

        [TeakAttribute("SetupTarget")]
        public bool IsSelected
        {
            get
            {
                // Unlike the buffered properties, selection is read from and written to the view
                // directly, with no pending change or scene registration.
                return _sceneObjectView.IsSelected;
            }
            set
            {
                _sceneObjectView.IsSelected = value;
            }
        }

        [TeakAttribute("SetupTarget")]
        public bool IsHighlighted
        {
            get
            {
                return _change.IsHighlighted ?? _sceneObjectView.IsHighlighted;
            }
            set
            {
                RegisterChangeToScene();
                _change.IsHighlighted = value;
            }
        }

        [TeakAttribute("SetupTarget")]
        public bool IsHovered
        {
            get
            {
                // Read-only, and taken straight from the view.
                return _sceneObjectView.IsHovered;
            }
        }

        [TeakAttribute("SetupTarget")]
        public Color OverlayColor
        {
            get
            {
                return _change.OverlayColor ?? _sceneObjectView.OverlayColor;
            }
            set
            {
                RegisterChangeToScene();
                _change.OverlayColor = value;
            }
        }

        [TeakAttribute("SetupTarget")]
        public SceneObjectChangeData.OverlayTypes OverlayType
        {
            get
            {
                return _change.OverlayType ?? _sceneObjectView.OverlayType;
            }
            set
            {
                RegisterChangeToScene();
                _change.OverlayType = value;
            }
        }

        [TeakAttribute("SetupTarget")]
        public float Intensity
        {
            get
            {
                return _change.Intensity ?? _sceneObjectView.Intensity;
            }
            set
            {
                RegisterChangeToScene();
                _change.Intensity = value;
            }
        }

        [TeakAttribute("SetupTarget")]
        public float Opacity
        {
            get
            {
                return _change.Opacity ?? _sceneObjectView.Opacity;
            }
            set
            {
                RegisterChangeToScene();
                _change.Opacity = value;
            }
        }

        public Vector3 OffsetPosition
        {
            get
            {
                // Offset pose values follow the same pending-then-view fallback as the visual
                // properties.
                return _change.OffsetPosition ?? _sceneObjectView.OffsetPosition;
            }
            set
            {
                RegisterChangeToScene();
                _change.OffsetPosition = value;
            }
        }

        public Quaternion OffsetRotation
        {
            get
            {
                return _change.OffsetRotation ?? _sceneObjectView.OffsetRotation;
            }
            set
            {
                RegisterChangeToScene();
                _change.OffsetRotation = value;
            }
        }

        [TeakAttribute("SetupTarget"), TeakAttribute("Position")]
        public Vector3 Position
        {
            get
            {
                // Submitting pending changes first makes the desired pose reflect any offset
                // written through SetWorld or SetLocal.
                _teakScene.SubmitChange();
                return _sceneObjectView.DesiredGlobalPosition;
            }
            set
            {
                // Reading Rotation here also flushes pending changes, so the rotation kept is the
                // current one and only the position changes.
                SetWorld(value, Rotation);
            }
        }

        [TeakAttribute("SetupTarget"), TeakAttribute("Rotation")]
        public Quaternion Rotation
        {
            get
            {
                _teakScene.SubmitChange();
                return _sceneObjectView.DesiredGlobalRotation;
            }
            set
            {
                // Reading Position keeps the current position, flushed the same way, and only the
                // rotation changes.
                SetWorld(Position, value);
            }
        }

        public Vector3 LocalPosition
        {
            get
            {
                _teakScene.SubmitChange();
                return _sceneObjectView.DesiredLocalPosition;
            }
            set
            {
                // Keeps the current local rotation and replaces only the local position.
                SetLocal(value, LocalRotation);
            }
        }

        public Quaternion LocalRotation
        {
            get
            {
                _teakScene.SubmitChange();
                return _sceneObjectView.DesiredLocalRotation;
            }
            set
            {
                // Keeps the current local position and replaces only the local rotation.
                SetLocal(LocalPosition, value);
            }
        }

        public Matrix4x4 GlobalToLocal
        {
            get
            {
                _teakScene.SubmitChange();
                // Unlike the Desired getters, these matrices come from the live Unity transform.
                return _sceneObjectView.Transform.worldToLocalMatrix;
            }
        }

        public Matrix4x4 LocalToGlobal
        {
            get
            {
                _teakScene.SubmitChange();
                return _sceneObjectView.Transform.localToWorldMatrix;
            }
        }

        public Pid SceneId
        {
            get
            {
                return _sceneObjectView.Id;
            }
        }

        public string Name
        {
            get
            {
                return _sceneObjectView.DisplayName;
            }
        }

        public Guid MediaKey
        {
            get
            {
                // Falls back in three steps: the pending media file id, then the view's media file
                // id, then Guid.Empty when neither is set.
                return _change.MediaSettings?.FileId ?? _sceneObjectView.MediaSettings.FileId ?? Guid.Empty;
            }
            set
            {
                // Pending media settings are created on the first write, so a pending change holds
                // media settings only once MediaKey has been set.
                if (_change.MediaSettings == null)
                {
                    _change.MediaSettings = new MediaSettings();
                }

                _change.MediaSettings.FileId = value;
                RegisterChangeToScene();
            }
        }

        public SceneObjectView ExplorerView
        {
            get
            {
                return _sceneObjectView;
            }
        }

        public GameObject UnityView
        {
            get
            {
                // Needs the handle attached in the constructor; after Dispose the handle is null.
                return _teakPlayerHandle.gameObject;
            }
        }

        [TeakIgnore]
        public void SubmitChange()
        {
            if (_hasChange)
            {
                _stateManager.ApplyChange(_change, false);
                _change.Clear();
                _hasChange = false;
            }
        }

        /// <summary>
        /// From now on, pose writes are sent to the sync manager as a live move of this object.
        /// </summary>
        public void StartAnimation()
        {
            _animating = true;
            _sceneObjectTransformSyncManager.StartSceneObjectMove(SceneId);
        }

        /// <summary>
        /// The flag is cleared first, so pose writes from here on are buffered again. The view is
        /// synced, and the move ends with the final pose from the Position and Rotation getters,
        /// which flush pending changes before reading.
        /// </summary>
        public void StopAnimation()
        {
            _animating = false;

            _sceneObjectView.SyncImmediate();

            _sceneObjectTransformSyncManager.EndSceneObjectMove(
                SceneId, Position, Rotation, false);
        }

        /// <summary>
        /// With recursive set, this goes depth-first through the whole subtree, and each child
        /// buffers and registers its own change.
        /// </summary>
        public void SetHighlight(bool isHighlighted, bool recursive)
        {
            RegisterChangeToScene();
            _change.IsHighlighted = isHighlighted;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.SetHighlight(isHighlighted, true);
                }
            }
        }

        /// <summary>
        /// Same recursion as SetHighlight, applied to visibility.
        /// </summary>
        public void SetVisible(bool isVisible, bool recursive)
        {
            RegisterChangeToScene();
            _change.IsVisible = isVisible;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.SetVisible(isVisible, true);
                }
            }
        }

        /// <summary>
        /// Sets color, intensity and overlay type in one pending change, so all three are sent
        /// together on the next submit.
        /// </summary>
        public void ApplyGlow(Color color, float intensity, bool recursive)
        {
            RegisterChangeToScene();
            _change.OverlayColor = color;
            _change.Intensity = intensity;
            _change.OverlayType = SceneObjectChangeData.OverlayTypes.Glow;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.ApplyGlow(color, intensity, true);
                }
            }
        }

        /// <summary>
        /// Same as ApplyGlow, but with the Xray overlay type.
        /// </summary>
        public void ApplyXray(Color color, float intensity, bool recursive)
        {
            RegisterChangeToScene();
            _change.OverlayColor = color;
            _change.Intensity = intensity;
            _change.OverlayType = SceneObjectChangeData.OverlayTypes.Xray;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.ApplyXray(color, intensity, true);
                }
            }
        }

        /// <summary>
        /// No intensity is written, so any intensity already pending is sent along with this color.
        /// </summary>
        public void ApplyFlatColor(Color color, bool recursive)
        {
            RegisterChangeToScene();
            _change.OverlayColor = color;
            _change.OverlayType = SceneObjectChangeData.OverlayTypes.FlatColor;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.ApplyFlatColor(color, true);
                }
            }
        }

        /// <summary>
        /// Like ApplyFlatColor, any pending intensity is left in place.
        /// </summary>
        public void ApplyTexturedColor(Color color, bool recursive)
        {
            RegisterChangeToScene();
            _change.OverlayColor = color;
            _change.OverlayType = SceneObjectChangeData.OverlayTypes.TexturedColor;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.ApplyTexturedColor(color, true);
                }
            }
        }

        /// <summary>
        /// Same shape as ApplyGlow, with the EmissionColor overlay type.
        /// </summary>
        public void ApplyEmissionColor(Color color, float intensity, bool recursive)
        {
            RegisterChangeToScene();
            _change.OverlayColor = color;
            _change.Intensity = intensity;
            _change.OverlayType = SceneObjectChangeData.OverlayTypes.EmissionColor;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.ApplyEmissionColor(color, intensity, true);
                }
            }
        }

        /// <summary>
        /// Only the overlay type is reset; pending color and intensity stay and are still sent.
        /// </summary>
        public void ApplyNoEffect(bool recursive)
        {
            RegisterChangeToScene();
            _change.OverlayType = SceneObjectChangeData.OverlayTypes.None;

            if (recursive)
            {
                foreach (var child in _children)
                {
                    child.ApplyNoEffect(true);
                }
            }
        }

        // Sets the position/rotation of this object on the global scale
        public void SetWorld(Vector3 position, Quaternion rotation)
        {
            // While animating, the world pose goes straight to the sync manager and nothing is
            // buffered.
            if (_animating)
            {
                _sceneObjectTransformSyncManager.UpdateSceneObjectMove(
                    SceneId, position, rotation);

                return;
            }

            // The world pose is mapped in two steps, from global space into the object's local
            // space and from there into offset space, and that result is stored as the pending
            // offset.
            var matToParent = _sceneObjectView.GetGlobalToLocalMatrix();
            var matParentOffsets = _sceneObjectView.GetLocalToOffsetMatrix();

            _change.OffsetPosition = matParentOffsets.MultiplyPoint(matToParent.MultiplyPoint(position));
            // Rotations are composed in the same order as the points: the global-to-local rotation
            // first, then the local-to-offset rotation.
            _change.OffsetRotation = matParentOffsets.rotation * (matToParent.rotation * rotation);

            RegisterChangeToScene();
        }

        // Sets the position/rotation of this object relative to the parent object
        public void SetLocal(Vector3 position, Quaternion rotation)
        {
            if (_animating)
            {
                // Pending changes are flushed first. The parent-relative pose is mapped through
                // the view's local-to-global matrix before being sent as a world pose.
                _teakScene.SubmitChange();
                // Because the sync manager works in world space, the local pose has to be
                // converted before it is sent.
                var matToGlobal = _sceneObjectView.GetLocalToGlobalMatrix();

                _sceneObjectTransformSyncManager.UpdateSceneObjectMove(
                    SceneId, matToGlobal.MultiplyPoint(position), matToGlobal.rotation * rotation);

                return;
            }

            // Outside animation only the local-to-offset step is needed, since the input is
            // already relative to the parent.
            var matParentOffsets = _sceneObjectView.GetLocalToOffsetMatrix();

            _change.OffsetPosition = matParentOffsets.MultiplyPoint(position);
            _change.OffsetRotation = matParentOffsets.rotation * rotation;
            RegisterChangeToScene();
        }

        /// <summary>
        /// Returns the same child list as Children, typed for the player-object interface.
        /// </summary>
        public IEnumerable<ITeakPlayerObject> GetChildren()
        {
            return _children;
        }

        [TeakAttribute("TeakPure")]
        public TeakModel FindChild(string name)
        {
            foreach (var child in _children)
            {
                if (child.Name == name)
                {
                    return child;
                }
            }

            return null;
        }

        [TeakCoroutine]
        public ITeakAwaitable PlayAudio([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool loop, Guid assetKey)
        {
            return TeakStaticHelper.Instance.CreateScriptedAudioHandler(
                fork, assetKey, this, default(Vector3?), default(Quaternion?), loop);
        }

        [TeakCoroutine, TeakType("bool")]
        public ITeakAwaitable WaitForClick(
            [TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks)
        {
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, new ITeakTransform[] { this },
                TeakInteractionHandlerBase.ObjectInteractions.Click, captureMissedClicks);
        }

        [TeakCoroutine, TeakType("bool")]
        public ITeakAwaitable WaitForMouseDown(
            [TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks)
        {
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, new ITeakTransform[] { this },
                TeakInteractionHandlerBase.ObjectInteractions.MouseDown, captureMissedClicks);
        }

        [TeakCoroutine, TeakType("bool")]
        public ITeakAwaitable WaitForMouseUp([TeakAutoParameter] TeakFork fork)
        {
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, new ITeakTransform[] { this },
                TeakInteractionHandlerBase.ObjectInteractions.MouseUp, true);
        }

        [TeakCoroutine, TeakType("bool")]
        public ITeakAwaitable WaitForDragStart(
            [TeakAutoParameter] TeakFork fork,
            [TeakAttribute("Default", false)] bool captureMissedClicks,
            [TeakAttribute("Default", true)] bool startDragImmediately)
        {
            // Asks for the start, update and end of the drag together, so one handler follows the
            // whole drag.
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, new ITeakTransform[] { this },
                TeakInteractionHandlerBase.ObjectInteractions.DragEnd
                | TeakInteractionHandlerBase.ObjectInteractions.DragUpdate
                | TeakInteractionHandlerBase.ObjectInteractions.DragStart,
                captureMissedClicks, startDragImmediately: startDragImmediately);
        }

        [TeakCoroutine, TeakType("bool")]
        public ITeakAwaitable WaitForDragEnd(
            [TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks)
        {
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(
                fork, new ITeakTransform[] { this },
                TeakInteractionHandlerBase.ObjectInteractions.DragEnd, captureMissedClicks);
        }

        /// <summary>
        /// Tests the point against each mesh's local bounding box instead of the exact mesh
        /// surface, and returns true on the first box that contains it. The pooled list goes back
        /// to the pool in finally, on every return path.
        /// </summary>
        public bool CheckWithinMeshBounds(Vector3 worldPosition, bool includeChildren)
        {
            var filters = ListPool<MeshFilter>.Instance.Spawn();

            try
            {
                // With children included, meshes anywhere under the handle's GameObject are
                // checked; otherwise only those on that GameObject itself.
                if (includeChildren)
                {
                    this._teakPlayerHandle.gameObject.GetComponentsInChildren<MeshFilter>(filters);
                }
                else
                {
                    this._teakPlayerHandle.gameObject.GetComponents<MeshFilter>(filters);
                }

                foreach (var filter in filters)
                {
                    // We could also convert sharedMesh.bounds to unity space and then just call bounds.Contains(worldPosition)
                    var localPosition = filter.transform.worldToLocalMatrix.MultiplyPoint3x4(worldPosition);

                    if (filter.sharedMesh.bounds.Contains(localPosition))
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                ListPool<MeshFilter>.Instance.Despawn(filters);
            }
        }

        public bool CheckIntersectMeshBounds(Vector3 worldPosition, Vector3 worldDirection, bool includeChildren)
        {
            var filters = ListPool<MeshFilter>.Instance.Spawn();

            try
            {
                if (includeChildren)
                {
                    this._teakPlayerHandle.gameObject.GetComponentsInChildren<MeshFilter>(filters);
                }
                else
                {
                    this._teakPlayerHandle.gameObject.GetComponents<MeshFilter>(filters);
                }

                var worldPositionStart = worldPosition;
                // The end point 10 units along the direction is used only to get a direction in
                // each mesh's local space. Transforming both ends handles any scale on the
                // transform.
                var worldPositionEnd = worldPosition + worldDirection * 10f;

                foreach (var filter in filters)
                {
                    var start = filter.transform.worldToLocalMatrix.MultiplyPoint3x4(worldPositionStart);
                    var end = filter.transform.worldToLocalMatrix.MultiplyPoint3x4(worldPositionEnd);
                    var dir = end - start;

                    // Skips meshes where the two transformed ends land in nearly the same place,
                    // so no ray is built from a near-zero direction.
                    if (!Mathf.Approximately(Vector3.SqrMagnitude(end - start), 0.0f))
                    {
                        var ray = new Ray(start, dir);

                        // The hit distance isn't checked, so the 10-unit segment sets only the
                        // direction and any hit along the ray counts.
                        if (filter.sharedMesh.bounds.IntersectRay(ray))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            finally
            {
                ListPool<MeshFilter>.Instance.Despawn(filters);
            }
        }

        public bool CheckIntersectMeshBounds(
            Vector3 worldPosition, Vector3 worldDirection, float maxDistance, bool includeChildren)
        {
            var filters = ListPool<MeshFilter>.Instance.Spawn();

            try
            {
                if (includeChildren)
                {
                    // Called on the handle component instead of its GameObject; both search the
                    // same object.
                    this._teakPlayerHandle.GetComponentsInChildren<MeshFilter>(filters);
                }
                else
                {
                    this._teakPlayerHandle.GetComponents<MeshFilter>(filters);
                }

                var worldPositionStart = worldPosition;
                // Here the segment length is the caller's limit, and the hit is checked against it
                // below.
                var worldPositionEnd = worldPosition + worldDirection * maxDistance;

                foreach (var filter in filters)
                {
                    var start = filter.transform.worldToLocalMatrix.MultiplyPoint3x4(worldPositionStart);
                    var end = filter.transform.worldToLocalMatrix.MultiplyPoint3x4(worldPositionEnd);
                    var dir = end - start;

                    if (!Mathf.Approximately(Vector3.SqrMagnitude(end - start), 0.0f))
                    {
                        var ray = new Ray(start, dir);

                        float distance;
                        // The distance comes back in the mesh's local units, which can differ from
                        // world units when the transform is scaled.
                        if (filter.sharedMesh.bounds.IntersectRay(ray, out distance))
                        {
                            var exitPoint = ray.GetPoint(distance);
                            // Converting the hit point back to world space makes the limit check
                            // use world units. For example, under a uniform scale of 2, a hit 3
                            // local units away is 6 world units from the origin and fails a limit
                            // of 5.
                            var exitPointWorld = filter.transform.localToWorldMatrix.MultiplyPoint3x4(exitPoint);

                            if (Vector3.Distance(exitPointWorld, worldPosition) <= maxDistance)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            finally
            {
                ListPool<MeshFilter>.Instance.Despawn(filters);
            }
        }

        public bool CheckIntersectMeshBounds(Ray worldRay, bool includeChildren)
        {
            // A convenience overload that passes the ray's origin and direction to the
            // unlimited-length check.
            return CheckIntersectMeshBounds(
                worldRay.origin, worldRay.direction, includeChildren);
        }

        public bool CheckIntersectMeshBounds(Ray worldRay, float maxDistance, bool includeChildren)
        {
            // The same, for the check limited to maxDistance.
            return CheckIntersectMeshBounds(
                worldRay.origin, worldRay.direction, maxDistance, includeChildren);
        }

        public void TriggerUserAction()
        {
            // Uses the view's own position and rotation, not the Desired pose, and passes
            // Guid.Empty as the second id.
            _menuActionHandler.TriggerActionFromSceneObject(
                _sceneObjectView.Id, Guid.Empty, _sceneObjectView.Position, _sceneObjectView.Rotation);
        }

        public override string ToString()
        {
            return string.Format("TeakModel '{0}' {1}", this.Name, this.SceneId);
        }

        /// <summary>
        /// Registers with the scene only on the first change since the last SubmitChange, so the
        /// scene holds each model at most once per flush.
        /// </summary>
        void RegisterChangeToScene()
        {
            if (!_hasChange)
            {
                _teakScene.RegisterChange(this);
                _hasChange = true;
            }
        }
    }
}
