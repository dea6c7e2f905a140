/*
 * Holds a small generic context menu entry and a blocking "Please Wait" window. The window is
 * built from an injected UI factory and registers itself with the TickableManager. While its panel
 * is active in the hierarchy, it cycles the trailing dots of its body text every half second. It
 * also consumes key presses that reach it and stretches its panel over whatever container it is
 * laid out in.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
	/// <summary>
	/// One menu entry: the label to show, an optional enabled flag and the enum value it stands
	/// for.
	/// </summary>
	public class ContextMenuItem<T>  where T : Enum
	{
		public string DisplayName;
		public bool? Enabled;
		public T ResultEnum;

		public ContextMenuItem(string display, bool? enabled, T resultEnum)
		{
			DisplayName = display;
			Enabled = enabled;
			ResultEnum = resultEnum;
		}
	}

	public class PleaseWaitWindow : WindowBase, ITickable
    {
        private readonly List<string> _waitMessages = new()
        {
            "Please Wait",
            "Please Wait.",
            "Please Wait..",
            "Please Wait...",
        };
        
        private readonly WindowManager _windowManager;
        private readonly WindowStack _windowStack;
        private readonly IUiFactory _imageViewerUiFactory;
        private readonly TickableManager _tickableManager;

        private View _view;
        
        private float _timer;
        private const float MessageTickDelay = 0.5f;
		private int _waitMessageIndex;

        public PleaseWaitWindow(
            WindowManager windowManager,
            WindowStack windowStack,
            [Inject(Id = "PleaseWaitWindow")]
            IUiFactory uiFactory,
            TickableManager tickableManager)
        {
            _windowManager = windowManager;
            _windowStack = windowStack;
            _imageViewerUiFactory = uiFactory;
			_tickableManager = tickableManager;
        }

        [Inject]
        void Initialize()
        {
            _view = _imageViewerUiFactory.Create(null).CreateView<View>();

            _view.RootControl.Events.KeyPress.Subscribe(OnKeyPress).AddTo(this);

			// Starting on the last message makes the first change wrap to index 0, so the text
			// begins as "Please Wait..." and shows "Please Wait" after 0.5 seconds.
			_waitMessageIndex = _waitMessages.Count - 1;
			BodyText = _waitMessages[_waitMessageIndex];

			_timer = 0f;
			_tickableManager.Add(this);
        }

        public override void Dispose()
        {
            base.Dispose();

            UnityEngine.Object.Destroy(_view?.RootControl?.gameObject);
			// Removing the window from the TickableManager stops Tick from being called after the
			// view is destroyed.
			_tickableManager?.Remove(this);
        }

        public override RectTransform MainPanel => _view.RootControl.RectTransform;

        /// <summary>
        /// Open means the panel is active in the hierarchy, not merely pushed on the window stack.
        /// </summary>
        public bool IsOpen => MainPanel.gameObject.activeInHierarchy;

        public string BodyText
		{
			get => _view.BodyText.Text;
			set => _view.BodyText.Text = value;
		}

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            MainPanel.SetParent(container, false);
            MainPanel.FillToParent();
        }

        public void Show()
        {
            _windowStack.PushWindow(this);

            _windowManager.InvalidateLayout();
        }

        public void Hide()
        {
            _windowStack.RemoveWindow(this);
            _windowManager.InvalidateLayout();
        }

        public void Close()
        {
            Hide();

            if (!_isDisposed)
            {
                Dispose();
            }
        }

        public void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            _timer += UnityEngine.Time.deltaTime;

            if (_timer < MessageTickDelay)
            {
                // Not time to change the message yet
                return;
            }

            // Change the message
            _timer = 0f;
            // Resetting the timer to zero drops any leftover time; the index steps 0, 1, 2, 3 and
            // then back to 0.
            _waitMessageIndex = (_waitMessageIndex < _waitMessages.Count - 1) ? _waitMessageIndex + 1 : 0;
            BodyText = _waitMessages[_waitMessageIndex];
		}
		
        private void OnKeyPress(IMgKeyPressArgs args)
        {
            // Marks each unused key press as used, so the window swallows keyboard input that
            // reaches it.
            if (args.IsUsed) { return; }

            args.Use();
        }

        public class View
        {
            [UiTagRoot]
            public IMgControl RootControl { get; private set; }

            [UiTag("BodyText")]
            public IMgText BodyText { get; private set; }
        }

        public class Factory : PlaceholderFactory<PleaseWaitWindow>
        {
        }
    }
}
