/*
 * Turns pointer input on the annotation view into drawing events. Drag start, move and end become
 * normalized image coordinates on StartDrawingStream, PointsStream and EndDrawingStream. Tool
 * toggles, colour and line width rewrite one TextureDrawOptions instance and republish it on
 * OptionsStream. Undo, redo and delete presses are forwarded as plain signals. Shape outlines are
 * fixed point lists in the unit square, built once in the constructor and handed out by reference
 * through the options.
 */
using System.Diagnostics;
using ModestTree.DorriZa;
using UniRx;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

#pragma warning disable 67
namespace ModestTree.Dalrelor
{
	public class ImageDrawingProvider : DisposableCollectorBase, ITextureDrawingProvider
	{
		public enum Shapes 
		{
			FreeDraw,
			Rectangle,
			Ellipse,
			Arrow
		}
		
		/// <summary>
		/// Scales the thickness slider value into LineThickness; for example, 0.5 becomes 0.0125.
		/// </summary>
		private static readonly float DrawingMaximumWidth = 0.025f;
		
		private readonly ImageAnnotationsController.UiWindow _imageAnnotationsView;
		private readonly MgCanvas _canvas;
		/// <summary>
		/// A single instance that every handler mutates and emits by reference, so subscribers all
		/// hold the same object.
		/// </summary>
		private readonly TextureDrawOptions _textureDrawOptions;

		private readonly Subject<Vector2> _pointsStream = new Subject<Vector2>();
		private readonly Subject<Vector2> _startDrawingStream = new Subject<Vector2>();
		private readonly Subject _endDrawingStream = new Subject();
		private readonly Subject<TextureDrawOptions> _optionsStream = new Subject<TextureDrawOptions>();
		private readonly Subject _clearAllAnnotationsStream = new Subject();
		private readonly Subject _undoStream = new Subject();
		private readonly Subject _redoStream = new Subject();

		private Vector2[] _drawShapeArrowPoints;
		private Vector2[] _drawShapeEllipsePoints;
		private Vector2[] _drawShapeRectanglePoints;

		/// <summary>
		/// Set only by a left-button drag start that hit a canvas and cleared on drag end.
		/// OnDragTick checks it before emitting anything.
		/// </summary>
		private bool _drawing;
		
		public class Factory:PlaceholderFactory<ImageAnnotationsController.UiWindow, ImageDrawingProvider>
		{

		}
		
		/// <summary>
		/// The canvas is injected under the id WindowCanvas. Every UI subscription below is added
		/// to this provider.
		/// </summary>
		public ImageDrawingProvider(ImageAnnotationsController.UiWindow imageAnnotationsView, [Inject(Id = "WindowCanvas")] MgCanvas canvas)
		{
			_imageAnnotationsView = imageAnnotationsView;
			_canvas = canvas;
			
			_textureDrawOptions = new TextureDrawOptions();

			SetPointsForShapes();
			imageAnnotationsView.FreeDrawToggle.Events.PointerClick.Subscribe(OnFreeDrawClick).AddTo(this);
			imageAnnotationsView.RectangleToggle.Events.PointerClick.Subscribe(OnRectangleClick).AddTo(this);
			imageAnnotationsView.EllipseToggle.Events.PointerClick.Subscribe(OnEllipseClick).AddTo(this);
			imageAnnotationsView.ArrowToggle.Events.PointerClick.Subscribe(OnArrowClick).AddTo(this);
			imageAnnotationsView.DrawingPanel.Events.DragSourceStart.Subscribe(OnDragStart).AddTo(this);
			imageAnnotationsView.DrawingPanel.Events.DragSourceTick.Subscribe(OnDragTick).AddTo(this);
			imageAnnotationsView.DrawingPanel.Events.DragSourceEnd.Subscribe(_ => OnDragEnd()).AddTo(this);
			imageAnnotationsView.ColorButton.ColorChangeStream.Subscribe(OnColorChanged).AddTo(this);
			imageAnnotationsView.LineThicknessSlider.ValueChangeStream.Subscribe(OnLineWidthChange).AddTo(this);
			imageAnnotationsView.LineThicknessToggle.ValueChangeStream.Subscribe(OnLineThicknessToggled).AddTo(this);
			imageAnnotationsView.ZoomInOutToggle.ValueChangeStream.Subscribe(OnZoomInOutToggled).AddTo(this);
			imageAnnotationsView.DeleteButton.Events.ControlPress.Subscribe(_ => OnDeleteAllClick()).AddTo(this);
			imageAnnotationsView.UndoButton.Events.ControlPress.Subscribe(_ => _undoStream.OnNext(Unit.Default)).AddTo(this);
			imageAnnotationsView.RedoButton.Events.ControlPress.Subscribe(_ => _redoStream.OnNext(Unit.Default)).AddTo(this);
		}

