/*
 * Shows a modal error popup on the error canvas when a fatal error is reported, and sends at most
 * one error report. Initialize registers the handler with the fatal error manager, so errors reach
 * OnFatalError. OnFatalError raises an event on the event manager, which Tick flushes each frame,
 * and TriggerPopup then starts RunPopup on the async processor. The _isAsserting flag stays set
 * from OnFatalError until RunPopup ends, so errors raised in between are ignored, including ones
 * from the popup itself.
 */
using System;
using System.Collections;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ErrorPopupHandler : IInitializable, IFatalErrorHandler, ITickable, IDisposable
    {
        public ErrorPopupHandler(
            EventManager eventManager1,
            AsyncProcessor asyncProcessor,
            TickableManager tickableManager,
            [Inject(Id = "errorPopupCanvas")] MgCanvas canvas,
            IUiFactory mainUiFactory,
            [Inject(Id = "details")] IUiFactory detailsUiFactory,
            [InjectOptional] AssertPopupErrorSender errorSender)
        {
            _errorSender = errorSender;
            _mainUiFactory = mainUiFactory;
            _detailsUiFactory = detailsUiFactory;
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
            _eventManager = eventManager1;
            _canvas = canvas;
        }

        /// <summary>
        /// Names of objects the popup prefabs must contain; the registry lookups in RunPopup use
        /// them, so a renamed prefab object has to be renamed here too.
        /// </summary>
        static class ObjectIds
        {
            public static class MainPopup
            {
                public const string OkButton = "okButton";
                public const string DetailsButton = "detailsButton";

                public const string SendStatusText = "sendstatus";
            }

            public static class DetailsPopup
            {
                public const string CloseButton = "close";
                public const string DetailsText = "description";
            }
        }

        private readonly AssertPopupErrorSender _errorSender;
        private readonly EventManager _eventManager;
        private readonly IUiFactory _mainUiFactory;
        private readonly IUiFactory _detailsUiFactory;
        private readonly TickableManager _tickableManager;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly MgCanvas _canvas;

        /// <summary>
        /// Set in OnFatalError and cleared when the user dismisses the popup; while it is set, new
        /// fatal errors are dropped.
        /// </summary>
        private bool _isAsserting;
        private bool _hasDisposed;
        /// <summary>
        /// Once set, later popups from this handler send no report, so only the first error is
        /// reported.
        /// </summary>
        private bool _hasSentError;
        private bool _sendInProgress;

        public void Initialize()
        {
            Assert.That(!_hasDisposed);

            FatalErrorHandlerManager.AddHandler(this);

            _eventManager.Add<string, MtStackTrace>(
                TriggerPopup, EventQueueMode.FlushTicking);
        }

        public void Dispose()
        {
            Assert.That(!_hasDisposed);

            // Undoes Initialize's registrations, removes the handler from the tickable manager and
            // disposes the event manager; a second Dispose call fails the assertion.
            FatalErrorHandlerManager.RemoveHandler(this);
            _tickableManager.Remove(this);

            _eventManager.Remove<string, MtStackTrace>(TriggerPopup);
            _eventManager.Dispose();

            if (_canvas != null)
            {
                UnityEngine.Object.Destroy(_canvas);
            }

            _hasDisposed = true;
        }

        public void Tick()
        {
            Assert.That(!_hasDisposed);
            // Delivers any events the manager holds, including popup requests raised by
            // OnFatalError.
            _eventManager.Flush();
        }

        public void OnFatalError(String message, MtStackTrace stackTrace)
        {
            Assert.That(!_hasDisposed);

            // We don't want our popup itself triggering assertions because
            // it will result in infinite recursion if there's a bug in the popup
            if (!_isAsserting)
            {
                _isAsserting = true;
                // The flag is cleared only at the end of RunPopup, after OK is pressed; an error
                // arriving before then shows no popup and is not reported.
                _eventManager.Trigger(TriggerPopup, message, stackTrace);
            }
        }

        private void TriggerPopup(String message, MtStackTrace stackTrace)
        {
            _asyncProcessor.Process(RunPopup(message, stackTrace));
        }

        /// <summary>
        /// The new child of the error canvas has anchors spanning 0 to 1 with zero size delta and
        /// zero position, so it stretches over the whole canvas; each popup is built inside such a
        /// layer.
        /// </summary>
        public GameObject CreateLayer(string name)
        {
            var layer = new GameObject(name);
            layer.transform.SetParent(_canvas.transform, false);
            layer.AddComponent<CanvasGroup>();
            layer.AddComponent<MgGraphic>().UseRaycastEvent = true;

            var rect = layer.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0, 0);
            rect.sizeDelta = new Vector2(0, 0);
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 1);
            rect.anchoredPosition = new Vector2(0, 0);
            return layer;
        }

        /// <summary>
        /// Runs the report sender as a nested coroutine and animates the status text while the send
        /// is pending. Every 0.25 s one dot is appended to "Reporting Error.", and after six dots
        /// the next step clears them, so the text cycles through seven states. At the end, the text
        /// shows success or failure from the bool the sender yields last.
        /// </summary>
        IEnumerator SendReportAsync(MgText statusText, String message, MtStackTrace stackTrace)
        {
            Assert.That(!_hasDisposed);
            Assert.That(_isAsserting);
            Assert.That(!_sendInProgress);
            Assert.IsNotNull(_errorSender);

            _sendInProgress = true;

            Log.Info("Sending error report...");
            var sender = new CoRoutine(_errorSender.SendReportAsync(message, stackTrace));

            var timeBetweenDots = 0.25f;
            var elapsed = 0f;

            var isSendingText = "Reporting Error.";

            var currentDots = "";
            var maxNumDots = 6;

            if (statusText.gameObject != null)
            {
                statusText.text = isSendingText;
            }

            while (sender.Pump())
            {
                yield return null;
                elapsed += Time.deltaTime;

                if (elapsed > timeBetweenDots)
                {
                    // Resetting to zero drops the overshoot, so each step takes at least 0.25 s,
                    // plus up to one frame.
                    elapsed = 0;

                    if (currentDots.Length >= maxNumDots)
                    {
                        currentDots = "";
                    }
                    else
                    {
                        currentDots += ".";
                    }

                    if (statusText != null && statusText.gameObject != null)
                    {
                        statusText.text = isSendingText + currentDots;
                    }
                }
            }

            if (statusText != null && statusText.gameObject != null)
            {
                // The cast relies on the sender's last yielded value being a bool.
                statusText.text = (bool)sender.ReturnValue
                    ? "Error recorded successfully"
                    : "Error report failed";
            }

            _sendInProgress = false;
            Log.Info("Error report sent");
        }

        /// <summary>
        /// Builds the main popup and starts a report if none has been sent yet, then loops one
        /// frame at a time until OK is clicked. While the details panel is open, the loop waits
        /// inside it until Close is clicked, so an OK click made meanwhile takes effect only after
        /// closing. Finally the layer is destroyed and _isAsserting cleared, so the next fatal
        /// error can show a popup.
        /// </summary>
        IEnumerator RunPopup(String message, MtStackTrace stackTrace)
        {
            Assert.That(!_hasDisposed);
            Assert.That(_isAsserting);

            var layer = CreateLayer("ErrorPopup");
            var registry = _mainUiFactory.Create(layer.transform);
            registry.GetRoot<RectTransform>().sizeDelta = Vector2.zero;
            var sendStatus = registry.Get<MgText>(ObjectIds.MainPopup.SendStatusText);
            sendStatus.text = "";

            // When no sender was injected, no report is attempted and the status text stays empty.
            if (!_hasSentError && _errorSender != null)
            {
                _hasSentError = true;
                _asyncProcessor.Process(
                    SendReportAsync(sendStatus, message, stackTrace));
            }

            var okButton = registry.Get<MgButton>(ObjectIds.MainPopup.OkButton);

            var detailsButton = registry.Get<MgButton>(ObjectIds.MainPopup.DetailsButton);

            bool isDone = false;
            bool openDetails = false;

            // The canvas is switched to world space, scaled by 0.0003 and, when a main camera
            // exists, placed 2 units in front of it; details also open at once.
            if (UnityPlatformHelper.IsHololens)
            {
                // Ensure that on hololens we can always see the error messages
                // to troubleshoot
                var canvas = _canvas.Canvas;
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.transform.localScale = Vector3.one * 0.0003f;

                if (Camera.main != null)
                {
                    canvas.transform.position = Camera.main.transform.position + Camera.main.transform.forward * 2;
                }
                openDetails = true;
            }

            okButton.MouseClick += (args) =>
            {
                isDone = true;
            };

            detailsButton.MouseClick += (args) =>
            {
                openDetails = true;
            };

            while (!isDone)
            {
                if (openDetails)
                {
                    var detailsLayer = CreateLayer("Error Details");
                    var detailsRegistry = _detailsUiFactory.Create(detailsLayer.transform);

                    var detailsRoot = detailsRegistry.GetRoot<RectTransform>();
                    detailsRoot.sizeDelta = new Vector2(-230, -230);
                    detailsRoot.anchoredPosition = new Vector2(130, 130);

                    var description = detailsRegistry.Get<MgText>(ObjectIds.DetailsPopup.DetailsText);
                    // A null stack trace shows as "none" below the message.
                    description.text = message + "\n\nStack Trace:\n" + (stackTrace == null ? "none" : stackTrace.ToString());
                    var close = detailsRegistry.Get<MgButton>(ObjectIds.DetailsPopup.CloseButton);

                    close.MouseClick += (args) =>
                    {
                        openDetails = false;
                    };

                    while (openDetails)
                    {
                        yield return null;
                    }

                    UnityEngine.Object.Destroy(detailsLayer);
                }

                yield return null;
            }

            UnityEngine.Object.DestroyImmediate(layer);
            // Cleared last, so a fatal error raised while the layer is torn down is still ignored.
            _isAsserting = false;
        }
    }
}
