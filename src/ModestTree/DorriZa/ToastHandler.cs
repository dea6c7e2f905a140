/*
 * Shows one toast notification built from a prefab under a given parent and later removes it.
 * Initialize picks the colours and icon by toast type, toggles the optional icon, close button,
 * message and click-to-close, and may start a timed close. Timed closes, the close button and
 * panel clicks all run FadeOutAndClose through the AsyncProcessor, which lowers the canvas alpha
 * each frame and then calls CloseInternal. CloseInternal is the single teardown path: it drops
 * subscriptions, destroys the view and cancels the token that pending waits and fades observe.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
	public class ToastHandler : IDisposable
	{
		private readonly IUiPrefabFactory _toastUiFactory;
		private readonly AsyncProcessor _asyncProcessor;
		private readonly Settings _settings;
		private readonly Factory.Args _args;

		private ToastView _view;
		private bool _isFadingOut;
		private bool _isClosed;

		private readonly DisposeGroup _disposables = new();
		private CancellationTokenSource _handlerCts = new();

		public enum Types
		{
			None, Info, Success, Warning, Error, Failure,
			/// <summary>
			/// Alert, INFO and Note are aliases with the same values as Warning and Info, so they
			/// share those settings.
			/// </summary>
			Alert = Warning, INFO = Info, Note = Info
		}

		public ToastHandler(IUiPrefabFactory toastUiFactory, AsyncProcessor asyncProcessor, Settings settings, Factory.Args args)
		{
			_toastUiFactory = toastUiFactory;
			_asyncProcessor = asyncProcessor;
			_settings = settings;
			_args = args;
		}
		
		[Inject]
		public void Initialize()
		{
			_view = _toastUiFactory.Create<ToastView>(_args.Parent);

			TypeSettings typeSettings = null;
			switch (_args.Type)
			{
				case Types.Info:    typeSettings = _settings.InfoSettings; break;
				case Types.Success: typeSettings = _settings.SuccessSettings; break;
				case Types.Warning: typeSettings = _settings.WarningSettings; break;
				// Failure has no settings of its own and uses the error look; None falls to the
				// default case and throws.
				case Types.Failure:
				case Types.Error:   typeSettings = _settings.ErrorSettings; break;
				default: throw new InvalidOperationException($"Type icon '{_args.Type}' unhandled");
			}

			// Setup required
			_view.Root.RectTransform.anchoredPosition = _args.AnchoredPosition;

			// Setup Optional - icon panel shared between button icon and toast icon
			_view.IconPanel.gameObject.SetActive(_args.IncludeTypeSymbol);
			if (_args.IncludeTypeSymbol)
			{
				_view.IconImage.sprite = typeSettings.Icon;
			}
			_view.TitleText.Text = _args.ToastTitle;

			// Setup Optional - Close Button
			_view.CloseButton.gameObject.SetActive(_args.IncludeCloseButton);
			if (_args.IncludeCloseButton)
			{
				_view.CloseButton.Events.ControlPress
					.Subscribe(OnCloseButtonPressed).AddTo(_disposables);
			}

			// Setup optional - message text
			_view.MessageText.gameObject.SetActive(_args.ToastMessage != null);
			if (_args.ToastMessage != null)
			{
				_view.MessageText.Text = _args.ToastMessage;
			}

			// Setup Optional - Background Color
			_view.BackgroundFill.Color = typeSettings.BackgroundColor;
			_view.BackgroundBorder.Color = typeSettings.BorderColor;

			// Setup Optional - Panel Close on Click
			if (_args.PanelCloseOnClick)
            {
				_view.Root.Events.PointerClick.Subscribe(OnClickBlockerPressed).AddTo(_disposables);
            }

			// Start fade after wait delay automatically, if set
			if (_args.ToastDurationSeconds != -1)
			{
				// Dispose toast after duration
				_asyncProcessor.Process(CloseToastDelayed(_handlerCts.Token));
			}
		}

		public void Dispose()
		{
			if (!_isClosed)
			{
				CloseInternal();
			}
			
		}

		public void Close(bool skipFade = false)
		{
			if (_isClosed)
			{
				return;
			}

			// With skipFade the toast closes at once; otherwise it waits its full duration again
			// before fading, as in the timed close.
			if (skipFade)
			{
				CloseInternal();
				return;
			}

			// Close after duration with fade
			_asyncProcessor.Process(CloseToastDelayed(_handlerCts.Token));
		}

		private async Task CloseToastDelayed(CancellationToken token)
		{
			if (_isClosed)
			{
				return;
			}

			// Initialize skips this path when the duration is -1. Zero or other negative values
			// skip the wait and fade at once; the default of 3 waits 3 s and then fades for 0.5 s.
			if (_args.ToastDurationSeconds > 0)
			{
				await Task.Delay(TimeSpan.FromSeconds(_args.ToastDurationSeconds), token);
			}

			await FadeOutAndClose(token);
		}

		private async Task FadeOutAndClose(CancellationToken token)
		{
			// Stops two fades from running together, for example a button press during a timed
			// fade.
			if (_isFadingOut)
			{
				return;
			}

			_isFadingOut = true;

			try
			{
				var closingTime = TimeSpan.FromSeconds(_args.ClosingFadeDurationSeconds);
				var closingStart = DateTime.Now;
				var closingEnd = closingStart + closingTime;

				// Closing
				while (DateTime.Now < closingEnd)
				{
					// Cancellation from CloseInternal ends the loop with an exception, so
					// OnDismissed and a second CloseInternal are skipped, while the finally block
					// still clears the flag.
					token.ThrowIfCancellationRequested();
					var closingAge = DateTime.Now - closingStart;
					// Alpha falls linearly from 1 to 0: with a 0.5 s fade, 0.25 s in gives 1 - 0.5
					// = 0.5. Time is read from DateTime.Now, so the fade follows wall-clock time
					// rather than Unity frame time.
					var newAlpha = 1 - Mathf.Clamp01((float) (closingAge / closingTime));
					_view.CanvasGroup.alpha = newAlpha;
					await Awaiters.NextFrame;
				}

				// OnDismissed runs only after a completed fade, not when Dispose or Close(true)
				// tear the toast down directly.
				_args.OnDismissed?.Invoke();
				CloseInternal();
			}
			finally
			{
				_isFadingOut = false;
			}
		}

		private void OnCloseButtonPressed(IMgControlPressArgs args)
		{
			_asyncProcessor.Process(FadeOutAndClose(_handlerCts.Token));
		}

		private void OnClickBlockerPressed(IMgPointerClickArgs args)
		{
			_asyncProcessor.Process(FadeOutAndClose(_handlerCts.Token));
		}

		private void CloseInternal()
		{
			_isClosed = true;

			_disposables.Flush();
			
			if (_view != null)
			{
				UnityEngine.Object.Destroy(_view.Root.gameObject);
				_view = null;
			}

			if (_handlerCts != null)
			{
				_handlerCts.CancelAndDispose();
				_handlerCts = null;
			}
		}
		
		[Serializable]
		public class TypeSettings
		{
			public Sprite Icon;
			public Color BackgroundColor;
			public Color BorderColor;
		}

		[Serializable]
		public class Settings
		{
			public TypeSettings InfoSettings;
			public TypeSettings SuccessSettings;
			public TypeSettings WarningSettings;
			public TypeSettings ErrorSettings;
		}

		public class Factory : PlaceholderFactory<Factory.Args, ToastHandler>
		{
			public class Args
			{
				public RectTransform Parent;
				public Types Type;

				public bool IncludeTypeSymbol = true;
				public bool IncludeCloseButton = true;
				public bool PanelCloseOnClick = true;

				/// <summary>
				/// Seconds before the fade starts; -1 keeps the toast until it is closed by hand.
				/// </summary>
				public float ToastDurationSeconds = 3f;
                public float ClosingFadeDurationSeconds = 0.5f;

                public string ToastTitle;
				public string ToastMessage;
				public Action OnDismissed;

				public Vector2 AnchoredPosition = new(0, -12);
			}
		}
	}
}
