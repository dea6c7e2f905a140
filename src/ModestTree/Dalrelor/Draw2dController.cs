/*
 * Turns drawing events from an ITextureDrawingProvider into strokes on an ImageLayer sized to a
 * base texture, and merges that layer into a copy of the texture on request. Initialize subscribes
 * to the provider's streams and takes its raw image, and SetTexture must run next so that the
 * layer and brush exist before any stroke. Options messages set the mode, colour, thickness and
 * shape template used by the next stroke. A stroke runs start, points, end and is gated by
 * _drawing. Free mode paints each point, while shape mode redraws a scaled template between the
 * start point and the latest point.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;

namespace ModestTree.Dalrelor
{
	public class Draw2dController : DisposableCollectorBase
	{
		public class Factory : PlaceholderFactory<ITextureDrawingProvider, Draw2dController>
		{
		}

		private readonly UndoManager _undoManager;
		private readonly ImageLayer.Factory _imageLayerFactory;
		private readonly ITextureDrawingProvider _drawProvider;

		/// <summary>
		/// Set only once a stroke has actually begun, so point and end events arriving without a
		/// valid start are ignored.
		/// </summary>
		private bool _drawing;

		private bool _rotateShape;

		/// <summary>
		/// Fraction of the texture's geometric mean side length that RegenerateBrush turns into a
		/// brush size in pixels.
		/// </summary>
		private float _lineThickness = 0.025f;

		/// <summary>
		/// Null until options supply a colour; Reinitialize reapplies it to each new layer.
		/// </summary>
		private Color? _activeColor;

		/// <summary>
		/// Normalized coordinates, which AddPoint multiplies by the layer Size to get pixels.
		/// </summary>
		private Vector2 _startPoint;

		private TextureDrawMode _mode;

		/// <summary>
		/// _currentShape is the template taken at stroke start, while _currentShapeData is the
		/// latest one from options and waits for the next stroke.
		/// </summary>
		private Vector2[] _currentShape;
		private Vector2[] _currentShapeData;

		private IMgRawImage _image;
		private ImageLayer _imageLayer;

		private Texture2D _baseTexture;
		private LineDraw.LineDrawBrush _brush;

		public Draw2dController(
			UndoManager undoManager,
			ImageLayer.Factory imageLayerFactory,
			ITextureDrawingProvider drawProvider)
		{
			_undoManager = undoManager;
			_imageLayerFactory = imageLayerFactory;
			_drawProvider = drawProvider;
		}

		[Inject]
		public void Initialize()
		{
			// AddTo(this) registers each subscription with the collector base, so base.Dispose
			// ends them all.
			_drawProvider.StartDrawingStream.Subscribe(OnDrawStart).AddTo(this);
			_drawProvider.EndDrawingStream.Subscribe(_ => OnDrawEnd()).AddTo(this);
			_drawProvider.PointsStream.Subscribe(OnAddPoint).AddTo(this);
			_drawProvider.OptionsStream.Subscribe(OnRaycastOptionsChanged).AddTo(this);
			_drawProvider.ClearAllStream.Subscribe(_ => OnClearAllAnnotations()).AddTo(this);
			_drawProvider.UndoStream.Subscribe(_ => TryTriggerUndo()).AddTo(this);
			_drawProvider.RedoStream.Subscribe(_ => TryTriggerRedo()).AddTo(this);

			// Reinitialize builds the layer on this image, so it has to be set before SetTexture
			// runs.
			SetOverlayDrawingControl(_drawProvider.ImageLayer);
		}

		/// <summary>
		/// Before SetTexture has run, _brush and _imageLayer are null here and are skipped.
		/// </summary>
		public override void Dispose()
		{
			_brush?.Dispose();

			_imageLayer?.Dispose();

			base.Dispose();
		}

		public void SetOverlayDrawingControl(IMgRawImage image)
		{
			_image = image;
		}

		public void SetTexture(Texture2D texture)
		{
			_baseTexture = texture;
			// Rebuilds the layer at the texture's size, which drops any strokes drawn on the
			// previous layer.
			Reinitialize(_baseTexture.width, _baseTexture.height);
			RegenerateBrush();
		}

		public Texture2D GetFinalImage()
		{
			// Requires SetTexture to have run, since both _baseTexture and _imageLayer are read
			// here.
			var finalImage = new Texture2D(_baseTexture.width, _baseTexture.height);

			// This could be done better by directly having a guaranteed 32-bit texture
			var basePixels = _baseTexture.GetPixels32();

			// The layer is written over the copied pixel array, so the base texture itself keeps
			// its original pixels.
			_imageLayer.ApplyTo(basePixels);

			finalImage.SetPixels32(basePixels);
			finalImage.Apply();

			return finalImage;
		}

		private void SetLineThickness(float newLineThickness)
		{
			_lineThickness = newLineThickness;
			RegenerateBrush();
		}

		private void SetColor(Color color)
		{
			_activeColor = color;

			if (_imageLayer != null)
			{
				_imageLayer.Color = color;
			}
		}

		private void SetDrawMode(TextureDrawMode mode)
		{
			_mode = mode;
		}

		private void BeginFreeShape(Vector2 point)
		{
			// Starting a free stroke forces Points mode, whatever the mode was before.
			_mode = TextureDrawMode.Points;
			_imageLayer.StartDrawing(point, ImageLayer.DrawTool.Brush, _brush);
		}

		private void BeginClonedShape(Vector2 start, Vector2[] currentShapeData)
		{
			_mode = TextureDrawMode.Shape;

			_startPoint = start;
			_currentShape = currentShapeData;

			_imageLayer.StartDrawing(_startPoint, ImageLayer.DrawTool.Brush, _brush);
		}

		private void AddPoint(Vector2 point)
		{
			switch (_mode)
			{
				case TextureDrawMode.Points:
				{
					_imageLayer.Draw(point);
					_imageLayer.Repaint();

					break;
				}
				case TextureDrawMode.Shape:
				{
					// Redraws the layer and drops the open transaction, so each new point replaces
					// the shape preview instead of adding to it.
					_imageLayer.FullRedraw();
					_imageLayer.DiscardTransaction();

					if (_rotateShape)
					{
						for (int i = 0; i < _currentShape.Length; i++)
						{
							var pixelPoint = _imageLayer.Size * point;
							var pixelStartPoint = _imageLayer.Size * _startPoint;
							// Signed angle in pixel space of the vector from the current point to
							// the start point, measured against -right.
							var angle = Vector2.SignedAngle(-Vector2.right, (pixelStartPoint - pixelPoint));

							var length = (_startPoint - point).magnitude;

							// PingPong(angle, 90) / 90 blends between width and height by
							// direction, so on 1920x1080 a 0° drag scales by 1920, a 90° drag by
							// 1080 and a 45° drag by 1500.
							var sizeLerp = Mathf.Lerp(_imageLayer.Size.x, _imageLayer.Size.y, Mathf.PingPong(angle, 90) / 90f);

							// Scales the template point by the drag length, places it at the
							// start, rotates it about the start and then converts back to
							// normalized coordinates.
							var shapePoint = MathHelper.RotatePoint(
								length * sizeLerp * _currentShape[i] + pixelStartPoint, pixelStartPoint, angle);

							_imageLayer.Draw(shapePoint / _imageLayer.Size);
						}
					}
					else
					{
						var pixelPoint = _imageLayer.Size * point;
						var pixelStartPoint = _imageLayer.Size * _startPoint;
						// Without rotation the template is stretched over the box from start to
						// the current point. For example, start (100,100), point (300,200) and
						// template (0.5,1) give diff (200,100) and a pixel at (200,200).
						Vector2 diff = pixelPoint - pixelStartPoint;

						for (int i = 0; i < _currentShape.Length; i++)
						{
							// The int casts truncate toward zero before the point is normalized
							// back.
							var intShapePoint = new IntVector2(
								(int) (_currentShape[i].x * diff.x + pixelStartPoint.x),
								(int) (_currentShape[i].y * diff.y + pixelStartPoint.y));
							_imageLayer.Draw(_imageLayer.NormalizeCoordinates(intShapePoint));
						}
					}

					_imageLayer.Repaint();

					break;
				}
			}
		}

		private void CompleteShape()
		{
			// Commits the finished stroke as a transaction before drawing ends.
			_imageLayer.AddTransaction();
			_imageLayer.EndDrawing();
			_imageLayer.Repaint();
		}

		private void ClearShapes()
		{
			_imageLayer.ClearTransactions();
			_imageLayer.ClearTexture();
			_imageLayer.Repaint();
		}

		private void TryTriggerUndo()
		{
			// The CanUndo and CanRedo checks make undo or redo requests with an empty history do
			// nothing.
			if (_undoManager.CanUndo)
			{
				_undoManager.Undo();
			}
		}

		private void TryTriggerRedo()
		{
			if (_undoManager.CanRedo)
			{
				_undoManager.Redo();
			}
		}

		private void OnClearAllAnnotations()
		{
			ClearShapes();
		}

		private void OnRaycastOptionsChanged(TextureDrawOptions options)
		{
			// FreeMode true selects Points, and false selects Shape.
			_mode = options.FreeMode ? TextureDrawMode.Points : TextureDrawMode.Shape;
			SetDrawMode(_mode);

			if (_mode == TextureDrawMode.Points)
			{
				_currentShapeData = null;
			}

			SetLineThickness(options.LineThickness);
			SetColor(options.Color);
			// The template is stored even in free mode and is only read when a shape stroke
			// starts.
			_currentShapeData = options.Points;
			_rotateShape = options.RotateShape;
		}

		private void OnDrawStart(Vector2 point)
		{
			switch (_mode)
			{
				case TextureDrawMode.Points:
				{
					BeginFreeShape(point);
					break;
				}
				case TextureDrawMode.Shape:
				{
					// Returning here skips setting _drawing, so the rest of this gesture's points
					// and its end event are ignored.
					if (_currentShapeData == null)
					{
						Log.Warn(
							"BeginClonedShaped cannot be started with no point data");
						return;
					}

					BeginClonedShape(point, _currentShapeData);
					break;
				}
			}

			_drawing = true;
		}

		private void OnAddPoint(Vector2 point)
		{
			if (!_drawing)
			{
				return;
			}

			AddPoint(point);
		}

		private void OnDrawEnd()
		{
			if (!_drawing)
			{
				return;
			}

			_drawing = false;
			CompleteShape();
		}

		/// <summary>
		/// The 1920x1080 defaults apply only when no size is passed. SetTexture always passes the
		/// texture's own size.
		/// </summary>
		private void Reinitialize(int width = 1920, int height = 1080)
		{
			if (_imageLayer != null)
			{
				_imageLayer.Dispose();
				_imageLayer = null;
			}

			_imageLayer = _imageLayerFactory.Create();

			_imageLayer.Initialize(_image, width, height);

			if (_activeColor.HasValue)
			{
				_imageLayer.Color = _activeColor.Value;
			}

			RegenerateBrush();
		}

		private void RegenerateBrush()
		{
			if (_brush != null)
			{
				_brush.Dispose();
			}

			// For a 1920x1080 texture, sqrt(2073600) is 1440, so a thickness of 0.025 gives a
			// 36-pixel brush and 0.0125 gives 18.
			int size = Mathf.CeilToInt(Mathf.Sqrt(_baseTexture.width * _baseTexture.height) * _lineThickness);

			_brush = LineDraw.LineDrawBrush.Create(size);
		}
	}
}
