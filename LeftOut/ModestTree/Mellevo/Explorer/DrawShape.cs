/*
 * A pooled Unity component that draws one stroke as a line and mirrors a shared DrawShapeData
 * model onto its transform and LineRenderer. The pool calls Reinitialize on spawn, which
 * subscribes to the model's reactive values, and OnDespawned on return, which drops those
 * subscriptions. While drawing, points collect in a private list that can be thinned out
 * (Simplify) or recentred into unit space (ChangeToUnitPositions). FinalizeShape then copies them
 * into the model, and the model's point list redraws the line once per tick.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawShape : MgMonoControl
    {
        public class Pool : MonoMemoryPool<DrawShapeData, DrawShape>
        {
            /// <summary>
            /// Subscriptions are flushed before the base class takes the shape back, so a pooled
            /// instance stops reacting to its previous model.
            /// </summary>
            protected override void OnDespawned(DrawShape shape)
            {
                shape.OnDespawned();
                base.OnDespawned(shape);
            }

            protected override void Reinitialize(DrawShapeData model, DrawShape shape)
            {
                shape.Reinitialize(model);
            }
        }

        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// Smallest gap AddPoint needs from the last kept point; closer samples are dropped.
            /// </summary>
            public float MinDistance;
            /// <summary>
            /// Angle in degrees, since Vector3.Angle returns degrees; a middle point whose corner
            /// is wider than this counts as nearly straight and is removed by Simplify.
            /// </summary>
            public float CleanUpAngle;
        }

        // We want all subscriptions contained within this class to be as a child of
        // the spawning signals, so that when this is placed back into the pool
        // they are removed
        private readonly DisposeGroup _spawnSubscriptions = new DisposeGroup();
        private TickableManager _tickableManager;
        private DrawManager _drawManager;
        private Settings _settings;
        private DrawShapeData _model;
        /// <summary>
        /// Working buffer for the stroke being drawn, separate from the model's points until
        /// FinalizeShape copies it.
        /// </summary>
        private List<Vector3> _points;
        private Renderer _sphereRenderer;
        private LineRenderer _lineRenderer;

        public System.Guid Id
        {
            get
            {
                return _model.Id;
            }
        }

        /// <summary>
        /// Counts the working buffer, not the model's points, so it reads 0 after FinalizeShape.
        /// </summary>
        public int PointCount
        {
            get
            {
                return _points.Count;
            }
        }

        public DrawShapeData Model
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

        /// <summary>
        /// Setting these writes the model, and the subscriptions from Reinitialize move the
        /// transform.
        /// </summary>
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

        [Inject]
        public void Construct(
            TickableManager tickableManager, DrawManager drawManager, Settings settings)
        {
            _tickableManager = tickableManager;
            _drawManager = drawManager;
            _settings = settings;
        }

        /// <summary>
        /// Fits the stored Origin/End pair onto the new originPoint/currentPoint pair. Example:
        /// points (0,0,0) and (0,0,4) with stored Origin (0,0,-0.5) and End (0,0,0.5) give
        /// originalDistance 1 and totalDistance 4. That yields position (0,0,2), a signedAngle of 0
        /// and a scale of (2-1)*4 = 4.
        /// </summary>
        public void UpdateShapeAlignment(Vector3 originPoint, Vector3 currentPoint, Vector3 up)
        {
            var originCentered = _model.Origin.Value;
            var currentCentered = _model.End.Value;

            var totalVector = currentPoint - originPoint;
            var totalNormalized = totalVector.normalized;
            var totalDistance = totalVector.magnitude;
            var totalMidPoint = (originPoint + currentPoint) / 2;

            var originalVector = currentCentered - originCentered;
            var originalDistance = originalVector.magnitude;
            var originalMidPoint = (originCentered + currentCentered) / 2;

            // Yaw of End about world Y measured from forward; it is applied after the look
            // rotation so the shape keeps its stored heading.
            var signedAngle = Vector3.SignedAngle(Vector3.forward, currentCentered, Vector3.up);
            var scaleDependOnOriginal = (2 - originalDistance) * totalDistance;

            _model.Position.Value = totalMidPoint + originalMidPoint * (totalDistance / originalDistance);
            _model.Rotation.Value = Quaternion.LookRotation(totalNormalized, up) * Quaternion.Euler(0, signedAngle, 0);
            _model.Scale.Value = new Vector3(scaleDependOnOriginal, scaleDependOnOriginal, scaleDependOnOriginal);
        }

        public void AddPoint(Vector3 point)
        {
            // The first point is always kept. After that, with MinDistance 0.05, a point 0.03 from
            // the last one is ignored.
            if (_points.Count == 0 || Vector3.Distance(point, _points[_points.Count - 1]) > _settings.MinDistance)
            {
                _points.Add(point);
                _lineRenderer.positionCount = _points.Count;
                _lineRenderer.SetPosition(_points.Count - 1, point);
            }
        }

        /// <summary>
        /// Unlike AddPoint, no distance filter is applied, and only the indices of the newly
        /// appended points are written to the line.
        /// </summary>
        public void AddPoints(List<Vector3> points)
        {
            _points.AddRange(points);
            _lineRenderer.positionCount = _points.Count;
            for (int i = _points.Count - points.Count; i < _points.Count; i++)
            {
                _lineRenderer.SetPosition(i, _points[i]);
            }
        }

        /// <summary>
        /// Adding to the model's points fires its add stream, which redraws from the model on the
        /// next tick; the buffer is then emptied for reuse.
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
            // Walks backwards so RemoveAt does not shift the indices still to be visited. The
            // first and last points are never tested, and each test uses the neighbours as they
            // stand after earlier removals.
            for (int i = _points.Count - 2; i > 0; i--)
            {
                if (ShouldRemovePoint(_points[i - 1], _points[i], _points[i + 1]))
                {
                    _points.RemoveAt(i);
                }
            }
            // The line renderer is not updated here, so its positionCount still holds the count
            // from before simplifying.
            Log.Info(
                "Shape simplified. Original count: {0} Current count: {1}",
                _lineRenderer.positionCount, _points.Count);
        }

        bool ShouldRemovePoint(Vector3 point1, Vector3 point2, Vector3 point3)
        {
            // Angle between the two vectors (point1-point2 & point3-point2)
            float angle = Vector3.Angle(point1 - point2, point3 - point2);

            return (angle > _settings.CleanUpAngle);
        }

        /// <summary>
        /// Moves the points around their centroid and divides by twice the largest radius, so every
        /// point lies within 0.5 of the origin. Position and Scale then carry the world placement.
        /// Example: (0,0,0) and (2,0,0) give centre (1,0,0) and scale 2, and the points become
        /// (-0.5,0,0) and (0.5,0,0). An empty buffer throws at the first index.
        /// </summary>
        public void ChangeToUnitPositions()
        {
            var center = _points[0];
            var scale = 0.0f;
            for (int i = 1; i < _points.Count; i++)
            {
                center += _points[i];
            }
            center = center / _points.Count;

            float maxLengthSquared = 0.0f;

            for (var i = 0; i < _points.Count; i++)
            {
                var vectorLengthSquared = (_points[i] - center).sqrMagnitude;
                if (maxLengthSquared < vectorLengthSquared)
                {
                    maxLengthSquared = vectorLengthSquared;
                }
            }
            scale = Mathf.Sqrt(maxLengthSquared) * 2;
            // Happens when all points coincide; using 1 avoids dividing by zero.
            if (scale == 0.0f)
            {
                scale = 1.0f;
            }

            for (var i = 0; i < _points.Count; i++)
            {
                _points[i] = (_points[i] - center) / scale;
            }

            _model.Position.Value = center;
            _model.Scale.Value = new Vector3(scale, scale, scale);
        }

        void OnPositionChanged(Vector3 position)
        {
            this.transform.position = position;
        }

        void OnRotationChanged(Quaternion rotation)
        {
            this.transform.rotation = rotation;
        }

        void OnScaleChanged(Vector3 scale)
        {
            this.transform.localScale = scale;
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
        /// Rebuilds the whole line from the model's points rather than from the working buffer.
        /// </summary>
        void OnPointsChanged()
        {
            _lineRenderer.positionCount = _model.Points.Count;
            for (int i = 0; i < _model.Points.Count; i++)
            {
                _lineRenderer.SetPosition(i, _model.Points[i]);
            }
        }

        public void OnDespawned()
        {
            _spawnSubscriptions.Flush();
        }

        /// <summary>
        /// Needs Construct to have run first, because the point streams are sampled on the injected
        /// TickableManager's tick stream.
        /// </summary>
        public void Reinitialize(DrawShapeData data)
        {
            _model = data;
            _lineRenderer = transform.GetComponent<LineRenderer>();
            _lineRenderer.numCapVertices = 12;
            _sphereRenderer = transform.GetComponent<MeshRenderer>();
            _sphereRenderer.enabled = false;
            _points = new List<Vector3>();
            _model.Position.Subscribe(OnPositionChanged)
                .AddTo(_spawnSubscriptions);
            _model.Rotation.Subscribe(OnRotationChanged)
                .AddTo(_spawnSubscriptions);
            _model.Scale.Subscribe(OnScaleChanged)
                .AddTo(_spawnSubscriptions);
            _model.LineThickness.Subscribe(OnLineThicknessChanged)
                .AddTo(_spawnSubscriptions);
            _model.ColorGradient.Subscribe(OnColorGradientChanged)
                .AddTo(_spawnSubscriptions);
            // Sample lets a burst of adds, such as the AddRange in FinalizeShape, trigger at most
            // one redraw per tick.
            _model.Points.ObserveAdd().Sample(_tickableManager.TickStream).Subscribe((_) => OnPointsChanged())
                .AddTo(_spawnSubscriptions);
            _model.Points.ObserveRemove().Sample(_tickableManager.TickStream).Subscribe((_) => OnPointsChanged())
                .AddTo(_spawnSubscriptions);
            // The add and remove streams only report later changes, so points already in the model
            // are drawn here.
            OnPointsChanged();
        }
    }
}
