/*
 * Builds a lesson panel under a given RectTransform, keeps its splash background centred and
 * fitted whenever that root changes size, and shows at most one toast at a time over the panel.
 * Construct creates the panel, adds a size listener to the root's GameObject and subscribes
 * CenterBackgroundImage to it, fixes the lesson list's rows, hides the panel and registers with
 * the controller. Dispose undoes this in turn: it drops any toast, unregisters, unsubscribes from
 * the listener and destroys the panel, setting Panel to null.
 */
using System;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLessonView : DisposableCollectorBase
    {
        private readonly AnonymousLessonController _controller;
        private readonly ToastHandler.Factory _toastFactory;
        private readonly RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;
        /// <summary>
        /// Added to the root in Construct; Dispose unsubscribes from it but leaves the component on
        /// the root's GameObject.
        /// </summary>
        private RectTransformChangeListener _changeListener;
        /// <summary>
        /// The toast now on screen, or null; ShowToast replaces it and Dispose disposes it.
        /// </summary>
        private ToastHandler _activeToast;

        public AnonymousLessonView(
            AnonymousLessonController controller,
            ToastHandler.Factory toastFactory,
            RectTransform rootTransform,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _toastFactory = toastFactory;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        public View Panel { get; private set; }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Create(_rootTransform.transform).CreateView<View>();
            Panel.Root.RectTransform.FillToParent();
            _changeListener = _rootTransform.gameObject.AddComponent<RectTransformChangeListener>();
            _changeListener.RectTransformDimensionsChange += CenterBackgroundImage;

            // The lesson list is set to six fixed rows before the panel is first shown.
            Panel.LessonList.FixedRowCount = 6;
            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            if (_activeToast != null)
            {
                _activeToast.Dispose();
                _activeToast = null;
            }

            _controller.UnregisterView(this);
            // Unsubscribed because the root is not destroyed here, so its later size changes would
            // otherwise still call CenterBackgroundImage.
            _changeListener.RectTransformDimensionsChange -= CenterBackgroundImage;

            if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
                // With Panel null, CenterBackgroundImage returns early, while Show and Hide would
                // throw a NullReferenceException.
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
            // Disposing the previous toast first keeps at most one on screen, so a new call
            // replaces it rather than queueing behind it.
            if (_activeToast != null)
            {
                _activeToast.Dispose();
                _activeToast = null;
            }

            // The toast is parented to the panel root, and the duration is given in seconds.
            var args = new ToastHandler.Factory.Args()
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
            var mgImage = Panel?.SplashBackgroundImage;
            // There is nothing to fit when the panel is gone or has no sprite, since the sprite's
            // texture size drives the layout.
            if (mgImage == null || mgImage.Sprite == null)
            {
                return;
            }

            // The texture's pixel size, for example (1024, 512) for a 1024 by 512 texture, is
            // fitted against the root's current rect size.
            Vector2 imageDimensions = new Vector2(mgImage.Sprite.texture.width, mgImage.Sprite.texture.height);
            Vector2 bestFitEnvelopeSize = Panel.Root.RectTransform.rect.size.GetBestFitEnvelopeSize(imageDimensions);
            // Anchoring both axes to the centre with zero offset and the fitted width and height
            // keeps the image centred on the root at any size.
            mgImage.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, bestFitEnvelopeSize.x);
            mgImage.RectTransform.SetRect(VertAnchor.Middle, VertEdge.Middle, 0, bestFitEnvelopeSize.y);
        }

        public class View
        {
            [UiTagRoot]
            public IMgControl Root {
                get;
                private set;
            }

            [UiTag("LessonsPanel")]
            public IMgControl LessonsPanel {
                get;
                private set;
            }

            [UiTag("NoLessonsText")]
            public IMgText NoLessonsText {
                get;
                private set;
            }

            [UiTag("LessonList")]
            public IMgList LessonList {
                get;
                private set;
            }

            [UiTag("LessonsHeaderText")]
            public IMgText LessonsHeaderText {
                get;
                private set;
            }

            [UiTag("SplashBackgroundImage")]
            public IMgImage SplashBackgroundImage {
                get;
                private set;
            }
        }

        /// <summary>
        /// Create(rect) builds a view whose rootTransform is rect, and Construct then runs on it.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AnonymousLessonView>
        {
        }
    }
}
