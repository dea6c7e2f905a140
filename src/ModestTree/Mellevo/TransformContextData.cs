/*
 * Combines several transform edit contexts into one gizmo-facing position, rotation and scale, and
 * maps edits to that aggregate back onto each member. On spawn it records each member's bounds,
 * subscribes to member, undo, redo and gizmo-setting changes, and builds a baseline. Each rebuild
 * re-reads the members' current values into snapshot lists and derives a base pivot, rotation and
 * scale from them. Setting Position, Rotation or Scale turns the change from base to new into a
 * matrix applied to every snapshot. Instances are reused through the nested pool, which pairs
 * OnSpawned with OnDespawned.
 */
using ModestTree.Util;
using System.Collections.Generic;
using Zenject;
using System;
using UnityEngine;
using System.Linq;
using ModestTree;
using UniRx;

namespace ModestTree.Mellevo
{
    // This class represents all of the selected objects in the scene
    // It keeps track of their position/rotation/scale
    //
    // We want this to trigger all of the modes so there is only one instance
    // of it so it can share the transform lock flags properly
    public class TransformContextData : ITransformContextData, IDisposable
    {
        readonly TransformContextData.Pool _pool;
        readonly Gizmo3dUserSettings _gizmoModel;
        readonly UndoManager _undoManager;

        /// <summary>
        /// This object owns these members, and OnDespawned disposes each one.
        /// </summary>
        readonly List<TransformContext> _subContexts = new List<TransformContext>();
        /// <summary>
        /// Holds every subscription made in OnSpawned, so a single Flush at despawn removes them
        /// all.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        /// <summary>
        /// Snapshots from the last rebuild, one entry per sub-context at the same index; Apply
        /// always transforms these rather than the members' current values.
        /// </summary>
        List<Vector3> _initialPositions;
        List<Quaternion> _initialRotations;
        List<Vector3> _initialScales;
        /// <summary>
        /// These are captured only at spawn and kept across rebuilds, so the combined bounds follow
        /// moved objects but keep each renderer's spawn-time size and center offset.
        /// </summary>
        List<Vector3> _initialBoundsSizes;
        List<Vector3> _initialBoundsCenterOffsets;

        Bounds _bounds;
        /// <summary>
        /// The pivot, rotation and scale the gizmo started from at the last rebuild; Apply measures
        /// the change from these to the new values.
        /// </summary>
        Vector3 _basePosition;
        Quaternion _baseRotation;
        Vector3 _baseScale;

        Vector3 _newPosition;
        Quaternion _newRotation;
        Vector3 _newScale;

        /// <summary>
        /// True while a setter is applying, so member change notifications set a queued flag
        /// instead of starting a rebuild.
        /// </summary>
        bool _isSetting;
        bool _changeEventQueued;

        bool _arePositionsEqual;
        bool _areRotationsEqual;
        bool _areScalesEqual;

        bool _canGetPositions;
        bool _canGetRotations;
        bool _canGetScale;

        readonly Subject<Unit> _valueChangeStream = new Subject<Unit>();

        public TransformContextData(
            Gizmos3dFacade gizmoFacade,
            UndoManager undoManager,
            Pool pool)
        {
            _gizmoModel = gizmoFacade.GizmoModel;
            _undoManager = undoManager;
            _pool = pool;
        }

        public void Dispose()
        {
            Despawn();
        }

        /// <summary>
        /// Returns the object to the pool, which calls OnDespawned; Dispose routes here, so
        /// disposing the object also recycles it.
        /// </summary>
        public void Despawn()
        {
            _pool.Despawn(this);
        }