		public IMgRawImage ImageLayer
		{
			get
			{
				return _imageAnnotationsView.ImageLayer;
			}
		} 
		
		public IObservableRx<Unit> UndoStream
		{
			get { return _undoStream; }
		}

		public IObservableRx<Unit> RedoStream
		{
			get { return _redoStream; }
		}

		public IObservableRx<Vector2> PointsStream
		{
			get { return _pointsStream; }
		}

		public IObservableRx<Vector2> StartDrawingStream
		{
			get { return _startDrawingStream; }
		}

		public IObservableRx<Unit> EndDrawingStream
		{
			get { return _endDrawingStream; }
		}

		public IObservableRx<TextureDrawOptions> OptionsStream
		{
			get { return _optionsStream; }
		}

		public IObservableRx<Unit> ClearAllStream
		{
			get { return _clearAllAnnotationsStream; }
		}

		/// <summary>
		/// Every outline lies in the 0..1 square and ends on its first point so it closes. The
		/// arrow tip is at (0, 0), the head spans x 0 to 0.335 and y ±0.335, and the shaft is 0.3
		/// thick out to x = 1.
		/// </summary>
		private void SetPointsForShapes()
		{
			//Shape arrow
			_drawShapeArrowPoints = new[]
			{
				new Vector2(0, 0),
				new Vector2(0.335f, -0.335f),
				new Vector2(0.335f, -0.15f),
				new Vector2(1f, -0.15f),
				new Vector2(1f, 0.15f),
				new Vector2(0.335f, 0.15f),
				new Vector2(0.335f, 0.335f),
				new Vector2(0, 0)
			};
			
			//Shape rectangle
			_drawShapeRectanglePoints = new[]
			{
				new Vector2(0, 0),
				new Vector2(1, 0),
				new Vector2(1, 1),
				new Vector2(0, 1),
				new Vector2(0, 0)
			};

			//Shape ellipse

			var radiusX = 0.5f;
			var radiusY = 0.5f;
			var iterations = 100;
			// 100 steps of 3.6 degrees plus one extra point: i = 0 gives (1, 0.5), i = 25 gives
			// (0.5, 1), and i = 100 lands back on (1, 0.5) to close the loop.
			var angle = 360f / iterations;

			_drawShapeEllipsePoints = new Vector2[iterations + 1];
			for (int i = 0; i <= iterations; i++)
			{
				// Converts degrees to radians (π/180).
				var piConvertedAngle = 0.017453292f * (i * angle);
				
				var x = Mathf.Cos(piConvertedAngle) * radiusX;
				var y = Mathf.Sin(piConvertedAngle) * radiusY;
				_drawShapeEllipsePoints[i] = new Vector2(x + radiusX, y + radiusY);
			}
		}
		
		/// <summary>
		/// Clears every toggle and option panel before applying the mode. Free draw leaves the
		/// previous Points in place and only sets FreeMode.
		/// </summary>
		private void OnShapesModeChanged(Shapes shape)
		{
			_imageAnnotationsView.DeselectAllToggles();
			
			switch (shape)
			{
				case Shapes.FreeDraw:
					ChangeToFreeDrawMode();
					break;
				case Shapes.Rectangle:
					ChangeToRectangleMode();
					break;
				case Shapes.Ellipse:
					ChangeToEllipseMode();
					break;
				case Shapes.Arrow:
					ChangeToArrowMode();
					break;
			}
		}

		private void OnFreeDrawClick(IMgPointerClickArgs args)
		{
			OnShapesModeChanged(Shapes.FreeDraw);
		}
		
		private void OnRectangleClick(IMgPointerClickArgs args)
		{
			OnShapesModeChanged(Shapes.Rectangle);
		}
		
		private void OnEllipseClick(IMgPointerClickArgs args)
		{
			OnShapesModeChanged(Shapes.Ellipse);
		}
		
		private void OnArrowClick(IMgPointerClickArgs args)
		{
			OnShapesModeChanged(Shapes.Arrow);
		}
		
		private void OnLineWidthChange(float width)
		{
			_textureDrawOptions.LineThickness = width * DrawingMaximumWidth;
			_optionsStream.OnNext(_textureDrawOptions);
		}

		/// <summary>
		/// Emits only while a stroke is active and only when the top hit is the drag source itself.
		/// Moves over other controls are dropped, not clamped.
		/// </summary>
		private void OnDragTick(IMgDragTickArgs args)
		{
			if (!_drawing)
			{
				return;
			}

			var hit = args.TopRaycastHit;
			if (hit?.CanvasPosition != null)
			{
				if (hit.gameObject == args.DragSource.gameObject)
				{
					var normalizedPosition = GetNormalizedImagePosition(args);
					_pointsStream.OnNext(normalizedPosition);
				}
			}
		}
		
