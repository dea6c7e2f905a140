/*
 * Shows a panel whose take-picture button converts the camera's current target texture into a
 * Texture2D and publishes it through ScreenshotCaptured, while the back button publishes
 * BackPressed. Construct, run by injection, builds the view under the given parent before any
 * other call can use it. Show and Hide switch the root object and keep IsVisible in step. What
 * happens to a captured texture is left to the subscribers.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class PlayerUiCommentScreenshotScreen : DisposableCollectorBase
	{
		private readonly Subject<Unit> _backPressed = new Subject<Unit>();
		private readonly Subject<Texture2D> _screenshotCaptured = new Subject<Texture2D>();

		private readonly IMtCamera _camera;
		private readonly IUiFactory _uiFactory;
		private readonly Transform _parent;

		private View _view;
		/// <summary>
		/// Only Show and Hide set this flag, so it starts false whatever the root's initial active
		/// state is.
		/// </summary>
		private bool _isVisible;

		public bool IsVisible
		{
			get { return _isVisible; }
		}

		public IObservableRx<Unit> BackPressed
		{
			get { return _backPressed; }
		}

		public IObservableRx<Texture2D> ScreenshotCaptured
		{
			get { return _screenshotCaptured; }
		}

		public PlayerUiCommentScreenshotScreen(
			IMtCamera camera, IUiFactory uiFactory, Transform parent)
		{
			_camera = camera;
			_uiFactory = uiFactory;
			_parent = parent;
		}

		[Inject]
		public void Construct()
		{
			_view = _uiFactory.Create(_parent).CreateView<View>();
			_view.Root.RectTransform.FillToParent();

			_view.TakePictureButton.Events.ControlPress
				.Subscribe(OnTakePictureButtonPressed)
				.AddTo(this);

			_view.BackButton.Events.ControlPress
				.Subscribe(OnBackButtonPressed)
				.AddTo(this);
		}

		public void Show()
		{
			_isVisible = true;
			_view.Root.gameObject.SetActive(true);
		}

		public void Hide()
		{
			_isVisible = false;
			_view.Root.gameObject.SetActive(false);
		}

		private void OnTakePictureButtonPressed(IMgControlPressArgs args)
		{
			// Each press converts the render target at that moment and hands the result to every
			// subscriber.
			var texture = _camera.TargetTexture.ConvertRenderTextureToTexture2d();
			_screenshotCaptured.OnNext(texture);
		}

		private void OnBackButtonPressed(IMgControlPressArgs args)
		{
			_backPressed.OnNext();
		}

		public class View
		{
			[UiTagRegistry]
			public IUiRegistry Registry { get; private set; }

			[UiTagRoot]
			public IMgControl Root { get; private set; }

			[UiTag("TakePictureButton")]
			public IMgButton TakePictureButton { get; private set; }

			[UiTag("BackButton")]
			public IMgButton BackButton { get; private set; }
		}

		public class Factory : PlaceholderFactory<Transform, PlayerUiCommentScreenshotScreen>
		{
		}
	}
}