        protected void OnSpawned(IReadOnlyList<IEditContext> subContexts)
        {
            // A pooled instance must come back cleared by OnDespawned, and at least one member is
            // needed because rebuilds read index 0.
            Assert.That(_subContexts.Count == 0);
            Assert.That(subContexts.Count != 0);
            Assert.That(_subscriptions.IsEmpty);
            Assert.That(subContexts[0] is TransformContext);

            _initialPositions = new List<Vector3>();
            _initialRotations = new List<Quaternion>();
            _initialScales = new List<Vector3>();
            _initialBoundsSizes = new List<Vector3>();
            _initialBoundsCenterOffsets = new List<Vector3>();

            _subContexts.AddRange(subContexts.Cast<TransformContext>());

            for (int i = 0; i < _subContexts.Count; i++)
            {
                _subContexts[i].ValueChangeStream.Subscribe(_ => OnSubContextChanged()).AddTo(_subscriptions);

                if (_subContexts[i].CanGetPositionValue)
                {
                    // The offset is the renderer center minus the position: center (2,1,0) at
                    // position (2,0,0) gives (0,1,0), which later rebuilds add back to the current
                    // position.
                    if (_subContexts[i].Transform != null && _subContexts[i].Renderer != null)
                    {
                        _initialBoundsSizes.Add(_subContexts[i].Renderer.bounds.size);
                        _initialBoundsCenterOffsets.Add(_subContexts[i].Renderer.bounds.center - _subContexts[i].PositionValue);
                    }
                    else
                    {
                        // Zero entries keep these lists index-aligned with _subContexts for
                        // members without a renderer or a readable position.
                        _initialBoundsSizes.Add(Vector3.zero);
                        _initialBoundsCenterOffsets.Add(Vector3.zero);
                    }
                }
                else
                {
                    _initialBoundsSizes.Add(Vector3.zero);
                    _initialBoundsCenterOffsets.Add(Vector3.zero);
                }
            }

            // Undo, redo and any change to gizmo mode, space or rotation center can move the
            // pivot, so each of them triggers a fresh baseline.
            _undoManager.UndoTriggeredStream.Subscribe(_ => RebuildGizmoData()).AddTo(_subscriptions);
            _undoManager.RedoTriggeredStream.Subscribe(_ => RebuildGizmoData()).AddTo(_subscriptions);
            _gizmoModel.ModeChangeStream.Subscribe(_ => RebuildGizmoData()).AddTo(_subscriptions);
            _gizmoModel.MoveSpaceStream.Subscribe(_ => RebuildGizmoData()).AddTo(_subscriptions);
            _gizmoModel.RotateSpaceStream.Subscribe(_ => RebuildGizmoData()).AddTo(_subscriptions);
            _gizmoModel.RotateCenterTypeStream.Subscribe(_ => RebuildGizmoData()).AddTo(_subscriptions);

            // Builds the first baseline so that Position, Rotation and Scale are valid as soon as
            // the object is spawned.
            RebuildGizmoData();
        }

        public Vector3 Position
        {
            get { return _newPosition; }
            set
            {
                // Fails while any member is read-only, or while an earlier set still has a change
                // event pending.
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);

                // Unity's approximate Vector3 equality makes a near-equal value a no-op with no
                // event. During Apply, member notifications only set the queued flag, and one
                // change event follows after _isSetting is cleared. This keeps the snapshots Apply
                // is iterating from being rebuilt under it.
                if (_newPosition != value)
                {
                    _isSetting = true;
                    _newPosition = value;
                    Apply();
                    _isSetting = false;

                    if (_changeEventQueued)
                    {
                        _changeEventQueued = false;
                        TriggerChangeEvent();
                    }
                }
            }
        }

        public Quaternion Rotation
        {
            get { return _newRotation; }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);

