using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Owns the drawn shapes of the lesson and the draw tool's choices (mode, colour, thickness).
    /// A shape in progress belongs to its draw handler; once completed it is handed to the
    /// DrawingSyncManager, which brings it back (directly offline, through the session when
    /// connected) so every user keeps the same shapes under the same ids.
    /// </summary>
    public class DrawManager : DisposableCollectorBase, IInitializable
    {
        private readonly DrawShape.Pool _shapePool;
        private readonly DrawingSyncManager _drawingSyncManager;
        private readonly Settings _settings;

        private readonly Dictionary<Guid, DrawShape> _shapes = new Dictionary<Guid, DrawShape>();
        private readonly ReactiveProperty<DrawMode> _drawMode = new ReactiveProperty<DrawMode>(Explorer.DrawMode.AddPointsWhilePressed);
        private readonly ReactiveProperty<Color> _drawColor = new ReactiveProperty<Color>(Color.red);
        private readonly ReactiveProperty<float> _lineThickness = new ReactiveProperty<float>();
        private readonly ReactiveProperty<bool> _enabled = new ReactiveProperty<bool>(false);
        private readonly Subject<Unit> _shapesClearedStream = new Subject<Unit>();
        private readonly Subject<Unit> _resetDrawingPlaneStream = new Subject<Unit>();

        private float _lineScale = 1f;

        public DrawManager(DrawShape.Pool shapePool, DrawingSyncManager drawingSyncManager, Settings settings)
        {
            _shapePool = shapePool;
            _drawingSyncManager = drawingSyncManager;
            _settings = settings;
        }

        public IReadOnlyReactiveProperty<DrawMode> DrawMode => _drawMode;
        public IReadOnlyReactiveProperty<Color> DrawColor => _drawColor;
        public IReadOnlyReactiveProperty<float> LineThickness => _lineThickness;
        public IReadOnlyReactiveProperty<bool> Enabled => _enabled;
        public IObservableRx<Unit> ShapesCleardStream => _shapesClearedStream;
        public IObservableRx<Unit> ResetDrawingPlaneStream => _resetDrawingPlaneStream;

        /// <summary>
        /// The thickness chosen by the user, before the distance scale of the next stroke.
        /// </summary>
        public float LineThicknessRaw => _lineThickness.Value;

        public void Initialize()
        {
            _drawingSyncManager.ShapeAddedStream.Subscribe(OnShapeAdded).AddTo(this);
            _drawingSyncManager.ShapesClearedStream.Subscribe(_ => OnShapesCleared()).AddTo(this);
        }

        public void SetEnabled(bool enabled)
        {
            _enabled.Value = enabled;
        }

        public void SetDrawMode(DrawMode mode)
        {
            _drawMode.Value = mode;
        }

        public void SetColor(Color color)
        {
            _drawColor.Value = color;
        }

        public void SetLineThickness(float thickness)
        {
            _lineThickness.Value = thickness;
        }

        /// <summary>
        /// Scales the thickness of the strokes begun from now on (the farther the drawing plane,
        /// the thinner the line on screen would be otherwise).
        /// </summary>
        public void SetLineScale(float scale)
        {
            _lineScale = scale;
        }

        public DrawPlane GetBillboardDrawPlane(Camera camera, float distance)
        {
            var forward = camera.transform.forward;
            var center = camera.transform.position + forward * distance;
            return new DrawPlane { Value = new Plane(forward, center), CentralPoint = center };
        }

        public void ResetDrawingSurface()
        {
            _resetDrawingPlaneStream.OnNext(Unit.Default);
        }

        public DrawShape BeginFreeShape(Vector3 startPoint)
        {
            var shape = SpawnShape(NewModel());
            shape.AddPoint(startPoint);
            return shape;
        }

        /// <summary>
        /// Starts a copy of the named base shape (e.g. "Arrow"); an unknown name gives the model's
        /// default straight segment from Origin to End.
        /// </summary>
        public DrawShape BeginClonedShape(string baseShapeName)
        {
            var model = NewModel();
            var template = _settings.BaseShapes.Find(x => x.Name == baseShapeName);

            if (template != null)
            {
                model.Origin.Value = template.Origin;
                model.End.Value = template.End;
                model.Points.AddRange(template.Points);
            }
            else
            {
                model.Points.Add(model.Origin.Value);
                model.Points.Add(model.End.Value);
            }

            return SpawnShape(model);
        }

        /// <summary>
        /// Hands the finished shape to the other users; it stays on screen and is updated when the
        /// shared copy comes back.
        /// </summary>
        public void CompleteShape(DrawShape shape)
        {
            shape.FinalizeShape();

            var data = new DrawShapeData();
            shape.Model.GetData(data);
            _drawingSyncManager.ShapeAdd(data);
        }

        public void AbortShape(DrawShape shape)
        {
            _shapes.Remove(shape.Id);
            _shapePool.Despawn(shape);
        }

        public void ClearShapes()
        {
            _drawingSyncManager.ShapesClear();
        }

        private DrawShapeModel NewModel()
        {
            var model = new DrawShapeModel(Guid.NewGuid());
            model.LineThickness.Value = _lineThickness.Value * _lineScale;

            var color = _drawColor.Value;
            model.ColorGradient.Value = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(color, 0), new GradientColorKey(color, 1) },
                alphaKeys = new[] { new GradientAlphaKey(color.a, 0), new GradientAlphaKey(color.a, 1) },
            };
            return model;
        }

        private DrawShape SpawnShape(DrawShapeModel model)
        {
            var shape = _shapePool.Spawn(model);
            _shapes[model.Id] = shape;
            return shape;
        }

        private void OnShapeAdded(DrawShapeData data)
        {
            // Our own completed shape comes back under its id; another user's is made here.
            if (!_shapes.TryGetValue(data.Id, out var shape))
            {
                shape = SpawnShape(new DrawShapeModel(data.Id));
            }

            shape.Model.SetData(data);
        }

        private void OnShapesCleared()
        {
            foreach (var shape in _shapes.Values)
            {
                _shapePool.Despawn(shape);
            }

            _shapes.Clear();
            _shapesClearedStream.OnNext(Unit.Default);
        }

        [Serializable]
        public class Settings
        {
            public List<BaseShape> BaseShapes = new List<BaseShape>();
        }

        /// <summary>
        /// A shape that the clone mode stamps: its points and the segment that the user's drag
        /// spans (see DrawShape.UpdateShapeAlignment).
        /// </summary>
        [Serializable]
        public class BaseShape
        {
            public string Name;
            public Vector3 Origin;
            public Vector3 End;
            public List<Vector3> Points = new List<Vector3>();
        }
    }
}
