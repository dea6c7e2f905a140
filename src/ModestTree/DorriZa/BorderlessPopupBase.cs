/*
 * Base for popup windows without a frame: subclasses build and tear down their view through
 * CreateUi and DestroyUi, while this class tracks created, visible and closed state and keeps the
 * window stack and layout in step. Zenject fills the injected fields and then runs
 * InitializeWindow, which builds the view and leaves it hidden. Show and Hide push, reorder or
 * remove the window on the stack. Close hides the window, finishes the hide stream, raises the
 * close stream and disposes. At most one toast at a time is shown over the view.
 */
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.DorriZa
{
    public abstract class BorderlessPopupBase<TView> : WindowBase where TView : UiView
    {
        /// <summary>
        /// Toast lifetime in seconds, used when ShowToast gets a null duration.
        /// </summary>
        private const int DefaultToastTime = 4;
        
        [Inject]
        private readonly ToastHandler.Factory _toastFactory;
        [Inject]
        private readonly WindowManager _windowManager;
        [Inject]
        private readonly WindowStack _windowStack;
        protected TView _view;

        private bool _isCreated;
        private bool _isVisible;
        private bool _isClosed;
        
        private readonly Subject _closeStream = new();
        private readonly Subject _hideStream = new();
        private ToastHandler _currentToast;

        public IObservableRx<Unit> ClosedStream => _closeStream;
        public IObservableRx<Unit> HideStream => _hideStream;

        protected abstract TView CreateUi();
        
        protected abstract void DestroyUi(TView view);

        /// <summary>
        /// Runs after field injection, so the stack and manager are set before Hide uses them, and
        /// the Initialize hook sees an already built view.
        /// </summary>
        [Inject]
        public void InitializeWindow()
        {
            _isCreated = true;
            
            _view = CreateUi();

            Initialize();
            
            // Default to hide after creation
            Hide();
        }

        public override void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            
            // Only a visible window sits on the stack, so removal is skipped otherwise.
            if (_isVisible)
            {
                _isVisible = false;
                _windowStack.RemoveWindow(this);
            }
            
            if (_isCreated)
            {
                DestroyUi(_view);
                _view = null;
            }
            
            _currentToast?.Dispose();
            
            base.Dispose();
        }
        
        public void Show()
        {
            // A second Show does not push again; it moves the window to the top of the stack
            // instead.
            if (!_isVisible)
            {
                _isVisible = true;
                _windowStack.PushWindow(this);
                _windowManager.InvalidateLayout();
            }
            else
            {
                _windowStack.MoveToTop(this);
                _windowManager.InvalidateLayout();
            }
            _view.gameObject.SetActive(_isVisible);            
        }

        public void Hide()
        {
            // Layout is invalidated and the hide stream emits even when the window is already
            // hidden, as on the first call from InitializeWindow.
            if (_isVisible)
            {
                _isVisible = false;
                _windowStack.RemoveWindow(this);
                _windowManager.InvalidateLayout();
            }
            else
            {
                _windowManager.InvalidateLayout();
            }
                
            _view.gameObject.SetActive(_isVisible);
            
            _hideStream.OnNext(Unit.Default);
        }

        public void Close()
        {
            if (_isDisposed)
            {
                return;
            }
            
            Hide();
            
            // Keeps the hide stream from being completed twice.
            if (!_isClosed)
            {
                _isClosed = true;
                _hideStream.OnCompleted();
            }
            
            // Let users clean up bindings for this instance
            _closeStream.OnNext(Unit.Default);

            if (!_isDisposed)
            {
                Dispose();
            }
        }

        protected virtual void Initialize()
        {
        }

        protected void ShowErrorToast(string title, string text)
        {
            ShowToast(title, text, null, ToastHandler.Types.Error);
        }
        
        protected void ShowSuccessToast(string title, string text)
        {
            ShowToast(title, text, null, ToastHandler.Types.Success);
        }

        protected void ShowToast(string title, string text, float? duration, ToastHandler.Types type)
        {
            // Disposing the previous toast first keeps at most one toast per popup; for example,
            // ShowErrorToast passes null, so its toast lasts 4 seconds.
            _currentToast?.Dispose();
            _currentToast = _toastFactory.Create(new ToastHandler.Factory.Args
            {
                Parent = _view.RectTransform,
                ToastDurationSeconds = duration ?? DefaultToastTime,
                Type = type,
                ToastTitle = title,
                ToastMessage = text
            });
        }
    }
}
