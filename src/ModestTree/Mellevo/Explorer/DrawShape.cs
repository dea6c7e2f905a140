/*
 * Drives one pooled line shape drawn in 3D: points gathered while drawing go into a working list
 * and straight into the LineRenderer, and FinalizeShape copies them into the model. The model's
 * position, rotation, scale, thickness and gradient are mirrored onto the transform and line
 * through subscriptions made in Reinitialize. The pool calls Reinitialize on spawn and OnDespawned
 * on release, so each reuse starts a new point list and drops the former model's subscriptions.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawShape
        : MgControlBase
    {
        /// <summary>
        /// Supplies TickStream for Reinitialize, so Construct must run before Reinitialize.
        /// </summary>
        TickableManager _tickableManager;

        [Inject]
        public void Construct(TickableManager tickableManager, Settings settings)
        {
            _tickableManager = tickableManager;
            _settings = settings;
        }

        /// <summary>
        /// Holds every subscription made in Reinitialize and is flushed in OnDespawned, so a reused
        /// instance stops following its former model.
        /// </summary>
        readonly DisposeGroup _spawnSubscriptions = new DisposeGroup();

        public Guid Id
        {
            get
            {
                return _model.Id;
            }
        }

        /// <summary>
        /// Counts the working list, not the model's points, so it is zero after FinalizeShape.
        /// </summary>
        public int PointCount
        {
            get
            {
                return _points.Count;
            }
        }

        public DrawShapeModel Model
        {
            get
            {
                return _model;
            }
        }

        public Renderer SphereRenderer
        {
            get
            {
                return _sphereRenderer;
            }
        }

        public bool SphereVisible
        {
            get
            {
                return _sphereRenderer.enabled;
            }
            set
            {
            }
        }

        public Vector3 PositionValue
        {
            get
            {
                return _model.Position.Value;
            }
            set
            {
                _model.Position.Value = value;
            }
        }

        public Quaternion RotationValue
        {
            get
            {
                return _model.Rotation.Value;
            }
            set
            {
                _model.Rotation.Value = value;
            }
        }

        public Vector3 ScaleValue
        {
            get
            {
                return _model.Scale.Value;
            }
            set
            {
                _model.Scale.Value = value;
            }
        }

        /// <summary>
        /// Fits the stored Origin–End segment onto the pointer segment: look along the pointer,
        /// then yaw by the end's signed angle from forward around world up; scale is pointer length
        /// over segment length; position puts the scaled, rotated segment midpoint on the pointer
        /// midpoint. Example: origin (0,0,0), end (0,0,2), pointer (0,0,0) to (0,0,4) gives angle
        /// 0, identity rotation, scale 2, position (0,0,2) − (0,0,2) = zero.
        /// </summary>
        public void UpdateShapeAlignment(Vector3 originPoint, Vector3 currentPoint, Vector3 up)
        {
            var origin = _model.Origin.Value;
            var end = _model.End.Value;

            var mouseDiff = currentPoint - originPoint;
            var mouseDir = mouseDiff.normalized;
            var mouseDist = mouseDiff.magnitude;
            var mouseCenter = (originPoint + currentPoint)/2;

            var bindingDiff = end - origin;
            var bindingDist = bindingDiff.magnitude;
            var bindingCenter = (origin + end)/2;

            float signedAngleExceptX = Vector3.SignedAngle(
                Vector3.forward, end, Vector3.up);

            // The scale is the pointer length divided by the stored segment length.
            // A zero-length stored segment makes this a division by zero.
            var adjustScale = mouseDist / bindingDist;
            _model.Rotation.Value = Quaternion.LookRotation(mouseDir, up) * Quaternion.Euler(0, signedAngleExceptX, 0);
            _model.Position.Value = mouseCenter - _model.Rotation.Value * (bindingCenter * adjustScale);
            _model.Scale.Value = new Vector3(adjustScale, adjustScale, adjustScale);
        }

        /// <summary>
        /// The first point is always kept, later ones only when farther than MinDistance from the
        /// last kept point; with 0.1, (0.05,0,0) after (0,0,0) is dropped.
        /// </summary>
        public void AddPoint(Vector3 point)
        {
            if (_points.Count == 0 || Vector3.Distance(point, _points[_points.Count - 1]) > _settings.MinDistance)
            {
                _points.Add(point);
                _lineRenderer.positionCount = _points.Count;
                _lineRenderer.SetPosition(_points.Count - 1, point);
            }
        }

        public void AddPoints(List<Vector3> points)
        {
            _points.AddRange(points);
            _lineRenderer.positionCount = _points.Count;

            // Writes only the appended tail: with 3 existing and 2 new points the count becomes 5
            // and indices 3 and 4 are set. No MinDistance check applies here.
            for (int i = _points.Count-points.Count; i < _points.Count; i++)
            {
                _lineRenderer.SetPosition(i, _points[i]);
            }
        }

        /// <summary>
        /// The clear and refill raise remove and add events, which redraw the line from the model
        /// on the next sampled tick.
        /// </summary>
        public void FinalizeShape()
        {
            _model.Points.Clear();
            _model.Points.AddRange(_points);
            _points.Clear();
            SphereVisible = false;
        }

        public void Simplify()
        {
            // Walks backwards so a removal never shifts neighbors still to be checked; the first
            // and last points are never removed.
            for (int i = _points.Count - 2; i > 0; i--)
            {
                if (ShouldRemovePoint(_points[i - 1], _points[i], _points[i + 1]))
                {
                    _points.RemoveAt(i);
                }
            }
            // Simplify leaves the LineRenderer untouched, so its count still shows the length
            // before simplification.
            Log.Info("Shape simplified. Original count: {0} Current count: {1}", _lineRenderer.positionCount, _points.Count);
        }

        private bool ShouldRemovePoint(Vector3 node1, Vector3 node2, Vector3 node3)
        {
            // Vector3.Angle is in degrees; a point on a straight run gives 180, so nearly straight
            // middle points exceed CleanUpAngle and are dropped while sharp corners stay.
            return Vector3.Angle(node1 - node2, node3 - node2) > _settings.CleanUpAngle;
        }

        /// <summary>
        /// Recenters the working points on their mean and divides by twice the largest distance
        /// from it, so every point lies within 0.5 of the origin, and stores center and scale in
        /// the model. Example: (0,0,0) and (2,0,0) give center (1,0,0), scale 2 and points
        /// (-0.5,0,0), (0.5,0,0). The LineRenderer is not updated.
        /// </summary>
        public void ChangeToUnitPositions()
        {
            if (_points.Count == 0)
            {
                return;
            }

            Vector3 newCenter = _points[0];
            float newScale = 0f;

            for (int i = 1; i < _points.Count; i++)
            {
                newCenter += _points[i];
            }
            newCenter /= _points.Count;

            float furtherCoordinate = 0;
            for (int i = 0; i < _points.Count; i++)
            {
                var t = (_points[i] - newCenter).sqrMagnitude;
                if (furtherCoordinate < t)
                    furtherCoordinate = t;
            }
            // If all points are equal this is zero, and a scale of one is used instead.
            newScale = Mathf.Sqrt(furtherCoordinate) * 2;
            if (newScale == 0f)
            {
                newScale = 1f;
            }

            for (int i = 0; i < _points.Count; i++)
            {
                _points[i] = (_points[i]-newCenter)/newScale;
            }

            _model.Position.Value = newCenter;
            _model.Scale.Value = new Vector3(newScale, newScale, newScale);
        }

        #region Notification Handlers
        void OnPositionChanged(Vector3 position)
        {
            transform.position = position;
        }

        void OnRotationChanged(Quaternion rotation)
        {
            transform.rotation = rotation;
        }

        void OnScaleChanged(Vector3 scale)
        {
            transform.localScale = scale;
        }

        void OnColorGradientChanged(Gradient gradient)
        {
            _lineRenderer.colorGradient = gradient;
        }

        void OnLineThicknessChanged(float lineThickness)
        {
            _lineRenderer.startWidth = lineThickness;
            _lineRenderer.endWidth = lineThickness;
        }

        /// <summary>
        /// Rebuilds the whole line from the model's points, replacing anything written by AddPoint
        /// or AddPoints.
        /// </summary>
        void OnPointsChanged()
        {
            _lineRenderer.positionCount = _model.Points.Count;
            for (int i = 0; i < _model.Points.Count; i++)
            {
                _lineRenderer.SetPosition(i, _model.Points[i]);
            }
        }

        #endregion

        public void OnDespawned()
        {
            _spawnSubscriptions.Flush();
        }

        DrawShapeModel _model;
        List<Vector3> _points;
        Renderer _sphereRenderer;
        LineRenderer _lineRenderer;
        Settings _settings;

        /// <summary>
        /// Caches this object's LineRenderer and MeshRenderer, hides the sphere and starts an empty
        /// working list before subscribing.
        /// </summary>
        public void Reinitialize(DrawShapeModel model)
        {
            _model = model;

            _lineRenderer = transform.GetComponent<LineRenderer>();
            _lineRenderer.numCapVertices = 12;

            _sphereRenderer = transform.GetComponent<MeshRenderer>();
            _sphereRenderer.enabled = false;

            _points = new List<Vector3>();

            _model.Position.Subscribe(OnPositionChanged).AddTo(_spawnSubscriptions);
            _model.Rotation.Subscribe(OnRotationChanged).AddTo(_spawnSubscriptions);
            _model.Scale.Subscribe(OnScaleChanged).AddTo(_spawnSubscriptions);
            _model.LineThickness.Subscribe(OnLineThicknessChanged).AddTo(_spawnSubscriptions);
            _model.ColorGradient.Subscribe(OnColorGradientChanged).AddTo(_spawnSubscriptions);
            // Sample emits at most once per tick, so a burst of adds or removes, like the refill
            // in FinalizeShape, causes one redraw.
            _model.Points.ObserveAdd().Sample(_tickableManager.TickStream).Subscribe(_ => OnPointsChanged()).AddTo(_spawnSubscriptions);
            _model.Points.ObserveRemove().Sample(_tickableManager.TickStream).Subscribe(_ => OnPointsChanged()).AddTo(_spawnSubscriptions);

            // Draws the points the model already holds, since the add and remove streams report
            // only later changes.
            OnPointsChanged();
        }

        /// <summary>
        /// MinDistance is in the units of the drawn points; CleanUpAngle is in degrees.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public float MinDistance;
            public float CleanUpAngle;
        }

        public class Pool
            : MonoMemoryPool<DrawShapeModel, DrawShape>
        {
            protected override void OnDespawned(DrawShape shape)
            {
                shape.OnDespawned();
                base.OnDespawned(shape);
            }

            protected override void Reinitialize(DrawShapeModel model, DrawShape shape)
            {
                shape.Reinitialize(model);
            }
        }
    }
}
