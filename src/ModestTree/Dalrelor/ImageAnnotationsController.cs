/*
 * Runs an image annotation popup. It builds a UiWindow through a factory, wraps it in a drawing
 * provider and a Draw2dController, and reports the outcome on ResultStream. InitializeWindow runs
 * after injection, creates the view and keeps it hidden. Show and Hide push the window onto the
 * window stack or remove it, and Close hides, completes the hide stream once, signals close and
 * then disposes. SetAnnotationsImage hands the texture both to the view and to a fresh
 * Draw2dController. Next publishes the rendered image and Back publishes null, and either may
 * close the popup depending on the constructor flags.
 */
using System.Collections.Generic;
using ModestTree.DorriZa;
using ModestTree.Dalrelor.Internal;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
	public class ImageAnnotationsController : DisposableCollectorBase
	{
		/// <summary>
		/// Carries the annotated image from Next, or null from Back. Subject OnNext runs
		/// subscribers synchronously, and when _disposeResult is set the texture is destroyed as
		/// soon as they return, so they must use or copy it inside the callback.
		/// </summary>
		private readonly Subject<Texture2D> _resultStream = new Subject<Texture2D>();
		private readonly Subject _closeStream = new Subject ();
		/// <summary>
		/// Gets OnNext on every Hide, even when the window is already hidden, and OnCompleted once,
		/// on the first Close.
		/// </summary>
		private readonly Subject _hideStream = new Subject();

		private readonly ImageDrawingProvider.Factory _textureDrawingProviderFactory;
		private readonly Draw2dController.Factory _draw2dControllerFactory;
		private readonly UiWindow.Factory _viewFactory;
		/// <summary>
		/// When true, both Next and Back end in Close, which also disposes this controller.
		/// </summary>
		private readonly bool _closePopupOnResult;
		/// <summary>
		/// When true, the image from GetFinalImage is destroyed right after the ResultStream
		/// subscribers have run.
		/// </summary>
		private readonly bool _disposeResult;

		[Inject]
		private readonly DorriZa.WindowManager _windowManager = null;

		[Inject]
		private readonly DorriZa.WindowStack _windowStack = null;

		[Inject]
		private readonly IMgInputManager _inputManager = null;

		/// <summary>
		/// _isCreated guards DestroyUi. _isVisible decides between push and move-to-top and whether
		/// Dispose must unstack the window. _isClosed completes the hide stream once, and
		/// _hasDisposed keeps Close from disposing twice.
		/// </summary>
		private bool _isCreated;
		private bool _isVisible;
		private bool _isClosed;
		private bool _hasDisposed;

		private UiWindow _view;
		private Draw2dController _draw2dController;
		private ITextureDrawingProvider _textureDrawingProvider;

		public IObservableRx<Texture2D> ResultStream
		{
			get { return _resultStream; }
		}

		public UiWindow UiView
		{
			get { return _view; }
		}

		/// <summary>
		/// Usable only while _view exists, that is, between CreateUi and DestroyUi.
		/// </summary>
		private IMgControl RootControl
		{
			get { return _view.Root; }
		}

		private DorriZa.IWindow View
		{
			get { return _view; }
		}

		public ImageAnnotationsController(
			ImageDrawingProvider.Factory textureDrawingProviderFactory,
			Draw2dController.Factory draw2dControllerFactory,
			UiWindow.Factory viewFactory,
			bool closePopupOnResult,
			bool disposeResult)
		{
			_textureDrawingProviderFactory = textureDrawingProviderFactory;
			_draw2dControllerFactory = draw2dControllerFactory;
			_viewFactory = viewFactory;
			_closePopupOnResult = closePopupOnResult;
			_disposeResult = disposeResult;
		}

		/// <summary>
		/// Zenject calls this after injecting the fields above, so _inputManager is already set.
		/// The root is focused and then deactivated, so the popup stays hidden until Show.
		/// </summary>
		[Inject]
		public virtual void InitializeWindow()
		{
			_isCreated = true;
			CreateUi();
			_inputManager.SetFocus(RootControl);
			RootControl.gameObject.SetActive(false);
		}

		/// <summary>
		/// Teardown runs in a fixed order: the draw controller and provider first, then the window
		/// leaves the stack if it is shown, then the UI, then the base class. A second call fails
		/// the assertion.
		/// </summary>
		public override void Dispose()
		{
			RemoveTextureDrawHandler();
			_textureDrawingProvider?.Dispose();

			Assert.That(!_hasDisposed);
			_hasDisposed = true;
			if (_isVisible)
			{
				_isVisible = false;
				_windowStack.RemoveWindow(View);
			}
			if (_isCreated)
			{
				DestroyUi();
			}
			base.Dispose();
		}

		/// <summary>
		/// The first call activates the UI and pushes it onto the stack. Later calls made while it
		/// is visible only raise it to the top. Both paths invalidate the layout.
		/// </summary>
		public void Show()
		{
			if (!_isVisible)
			{
				_isVisible = true;
				ShowUi(_isVisible);

				_windowStack.PushWindow(View);
				_windowManager.InvalidateLayout();
			}
			else
			{
				_windowStack.MoveToTop(View);
				_windowManager.InvalidateLayout();
			}
		}

		/// <summary>
		/// Mirrors Show, but the hide event fires whether or not the window was visible.
		/// </summary>
		public void Hide()
		{
			if (_isVisible)
			{
				_isVisible = false;
				ShowUi(_isVisible);

				_windowStack.RemoveWindow(View);
				_windowManager.InvalidateLayout();
			}
			else
			{
				 _windowManager.InvalidateLayout();
			}

			_hideStream.OnNext(Unit.Default);
		}

		/// <summary>
		/// Repeat calls are tolerated: the hide stream completes only on the first call and Dispose
		/// runs only if nothing disposed earlier, but the close event fires on every call.
		/// </summary>
		public void Close()
		{
			Hide();

			if (!_isClosed)
			{
				_isClosed = true;
				_hideStream.OnCompleted();
			}

			_closeStream.OnNext(Unit.Default);

			if (!_hasDisposed)
			{
				Dispose();
			}
		}

		/// <summary>
		/// A texture that is not CPU readable is swapped for null. That hides the raw image and
		/// gives the new Draw2dController no texture. The previous controller is disposed first, so
		/// only one exists at a time.
		/// </summary>
		public void SetAnnotationsImage(Texture2D texture)
		{
			Texture2D newTex = texture;
			if (!newTex.isReadable)
			{
				newTex = null;
			}
			_view.SetTexture2D(newTex);
			RemoveTextureDrawHandler();
			CreateNewTextureDrawHandler(newTex);
		}

		/// <summary>
		/// The provider is built from the view, so it has to come after view creation. The button
		/// subscriptions are added to this collector.
		/// </summary>
		private void CreateUi()
		{
			_view = _viewFactory.Create();
			_textureDrawingProvider = _textureDrawingProviderFactory.Create(_view);

			_view.BackButton.Events.ControlPress.Subscribe(_ => OnAnnotationBackPressed()).AddTo(this);
			_view.NextButton.Events.ControlPress.Subscribe(_ => OnNextButtonClick()).AddTo(this);
		}

		private void DestroyUi()
		{
			 UnityEngine.Object.Destroy(_view.Root.gameObject);

			_view?.Dispose();
			_view = null;
		}

		/// <summary>
		/// Also resets the main panel scale to 1 on every show or hide.
		/// </summary>
		private void ShowUi(bool show)
		{
			RootControl.gameObject.SetActive(show);
			_view.MainPanel.localScale = Vector3.one;
		}

		/// <summary>
		/// Reads the composed image from the current Draw2dController, which exists only after
		/// SetAnnotationsImage has run.
		/// </summary>
		private void OnNextButtonClick()
		{
			var finalImage = _draw2dController.GetFinalImage();
			_resultStream.OnNext(finalImage);

			if (_disposeResult)
			{
				Object.Destroy(finalImage);
			}

			if (_closePopupOnResult)
			{
				Close();
			}
		}

		/// <summary>
		/// Null on ResultStream means the user backed out. When the popup closes, the drawing
		/// controller and the displayed texture are cleared before Close tears the UI down.
		/// </summary>
		private void OnAnnotationBackPressed()
		{
			_resultStream.OnNext(null);

			if (_closePopupOnResult)
			{
				RemoveTextureDrawHandler();
				_view.SetTexture2D(null);
				Close();
			}
		}

		private void CreateNewTextureDrawHandler(Texture2D texture)
		{
			_draw2dController = _draw2dControllerFactory.Create(_textureDrawingProvider);
			_draw2dController.SetTexture(texture);
		}

		/// <summary>
		/// A null controller is skipped, so Dispose, Back and SetAnnotationsImage can all call
		/// this.
		/// </summary>
		private void RemoveTextureDrawHandler()
		{
			if (_draw2dController != null)
			{
				_draw2dController.Dispose();
				_draw2dController = null;
			}
		}

		/// <summary>
		/// View for the popup. PopulateView fills its tagged control properties, and it owns the
		/// zoom that sizes DrawingPanel as image size times zoom factor.
		/// </summary>
		public class UiWindow:WindowBase,System.IDisposable
		{
			/// <summary>
			/// Zoom is a multiplier on the image's pixel size: at 1 the panel has one unit per
			/// pixel, and at 5 it is five times larger. Each wheel notch changes it by 0.05.
			/// </summary>
			private const float ZoomDelta = 0.05f;
			private const float MinZoomValue = 1f;
			private const float MaxZoomValue = 5f;

			private readonly MgColorButton.Factory _colorButtonFactory;
			private readonly ScrollPanelTouchPanAndZoomHandler.Factory _panZoomHandlerFactory;

			/// <summary>
			/// Current zoom. OnZoomValueChanged copies every change to ZoomInOutSlider.
			/// </summary>
			private readonly ReactiveProperty<float> _zoom = new ReactiveProperty<float>();
			private readonly MgColorButton _colorButton;
			private readonly ScrollPanelTouchPanAndZoomHandler _panZoomHandler;

			/// <summary>
			/// Pixel size of the last texture passed to SetTexture2D. It stays zero until then,
			/// which gives the drawing panel zero size.
			/// </summary>
			private Vector2 _originalSize;
			/// <summary>
			/// DrawingPanel layout captured at construction, used as the base every time the zoom
			/// is applied.
			/// </summary>
			private RectLocals _drawingPanelLocals;

			private IMgRawImage _imageLayer;
			
			/// <summary>
			/// PopulateView must run first, because every later step reads the tagged properties it
			/// fills.
			/// </summary>
			public UiWindow(ModestTree.Util.IUiFactory imageAnnotationsUiFactory, MgColorButton.Factory colorButtonFactory, ScrollPanelTouchPanAndZoomHandler.Factory panZoomHandlerFactory)
			{
				_panZoomHandlerFactory = panZoomHandlerFactory;
				var view = imageAnnotationsUiFactory.Create();
				view.PopulateView(this);
				_colorButtonFactory = colorButtonFactory;
				// The colour button wraps the tagged ChangeColorButton, and a press on the
				// placeholder opens its picker.
				_colorButton = _colorButtonFactory.Create(ChangeColorButton, MgColorButton.ColorPickerType.Type3);
				_colorButton.ColorPickerWindowHeight = 680;
				_colorButton.ColorPickerWindowWidth = 600;
				
				_drawingPanelLocals = DrawingPanel.RectTransform.GetLocals();

				ScrollPanel.HorizontalEdge = MgScrollPanelHorizontalEdge.Center;
				ScrollPanel.VerticalEdge = MgScrollPanelVerticalEdge.Center;
				
				ChangeColorButtonPlaceholder.Events.ControlPress.Subscribe(_ => OnChangeColorButtonClicked()).AddTo(this);
				
				_zoom.ChangedStream.Subscribe(OnZoomValueChanged).AddTo(this);

				ZoomInOutSlider.MinValue = MinZoomValue;
				ZoomInOutSlider.MaxValue = MaxZoomValue;
				
				DeselectAllToggles();
				FreeDrawToggle.IsOn = true;

				ImageAnnotations.RectTransform.FillToParent();

				// The pan-and-zoom handler reports zoom through ZoomIncrement, so touch zoom goes
				// through the same clamp as the other zoom paths.
				_panZoomHandler = _panZoomHandlerFactory.Create(ScrollPanel, DrawingPanel, ZoomIncrement);
				SetColorsForButtons();
			}

			[UiTag("ImageAnnotationsPopup")]
			public IMgControl Root { get; private set; }
			
			[UiTag("ImageAnnotations")]
			public IMgControl ImageAnnotations { get; private set; }

			[UiTag("RawImage")]
			public IMgControl RawImageControl { get; private set; }
			
			/// <summary>
			/// Uses the same tag as RawImageControl, so one object is seen both as a control and as
			/// an image.
			/// </summary>
			[UiTag("RawImage")]
			public IMgImage RawImage { get; private set; }

			[UiTag("DrawingLayer")]
			public IMgControl DrawingPanel { get; private set; }

			[UiTag("ScrollPanelLayers")]
			public IMgScrollPanel ScrollPanel { get; private set; }

			[UiTag("RectangleToggle")]
			public IMgToggle RectangleToggle { get; private set; }
			
			[UiTag("EllipseToggle")]
			public IMgToggle EllipseToggle { get; private set; }
			
			[UiTag("ArrowToggle")]
			public IMgToggle ArrowToggle { get; private set; }
			
			[UiTag("FreeDrawToggle")]
			public IMgToggle FreeDrawToggle { get; private set; }
			
			[UiTag("ZoomInOutToggle")] 
			public IMgToggle ZoomInOutToggle { get; private set; }
			
			[UiTag("ZoomInOutPanel")] 
			public IMgControl ZoomInOutPanel { get; private set; }
			
			[UiTag("ZoomInOutSlider")]
			public IMgSlider ZoomInOutSlider { get; private set; }
			
			[UiTag("LineThicknessToggle")] 
			public IMgToggle LineThicknessToggle { get; private set; }
			
			[UiTag("LineThicknessPanel")] 
			public IMgControl LineThicknessPanel { get; private set; }
			
			[UiTag("LineThicknessSlider")] 
			public IMgSlider LineThicknessSlider { get; private set; }
			
			[UiTag("ChangeColorButtonPlaceholder")]
			public IMgButton ChangeColorButtonPlaceholder { get; set; }
			
			[UiTag("ChangeColorButton")]
			public IMgButton ChangeColorButton { get; set; }
			
			public MgColorButton ColorButton
			{
				get { return _colorButton; }
			}
			
			[UiTag("UndoButton")]
			public IMgButton UndoButton { get; private set; }
			
			[UiTag("RedoButton")]
			public IMgButton RedoButton { get; private set; }
			
			[UiTag("DeleteButton")]
			public IMgButton DeleteButton { get; private set; }
			
			[UiTag("BackButton")]
			public IMgButton BackButton { get; private set; }
			
			[UiTag("NextButton")]
			public IMgButton NextButton { get; private set; }
			
			[UiTag("CheckColors")]
			public ColorBlock CheckColors { get; private set; }
			
			[UiTag("UncheckColors")]
			public ColorBlock UncheckColors { get; private set; }
			
			public override RectTransform MainPanel
			{
				get { return Root.RectTransform; }
			}

			public override string Title
			{
				get { return "Image Annotations"; }
			}

			public override string Id
			{
				get { return "ImageAnnotations"; }
			}

			/// <summary>
			/// Created lazily on first read. ResetZoom reads the backing field directly, so this
			/// getter must have been read before ResetZoom is called.
			/// </summary>
			public IMgRawImage ImageLayer
			{
				get
				{
					if (_imageLayer == null)
					{
						CreateNewImageLayer();
					}
					return _imageLayer;
				}
			}

			public class Factory:PlaceholderFactory<UiWindow>
			{
				
			}

			/// <summary>
			/// Destroys the root only if it still exists, then disposes the pan-zoom handler, then
			/// the base class.
			/// </summary>
			public override void Dispose()
			{
				if (Root != null && Root.gameObject != null)
				{
					UnityEngine.Object.Destroy(Root.gameObject);
				}
				_panZoomHandler.Dispose();
				base.Dispose();
			}

			/// <summary>
			/// Null hides the raw image and leaves the zoom unchanged. Otherwise zoom starts at the
			/// letterbox scale for the viewport, which SetImagePanelZoom clamps into 1..5, and the
			/// whole texture becomes a sprite with a centred pivot.
			/// </summary>
			public void SetTexture2D(Texture2D texture)
			{
				RawImageControl.gameObject.SetActive(texture != null);

				if (texture == null)
				{
					return;
				}
				var imageSize = new Vector2(texture.width, texture.height);
				_originalSize = imageSize;

				var zoomScale = ScrollPanel.Viewport.rect.size.GetBestFitLetterboxScale(imageSize);

				_zoom.Value = zoomScale;

				RawImage.Sprite = Sprite.Create(texture, new Rect(Vector2.zero, imageSize), Vector2.one / 2);

				SetImagePanelZoom();
			}

			/// <summary>
			/// Fits with the envelope scale instead of the letterbox scale, then scrolls to
			/// normalized position (1, 1).
			/// </summary>
			public void ResetZoom()
			{
				var imageSize = new Vector2(_imageLayer.Texture.width, _imageLayer.Texture.height);
				var space = ScrollPanel.Viewport.rect.size;

				_zoom.Value = ModestTree.UnityExtensionMethods.GetBestFitEnvelopeScale(space, imageSize);

				SetImagePanelZoom();

				ScrollPanel.HorizontalNormalizedPosition = 1;
				ScrollPanel.VerticalNormalizedPosition = 1;
			}

			/// <summary>
			/// Only Ctrl plus the wheel zooms, and only if no other handler has used the event. A
			/// positive y zooms in by 0.05; anything else zooms out.
			/// </summary>
			public void OnMouseWheel(IMgScrollArgs args)
			{
				if (args.IsUsed || !args.IsControlDown)
				{
					return;
				}

				args.Use();

				if (args.ScrollDelta.y > 0)
				{
					ZoomInAndResize();
				}
				else
				{
					ZoomOutAndResize();
				}
			}

			/// <summary>
			/// Acts only while the slider's ModifiedStream holds true.
			/// </summary>
			public void OnZoomSliderValueChanged(float value)
			{
				if (ZoomInOutSlider.ModifiedStream.Value)
				{
					_zoom.Value = value;
					SetImagePanelZoom();
				}
			}

			public void ZoomInAndResize()
			{
				_zoom.Value += ZoomDelta;
				SetImagePanelZoom();
			}

			public void ZoomOutAndResize()
			{
				_zoom.Value -= ZoomDelta;
				SetImagePanelZoom();
			}

			/// <summary>
			/// Example: zoom 4.98 plus 0.05 is clamped to 5, so an 800x600 image gives a centred
			/// 4000x3000 panel. The scroll position is saved and restored around the resize so the
			/// view keeps its relative place. Writing the clamped value back also moves the slider.
			/// </summary>
			public void SetImagePanelZoom()
			{
				_zoom.Value = Mathf.Clamp(_zoom.Value, MinZoomValue, MaxZoomValue);

				var size = _originalSize * _zoom.Value;
				var panelLocals = _drawingPanelLocals;
				panelLocals.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, size.x);
				panelLocals.SetRect(VertAnchor.Middle, VertEdge.Middle, 0, size.y);

				var normPos = ScrollPanel.NormalizedPosition;
				DrawingPanel.RectTransform.SetLocals(panelLocals);
				ScrollPanel.NormalizedPosition = normPos;
			}

			/// <summary>
			/// Turns off all six toggles and closes both option panels.
			/// </summary>
			public void DeselectAllToggles()
			{
				RectangleToggle.IsOn = false;
				EllipseToggle.IsOn = false;
				ArrowToggle.IsOn = false;
				FreeDrawToggle.IsOn = false;
				ZoomInOutToggle.IsOn = false;
				LineThicknessToggle.IsOn = false;
				SetZoomAndLineThicknessPanelsStates(false);
			}

			public void SetZoomAndLineThicknessPanelsStates(bool value)
			{
				ZoomInOutPanel.gameObject.SetActive(value);
				LineThicknessPanel.gameObject.SetActive(value);
			}

			/// <summary>
			/// Each toggle must be an MgToggle, or the cast throws.
			/// </summary>
			private void SetColorsForButtons()
			{
				IEnumerable<IMgToggle> toggles = new IMgToggle[]
				{
					RectangleToggle, EllipseToggle, ArrowToggle, FreeDrawToggle, ZoomInOutToggle, LineThicknessToggle
				};
				
				foreach (var toggle in toggles)
				{
					((MgToggle)toggle).CheckColors = CheckColors;
					((MgToggle)toggle).UncheckColors = UncheckColors;
				}
			}

			/// <summary>
			/// Adds a non-raycast MgRawImage with the same parent, layout and scale as RawImage,
			/// one sibling index above it. It therefore draws over the image without catching
			/// pointer hits.
			/// </summary>
			private void CreateNewImageLayer()
			{
				var newGo = new GameObject("ImageLayer");
				var image = newGo.AddComponent<MgRawImage>();
				image.raycastTarget = false;

				var imageRectTransform = image.RectTransform;
				imageRectTransform.SetParent(RawImage.transform.parent);
				imageRectTransform.SetLocals(RawImage.RectTransform.GetLocals());
				imageRectTransform.localScale = RawImage.RectTransform.localScale;
				imageRectTransform.SetSiblingIndex(RawImage.transform.GetSiblingIndex() + 1);
				_imageLayer = image;
			}

			private void ZoomIncrement(float increment)
			{
				_zoom.Value += increment;
				SetImagePanelZoom();
			}

			private void OnZoomValueChanged(float value)
			{
				ZoomInOutSlider.Value = value;
			}

			private void OnChangeColorButtonClicked()
			{
				_colorButton.ShowColorPicker();
			}
		}

		public class Factory:PlaceholderFactory<bool, bool, ImageAnnotationsController>
		{

		}
	}
}
