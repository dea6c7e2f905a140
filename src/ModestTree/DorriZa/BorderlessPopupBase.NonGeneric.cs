/*
 * Base for stacked popup windows with no border. After injection it builds the UI, gives the root
 * control input focus and starts it inactive. Show pushes the view onto the window stack, or
 * raises it if it is already visible. Hide removes it, and both invalidate the window layout.
 * Close hides the popup, completes the hide stream once, emits on the close stream and disposes.
 * Subclasses supply the root control, the view and the create, destroy and show hooks.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public abstract class BorderlessPopupBase : DisposableCollectorBase
    {
        /// <summary>
        /// The close stream emits on every Close call. The hide stream emits on every Hide call and
        /// is completed by the first Close.
        /// </summary>
        private readonly Subject _closeStream = new Subject();
        private readonly Subject _hideStream = new Subject();

        [Inject]
        protected readonly AsyncProcessor _asyncProcessor;
        
        [Inject]
        protected readonly WindowManager _windowManager;

        [Inject]
        protected readonly WindowStack _windowStack;
        
        [Inject]
        protected readonly IMgInputManager _inputManager;

        private bool _isCreated;
        private bool _isVisible;
        private bool _isClosed;
        private bool _hasDisposed;

        protected abstract IMgControl RootControl
        {
            get;
        }

        protected abstract IWindow View
        {
            get;
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
        }
        
        public IObservableRx<Unit> CloseStream
        {
            get { return _closeStream; }
        }

        public IObservableRx<Unit> HideStream
        {
            get { return _hideStream; }
        }

        /// <summary>
        /// As an [Inject] method this runs after the injected fields are filled, so the input
        /// manager is ready. Focus is given to the root before its game object is deactivated, so
        /// the popup stays hidden until Show.
        /// </summary>
        [Inject]
        public virtual void InitializeWindow()
        {
            _isCreated = true;
            CreateUi();

            RootControl.IsFocusable = true;
            _inputManager.SetFocus(RootControl);
            RootControl.gameObject.SetActive(false);
        }

        protected abstract void CreateUi();

        public override void Dispose()
        {
            // Dispose may run only once. Close checks _hasDisposed before calling Dispose, so
            // closing after disposing does not reach this assertion.
            Assert.That(!_hasDisposed);

            _hasDisposed = true;
            
            // A visible view is taken off the window stack before its UI is destroyed. DestroyUi
            // runs only if InitializeWindow has set _isCreated.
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

        protected abstract void DestroyUi();

        /// <summary>
        /// AlignUi runs after Show, so the view is visible and on the stack when it is positioned.
        /// The default AlignUi does nothing.
        /// </summary>
        public void Show(Vector2 position)
        {
            Show();

            AlignUi(position);
        }
        
        public void Show()
        {
            // A repeated Show only moves the view to the top instead of pushing it again, so this
            // class places the view on the stack at most once.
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
                // When the popup is already hidden, only the layout is invalidated, but the hide
                // stream below still emits.
                _windowManager.InvalidateLayout();
            }

            _hideStream.OnNext(Unit.Default);
        }
        
        public void Close()
        {
            // Hiding first takes the view off the stack and emits on the hide stream before that
            // stream is completed. Later Close calls skip the completion but still emit on the
            // close stream.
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

        protected abstract void ShowUi(bool show);

        protected virtual void AlignUi(Vector2 position)
        {
        }
    }
}