                // Follows the same flow as Position; Unity's Quaternion equality is approximate,
                // so rotation changes below its tolerance are ignored.
                if (_newRotation != value)
                {
                    _isSetting = true;
                    _newRotation = value;
                    Apply();
                    _isSetting = false;

                    if (_changeEventQueued)
                    {
                        _changeEventQueued = false;
                        TriggerChangeEvent();
                    }
                }
            }
        }

        public Vector3 Scale
        {
            get { return _newScale; }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);

                if (_newScale != value)
                {
                    _isSetting = true;
                    _newScale = value;
                    Apply();
                    _isSetting = false;

                    if (_changeEventQueued)
                    {
                        _changeEventQueued = false;
                        TriggerChangeEvent();
                    }
                }
            }
        }

        public bool ArePositionsEqual
        {
            get { return _arePositionsEqual; }
        }

        public bool AreRotationsEqual
        {
            get { return _areRotationsEqual; }
        }

        public bool AreScalesEqual
        {
            get { return _areScalesEqual; }
        }

        /// <summary>
        /// False as soon as any member lacks a readable position; the value is recomputed on each
        /// rebuild.
        /// </summary>
        public bool CanGetPositionValue
        {
            get { return _canGetPositions; }
        }

        public bool CanGetRotationValue
        {
            get { return _canGetRotations; }
        }

        public bool CanGetScaleValue
        {
            get { return _canGetScale; }
        }

        public void RebuildGizmoData()
        {
            // Only the value snapshots are refreshed here; the bounds sizes and offsets from spawn
            // are kept.
            _initialPositions.Clear();
            _initialRotations.Clear();
            _initialScales.Clear();

            _arePositionsEqual = true;
            _areRotationsEqual = true;
            _areScalesEqual = true;

            _canGetPositions = true;
            _canGetRotations = true;
            _canGetScale = true;

            // Marks whether _bounds has been seeded: the first member creates it and later ones
            // are encapsulated.
            var firstPass = false;

            for (int i = 0; i < _subContexts.Count; i++)
            {
                if (_subContexts[i].CanGetPositionValue)
                {
                    _initialPositions.Add(_subContexts[i].PositionValue);
                }
                else
                {
                    // Unreadable values get neutral placeholders (zero, identity, one) so the
                    // indexes stay aligned.
                    _initialPositions.Add(Vector3.zero);
                }

                if (_subContexts[i].CanGetRotationValue)
                {
                    _initialRotations.Add(_subContexts[i].RotationValue);
                }
                else
                {
                    _initialRotations.Add(Quaternion.identity);
                }

                if (_subContexts[i].CanGetScaleValue)
                {
                    _initialScales.Add(_subContexts[i].ScaleValue);
                }
                else
                {
                    _initialScales.Add(Vector3.one);
                }

                // A member counts as a single point when it lacks a transform or renderer, in
                // light mode, or when rotating about bounds. Otherwise its spawn-time renderer
                // bounds are shifted to its current position. Example: points at (0,0,0) and
                // (4,0,0) give a center of (2,0,0).
                if (_subContexts[i].Transform == null
                    || _subContexts[i].Renderer == null
                    //disregard bounds when in light mode
                    || _gizmoModel.Mode == Gizmo3dModes.Light
                    || (_gizmoModel.Mode == Gizmo3dModes.Rotate 
                        && _gizmoModel.RotateCenterType == Gizmo3dRotateCenterTypes.Bounds))
                {
                    if (!firstPass)
                    {
                        _bounds = new Bounds(_initialPositions[i], Vector3.zero);
                        firstPass = true;
                    }
                    else
                    {
                        _bounds.Encapsulate(_initialPositions[i]);
                    }
                }
                else
                {
                    if (!firstPass)
                    {
                        _bounds = new Bounds(_initialPositions[i] + _initialBoundsCenterOffsets[i], _initialBoundsSizes[i]);
                        firstPass = true;
                    }
                    else
                    {
                        _bounds.Encapsulate(new Bounds(_initialPositions[i] + _initialBoundsCenterOffsets[i], _initialBoundsSizes[i]));
                    }
                }

                // A single member lacking a value clears the flag for the whole selection.
                if (_canGetPositions && !_subContexts[i].CanGetPositionValue)
                {
                    _canGetPositions = false;
                }

                if (_canGetRotations && !_subContexts[i].CanGetRotationValue)
                {
                    _canGetRotations = false;
                }

                if (_canGetScale && !_subContexts[i].CanGetScaleValue)
                {
                    _canGetScale = false;
                }
            }

            // Local space takes the base rotation and scale from the first member, while world
            // space starts Rotation at identity and Scale at one.
            if (UseLocalSpace())
            {
                if(_gizmoModel.Mode == Gizmo3dModes.Rotate 
                    && _gizmoModel.RotateCenterType == Gizmo3dRotateCenterTypes.Bounds)
                {
                    // Rotating about bounds pivots on the first member's spawn-time center offset
                    // added to its current position, not on the combined bounds.
                    _basePosition = _initialBoundsCenterOffsets[0] + _initialPositions[0];
                }
                else
                {
                    _basePosition = _bounds.center;
                }

                _baseRotation = _initialRotations[0];
                _baseScale = _initialScales[0];
            }
            else
            {
                if (_gizmoModel.Mode == Gizmo3dModes.Rotate
                    && _gizmoModel.RotateCenterType == Gizmo3dRotateCenterTypes.Bounds)
                {
                    // In world space the rotate-about-bounds pivot is the first member's position,
                    // without the offset.
                    _basePosition = _initialPositions[0];
                }
                else
                {
                    _basePosition = _bounds.center;
                }
                _baseRotation = Quaternion.identity;
                _baseScale = Vector3.one;
            }

            // Starting the new values equal to the base makes the pending change zero, so an Apply
            // right after a rebuild leaves the members where they are.
            _newPosition = _basePosition;
            _newRotation = _baseRotation;
            _newScale = _baseScale;
        }

        bool UseLocalSpace()
        {
            // There is some confusion for when to use world or local space
            // For example, in move mode with global move space
            // Vs. rotate mode with global rotate space (Here "global" refers to world space)
            if (_gizmoModel.Mode == Gizmo3dModes.Translate
                && _gizmoModel.MoveSpace == Gizmo3dSpaces.Local)
            {
                return true;
            }

            if (_gizmoModel.Mode == Gizmo3dModes.Rotate
                && _gizmoModel.RotateSpace == Gizmo3dSpaces.Local)
            {
                return true;
            }

            if (_gizmoModel.Mode == Gizmo3dModes.Scale)
            {
                return true;
            }

            if (_gizmoModel.Mode == Gizmo3dModes.Light)
            {
                return true;
            }

            // Any other combination, such as translate with world move space, uses world space.
            return false;
        }

        // This method is called any time an edit context has had its position/rotation change
        protected void OnSubContextChanged()
        {
            // If this is call because our _isSetting == true then it is the result of the operation we are peforming
            // In this case, any changes to sub contexts will be applied after this method exits
            if (_isSetting)
            {
                _changeEventQueued = true;
                return;
            }

            // If we get here, then it is the result of performing an transform operation from outside the 
            // gizmo framework, for example, by holding crtl and dragging objects
            // In this case we want to rebuild our rotation, position, and scale based on the new transform
            // The baseline is rebuilt from the objects' new state first, so the change is
            // reported with it.
            RebuildGizmoData();
            TriggerChangeEvent();
        }

        protected void OnDespawned()
        {
            // Subscriptions are dropped before the members are disposed, and the list is cleared
            // so the assertions in the next OnSpawned hold.
            _subscriptions.Flush();

            for (int i = 0; i < _subContexts.Count; i++)
            {
                ((System.IDisposable)_subContexts[i]).Dispose();
            }

            _subContexts.Clear();
        }

        public IObservableRx<Unit> ValueChangeStream
        {
            get { return _valueChangeStream; }
        }

        public bool IsReadOnly
        {
            get
            {
                // The selection is read-only if any member is, so an empty selection reports
                // itself as writable.
                for (int i = 0; i < _subContexts.Count; i++)
                {
                    if (_subContexts[i].IsReadOnly)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        protected virtual void Apply()
        {
            // All three matrices start as identity, so in modes that leave a matrix untouched the
            // members get their snapshot values written back.
            var positionMatrix = Matrix4x4.identity;
            var rotationMatrix = Matrix4x4.identity;
            var scaleMatrix = Matrix4x4.identity;

            if(_gizmoModel.Mode == Gizmo3dModes.Translate ||
                (_gizmoModel.Mode == Gizmo3dModes.Rotate && _gizmoModel.RotateCenterType == Gizmo3dRotateCenterTypes.Center))
            {
                // The delta matrix Translate(new) times Rotate(new) times inverse Rotate(base)
                // times Translate(minus base) maps the base pivot onto the new pivot and rotates
                // around it. Example: with base (1,0,0), new (3,0,0) and equal rotations, a member
                // at (0,0,0) moves to (2,0,0).
                positionMatrix = positionMatrix * Matrix4x4.Translate(_newPosition);
                positionMatrix = positionMatrix * Matrix4x4.Rotate(_newRotation);
                positionMatrix = positionMatrix * Matrix4x4.Rotate(Quaternion.Inverse(_baseRotation));
                positionMatrix = positionMatrix * Matrix4x4.Translate(-_basePosition);

                // Rotation uses the same matrix, so rotating about the center turns each member's
                // orientation and also swings its position around the pivot.
                rotationMatrix = positionMatrix;
            }

            if(_gizmoModel.Mode == Gizmo3dModes.Light ||
                (_gizmoModel.Mode == Gizmo3dModes.Rotate && _gizmoModel.RotateCenterType == Gizmo3dRotateCenterTypes.Bounds))
            {
                // Light mode and rotate-about-bounds change orientation only; positions keep the
                // identity matrix, so members rotate in place.
                rotationMatrix *= Matrix4x4.Rotate(_newRotation);
                rotationMatrix *= Matrix4x4.Rotate(Quaternion.Inverse(_baseRotation));
            }

            if(_gizmoModel.Mode == Gizmo3dModes.Scale)
            {
                scaleMatrix *= Matrix4x4.Scale(_newScale);
            }

            for (int i = 0; i < _subContexts.Count; i++)
            {
                if(_subContexts[i].HasPositionContext)
                {
                    _subContexts[i].PositionValue = positionMatrix.MultiplyPoint(_initialPositions[i]);
                }

                if(_subContexts[i].HasRotationContext)
                {
                    // The rotation part of the matrix is multiplied on the left, so the delta acts
                    // in world space on each snapshot rotation.
                    _subContexts[i].RotationValue = rotationMatrix.rotation * _initialRotations[i];
                }

                if(_gizmoModel.Mode == Gizmo3dModes.Scale && _subContexts[i].HasScaleContext)
                {
                    // For positive components the lossy scale of a pure scale matrix equals
                    // _newScale, so each scalable member is given that scale directly rather than
                    // a multiple of its snapshot.
                    _subContexts[i].ScaleValue = scaleMatrix.lossyScale;
                }
            }
        }

        protected virtual void TriggerChangeEvent()
        {
            // Emits a bare notification, and listeners read Position, Rotation and Scale to get
            // the values.
            _valueChangeStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// The Zenject memory pool calls these hooks: Reinitialize on spawn with the member list,
        /// and OnDespawned when the instance is returned.
        /// </summary>
        public class Pool : MemoryPool<IReadOnlyList<IEditContext>, TransformContextData>
        {
            protected override void OnDespawned(TransformContextData item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(IReadOnlyList<IEditContext> subContexts, TransformContextData item)
            {
                item.OnSpawned(subContexts);
            }
        }
    }
}
