/*
 * Builds and runs a lesson screen inside a given root RectTransform. Construct spawns the panel,
 * stretches it to the root, fixes the lesson list to six rows, starts it hidden and registers with
 * the controller. A listener on the root's game object re-fits the splash background whenever the
 * root's dimensions change. ShowToast keeps at most one toast alive on the panel. Dispose undoes
 * these steps, tearing down the toast first, then the registration, listener and panel.
 */
using ModestTree.Frontend;
using ModestTree.DorriZa;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLessonView : DisposableCollectorBase
    {
        /// <summary>
        /// Gets this view in Construct and releases it in Dispose.
        /// </summary>
        private readonly AnonymousLessonController _controller;
        private readonly ToastHandler.Factory _toastFactory;
        private readonly RectTransform _rootTransform;
        private readonly IUiPrefabFactory _uiFactory;

        private RectTransformChangeListener _changeListener;
        /// <summary>
        /// The one toast currently shown, or null; ShowToast replaces it and Dispose disposes it.
        /// </summary>
        private ToastHandler _activeToast;

        public AnonymousLessonView(
            AnonymousLessonController controller,
            ToastHandler.Factory toastFactory,
            RectTransform rootTransform,
            IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _toastFactory = toastFactory;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        public AnonymousLessonsScreenView Panel { get; private set; }

        /// <summary>
        /// Zenject calls this after the constructor, so Panel is null until it runs and Show, Hide
        /// or ShowToast would throw before then.
        /// </summary>
        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<AnonymousLessonsScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            // The listener is added to the root's game object, so resizing the root re-runs
            // CenterBackgroundImage on this view.
            _changeListener = _rootTransform.gameObject.AddComponent<RectTransformChangeListener>();
            _changeListener.RectTransformDimensionsChange += CenterBackgroundImage;

            Panel.LessonList.FixedRowCount = 6;

            // Hidden before registering, so the controller first receives an inactive panel.
            Hide();
            _controller.RegisterView(this);

            // Fits the background once now instead of waiting for a dimension change.
            CenterBackgroundImage();
        }

        public override void Dispose()
        {
            // The toast is parented under Panel.Root, which is destroyed below, so it is disposed
            // first.
            if (_activeToast != null)
            {
                _activeToast.Dispose();
                _activeToast = null;
            }

            _controller.UnregisterView(this);

            // The listener stays on the root's game object, so the handler must be removed to stop
            // callbacks into this disposed view.
            _changeListener.RectTransformDimensionsChange -= CenterBackgroundImage;

            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
                // Clearing Panel makes CenterBackgroundImage return early if it is still called.
                Panel = null;
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        public void ShowToast(ToastHandler.Types type, string title, string message, float duration)
        {
            // Disposes any earlier toast so at most one exists.
            if (_activeToast != null)
            {
                _activeToast.Dispose();
                _activeToast = null;
            }

            var args = new ToastHandler.Factory.Args
            {
                Parent = Panel.Root.RectTransform,
                Type = type,
                ToastTitle = title,
                ToastMessage = message,
                ToastDurationSeconds = duration
            };

            _activeToast = _toastFactory.Create(args);
        }

        private void CenterBackgroundImage()
        {
            // Panel may be null after Dispose; a missing sprite also skips the fit.
            var backgroundImage = Panel?.SplashBackgroundImage;

            if (backgroundImage == null || backgroundImage.Sprite == null)
            {
                return;
            }

            // The texture's pixel size gives the aspect ratio that the fit is based on.
            var backgroundSize = new Vector2(
                backgroundImage.Sprite.texture.width,
                backgroundImage.Sprite.texture.height);
            var newSize = Panel.Root.RectTransform.rect.size.GetBestFitEnvelopeSize(backgroundSize);

            // Width and height are set separately, both with Middle anchors and a zero inset.
            backgroundImage.RectTransform.SetRect(HorzAnchor.Middle, HorzEdge.Right, 0f, newSize.x);
            backgroundImage.RectTransform.SetRect(VertAnchor.Middle, VertEdge.Bottom, 0f, newSize.y);
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument becomes the root the panel spawns under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AnonymousLessonView>
        {
        }
    }
}