		/// <summary>
		/// Fires even when no stroke started, for example after a right-button drag.
		/// </summary>
		private void OnDragEnd()
		{
			_drawing = false;
			_endDrawingStream.OnNext(Unit.Default);
		}

		/// <summary>
		/// Ignores used events and non-left buttons. It closes the zoom and thickness panels and
		/// republishes the options before the start point, so subscribers have current settings
		/// when the stroke begins. Nothing starts if the top hit has no canvas.
		/// </summary>
		private void OnDragStart(IMgDragStartArgs args)
		{
			if (args.IsUsed || args.Button != MouseButtons.Left)
			{
				return;
			}

			_imageAnnotationsView.ZoomInOutToggle.IsOn = false;
			_imageAnnotationsView.LineThicknessToggle.IsOn = false;
			_imageAnnotationsView.SetZoomAndLineThicknessPanelsStates(false);
			
			_optionsStream.OnNext(_textureDrawOptions);

			if (args.TopRaycastHit.Canvas != null)
			{
				args.Use();

				var normalizedPosition = GetNormalizedImagePosition(args);
				_drawing = true;
				_startDrawingStream.OnNext(normalizedPosition);
			}
		}
		
		/// <summary>
		/// The pointer position is turned into RawImage local space and taken from its rect's lower
		/// left corner, divided by its size: 0 to 1 over the image, whatever the pivot.
		/// </summary>
		private Vector2 GetNormalizedImagePosition(IMgDragEventArgs args)
		{
			var pos = args.PointerScreenPosition;
			var imagePos = _imageAnnotationsView.RawImage.RectTransform.InverseTransformPoint(new Vector3(pos.x, pos.y, 0));

			// Example: for a rect at x = -200 with width 400, local x 0 maps to 0.5. Points beyond
			// the rect give values below 0 or above 1.
			var normalizedX = (imagePos.x - _imageAnnotationsView.RawImage.RectTransform.rect.x) / _imageAnnotationsView.RawImage.RectTransform.rect.width;
			var normalizedY = (imagePos.y - _imageAnnotationsView.RawImage.RectTransform.rect.y) / _imageAnnotationsView.RawImage.RectTransform.rect.height;

			return new Vector2(normalizedX, normalizedY);
		}
		
		/// <summary>
		/// The zoom and line-thickness panels are exclusive: opening one turns off the other's
		/// toggle and panel. Only changes flagged UserModified are handled.
		/// </summary>
		private void OnZoomInOutToggled(ToggleValueChange value)
		{
			if (value.UserModified)
			{
				_imageAnnotationsView.LineThicknessToggle.IsOn = false;
				_imageAnnotationsView.LineThicknessPanel.gameObject.SetActive(false);
				_imageAnnotationsView.ZoomInOutPanel.gameObject.SetActive(value.IsOn);
			}
		}
		
		/// <summary>
		/// Same exclusivity as OnZoomInOutToggled, applied from the thickness side.
		/// </summary>
		private void OnLineThicknessToggled(ToggleValueChange value)
		{
			if (value.UserModified)
			{
				_imageAnnotationsView.ZoomInOutToggle.IsOn = false;
				_imageAnnotationsView.ZoomInOutPanel.gameObject.SetActive(false);
				_imageAnnotationsView.LineThicknessPanel.gameObject.SetActive(value.IsOn);
			}
		}

		private void OnColorChanged(IMgColorChangeArgs args)
		{
			// Only the colour changes; the other option values carry over into the republished
			// instance.
			_textureDrawOptions.Color = args.Color;
			_optionsStream.OnNext(_textureDrawOptions);
		}
		
		private void OnDeleteAllClick()
		{
			_clearAllAnnotationsStream.OnNext(Unit.Default);
		}
		
		private void ChangeToFreeDrawMode()
		{
			_textureDrawOptions.FreeMode = true;
			_textureDrawOptions.RotateShape = false;
			_optionsStream.OnNext(_textureDrawOptions);
		}
		
		/// <summary>
		/// The arrow is the only shape with RotateShape set.
		/// </summary>
		private void ChangeToArrowMode()
		{
			_textureDrawOptions.FreeMode = false;
			_textureDrawOptions.RotateShape = true;
			_textureDrawOptions.Points = _drawShapeArrowPoints;
			_optionsStream.OnNext(_textureDrawOptions);
		}
		
		private void ChangeToRectangleMode()
		{
			_textureDrawOptions.FreeMode = false;
			_textureDrawOptions.RotateShape = false;
			_textureDrawOptions.Points = _drawShapeRectanglePoints;
			_optionsStream.OnNext(_textureDrawOptions);
		}

		private void ChangeToEllipseMode()
		{
			_textureDrawOptions.FreeMode = false;
			_textureDrawOptions.RotateShape = false;
			_textureDrawOptions.Points = _drawShapeEllipsePoints;
			_optionsStream.OnNext(_textureDrawOptions);
		}
	}
}
#pragma warning restore 67
