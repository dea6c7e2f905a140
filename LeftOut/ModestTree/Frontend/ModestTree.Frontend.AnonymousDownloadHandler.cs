/*
 * Builds a download panel under a given RectTransform and reports presses of its download button
 * on DownloadStartButtonSubject. Construct creates the UI from the factory, stretches it to its
 * parent and clears the status line. Show and Hide toggle the panel together with an input flag
 * that gates the button. Dispose destroys the created UI before the base disposal runs. Title,
 * Content, ButtonText and SetStatusText write straight into the view, so Construct must have run
 * before any of them is used.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Frontend
{
    public class AnonymousDownloadHandler : DisposableCollectorBase
    {
        private readonly IUiFactory _factory;
        private readonly AsyncProcessor _asyncProcessor;

        private View _view;
        /// <summary>
        /// Starts false, so presses are dropped until Show or SetInteractableState(true) is called.
        /// </summary>
        private bool _allowInput;
        private IUiRegistry _uiRegistry;

        public readonly Subject DownloadStartButtonSubject = new Subject();

        public AnonymousDownloadHandler(IUiFactory uiFactory, AsyncProcessor asyncProcessor)
        {
            _factory = uiFactory;
            _asyncProcessor = asyncProcessor;
        }

        public string Title
        {
            set { _view.Title.Text = value; }
        }

        public string Content
        {
            set { _view.Content.Text = value; }
        }

        public string ButtonText
        {
            // Looks up the first IMgText among the button's children each time the value is set.
            set { _view.DownloadButton.GetComponentInChildren<IMgText>().Text = value; }
        }

        [Inject]
        public void Construct(RectTransform root)
        {
            _uiRegistry = _factory.Create(root.transform);
            _view = _uiRegistry.CreateView<View>();

            _view.Root.RectTransform.FillToParent();
            SetStatusText("");

            _view.DownloadButton.Events.ControlPress.Subscribe(DownloadButtonPressed).AddTo(this);
        }

        public void Show()
        {
            SetInteractableState(true);
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            SetInteractableState(false);
            SetStatusText("");

            _view.Root.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            // Covers Dispose before Construct has built the view, and a root object that Unity has
            // already destroyed.
            if (_view != null && _view.Root != null)
            {
                Object.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        public void SetStatusText(string text, bool isError = false)
        {
            _view.Status.Text = text;

            // Errors use the view's error color and everything else the default color; both colors
            // come from the UI definition.
            _view.Status.Color = isError
                ? _view.StatusErrorColor
                : _view.StatusDefaultColor;
        }

        void DownloadButtonPressed()
        {
            // Checked in addition to the button's interactable flag, which SetInteractableState
            // keeps in step with this field.
            if (!_allowInput)
            {
                return;
            }

            DownloadStartButtonSubject.OnNext(Unit.Default);
        }

        public void SetInteractableState(bool state)
        {
            _allowInput = state;
            _view.DownloadButton.interactable = state;
        }

        public class Factory : PlaceholderFactory<RectTransform, AnonymousDownloadHandler>
        {
        }

        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor { get; private set; }

            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor { get; private set; }

            [UiTag("Status")]
            public IMgText Status { get; private set; }

            [UiTag("Title")]
            public IMgText Title { get; private set; }

            [UiTag("ContentText")]
            public IMgText Content { get; private set; }

            [UiTag("DownloadButton")]
            public IMgButton DownloadButton { get; private set; }
        }
    }
}
