#if !UNITY_WEBGL
using System;
using System.Collections;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    public class ErrorPopupHandler : IInitializable, IFatalErrorHandler, ITickable, IDisposable
    {
        readonly ProductSceneSettings _sceneSettings;
        readonly TickableManager _tickableManager;
        readonly AsyncProcessor _asyncProcessor;
        readonly EventManager _eventManager;
        readonly IUiFactory _detailsUiFactory;
        readonly IUiFactory _mainUiFactory;
        readonly MgCanvas _canvas;
        readonly AssertPopupErrorSender _errorSender;

        bool _isAsserting;
        bool _hasDisposed;

        bool _hasSentError;
        bool _sendInProgress;

        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public ErrorPopupHandler(
            ProductSceneSettings sceneSettings,
            TickableManager tickableManager,
            AsyncProcessor asyncProcessor,
            EventManager eventManager,
            IUiFactory mainUiFactory,
            [Inject(Id = "details")]
            IUiFactory detailsUiFactory,
            [Inject(Id = "errorPopupCanvas")]
            MgCanvas canvas,
            [InjectOptional]
            AssertPopupErrorSender errorSender)
        {
            _sceneSettings = sceneSettings;
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
            _eventManager = eventManager;
            _mainUiFactory = mainUiFactory;
            _detailsUiFactory = detailsUiFactory;
            _canvas = canvas;
            _errorSender = errorSender;
        }

        public void Initialize()
        {
            Assert.That(!_hasDisposed);
            FatalErrorHandlerManager.AddHandler(this);
            _eventManager.Add<string, MtStackTrace>(
                TriggerPopup, EventQueueMode.Instant);
        }

        public void Dispose()
        {
            Assert.That(!_hasDisposed);

            FatalErrorHandlerManager.RemoveHandler(this);
            _tickableManager.Remove(this);

            _eventManager.Remove<string, MtStackTrace>(TriggerPopup);
            _eventManager.Dispose();

            if (_canvas != null)
            {
                UnityEngine.Object.Destroy(_canvas.gameObject);
            }

            _disposables.Dispose();

            _hasDisposed = true;
        }

        public void Tick()
        {
            Assert.That(!_hasDisposed);
            _eventManager.Flush();
        }

        public void OnFatalError(string message, MtStackTrace stackTrace)
        {
            Assert.That(!_hasDisposed);

            if (!_isAsserting)
            {
                _isAsserting = true;
                _eventManager.Trigger(
                    TriggerPopup, message, stackTrace);
            }

            // Ignore multiple popups
        }

        void TriggerPopup(string message, MtStackTrace stackTrace)
        {
            _asyncProcessor.Process(RunPopup(message, stackTrace));
        }

        public GameObject CreateLayer(string name)
        {
            var owner = new GameObject(name);
            owner.transform.SetParent(_canvas.transform, false);


            owner.AddComponent<CanvasGroup>();

            var myImage = owner.AddComponent<MgGraphic>();
            myImage.raycastTarget = true;

            var rect = owner.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0.0f, 0.0f);
            rect.sizeDelta = new Vector2(0.0f, 0.0f);
            rect.anchorMin = new Vector2(0.0f, 0.0f);
            rect.anchorMax = new Vector2(1.0f, 1.0f);
            rect.anchoredPosition = new Vector2(0.0f, 0.0f);

            return owner;
        }

        void SendReport(IMgButton statusButton, IMgText statusText, string message, MtStackTrace stackTrace)
        {
            // guard against double submission
            if (!_hasSentError && _errorSender != null)
            {
                statusButton.gameObject.SetActive(false);
                _hasSentError = true;
                _asyncProcessor.Process(SendReportAsync(statusText, message, stackTrace));
            }
        }

        async Task SendReportAsync(IMgText statusText, string message, MtStackTrace stackTrace)
        {
            Assert.That(!_hasDisposed);
            Assert.That(_isAsserting);
            Assert.That(!_sendInProgress);
            Assert.IsNotNull(_errorSender);

            _sendInProgress = true;

            Log.Info("Sending error report...");

            if (statusText.gameObject != null)
            {
                statusText.Text = "Reporting Error...";
            }

            bool result = await _errorSender.SendReportAsync(message, stackTrace, null);

            if (result)
            {
                Log.Info("Error report sent successfully.");

                if (statusText.gameObject != null)
                {
                    statusText.Text = "Error recorded successfully";
                }
            }
            else
            {
                Log.Info("Error report failed to send.");

                if (statusText.gameObject != null)
                {
                    statusText.Text = "Error report failed";
                }
            }

            _sendInProgress = false;
        }

        IEnumerator RunPopup(string message, MtStackTrace stackTrace)
        {
            Assert.That(!_hasDisposed);
            Assert.That(_isAsserting);

            var layer = CreateLayer("ErrorPopup");

            var root = _mainUiFactory.Create(layer.transform);

            var popupView = root.CreateView<PopupView>();

            popupView.Root.RectTransform.sizeDelta = Vector2.zero;

            popupView.StatusText.Text = "";

            popupView.SendButton.Events.ControlPress.Subscribe(
                _ =>
                {
                    SendReport(popupView.SendButton, popupView.StatusText, "User Submitted Report", stackTrace);
                })
                .AddTo(_disposables);

            bool isDone = false;

            bool openDetails = false;

            popupView.CloseButton.Events.ControlPress.Subscribe(
                _ =>
                {
                    isDone = true;
                })
                .AddTo(_disposables);

            popupView.DetailsButton.Events.ControlPress.Subscribe(
                _ =>
                {
                    openDetails = true;
                })
                .AddTo(_disposables);

            while (!isDone)
            {
                if (openDetails)
                {
                    var detailsLayer = CreateLayer("Error Details");

                    var detailsRoot = _detailsUiFactory.Create(detailsLayer.transform);

                    var detailsView = detailsRoot.CreateView<DetailsView>();

                    detailsView.Root.RectTransform.sizeDelta = new Vector2(-230, -230);
                    detailsView.Root.RectTransform.anchoredPosition = new Vector2(130, 130);

                    detailsView.Description.Text = message + "\n\nStack Trace:\n" + (stackTrace == null ? "none" : stackTrace.ToString());

                    detailsView.CloseButton.Events.ControlPress.Subscribe(
                        _ =>
                        {
                            openDetails = false;
                        })
                        .AddTo(_disposables);

                    while (openDetails)
                    {
                        yield return null;
                    }

                    UnityEngine.Object.Destroy(detailsLayer);
                }

                yield return null;
            }

            UnityEngine.Object.DestroyImmediate(layer);

            _isAsserting = false;
        }

        class PopupView
        {
            [UiTagRoot]
            public IMgControl Root
            {
                get; private set;
            }

            [UiTag("CloseButton")]
            public IMgButton CloseButton
            {
                get; private set;
            }

            [UiTag("DetailsButton")]
            public IMgButton DetailsButton
            {
                get; private set;
            }

            [UiTag("SendButton")]
            public IMgButton SendButton
            {
                get; private set;
            }

            [UiTag("SendStatusLabel")]
            public IMgText StatusText
            {
                get; private set;
            }
        }

        class DetailsView
        {
            [UiTagRoot]
            public IMgControl Root
            {
                get; private set;
            }

            [UiTag("CloseButton")]
            public IMgButton CloseButton
            {
                get; private set;
            }

            [UiTag("Description")]
            public IMgText Description
            {
                get; private set;
            }
        }
    }
}
#endif
