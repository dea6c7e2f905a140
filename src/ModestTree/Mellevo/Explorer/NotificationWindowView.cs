/*
 * Shows a bottom-centred notification panel that fades in, holds at full opacity, then fades out,
 * all driven by one per-frame async loop. Construct fills the tagged UI properties from a
 * template, anchors the root panel, records its height as a minimum and hides it. SetNotification
 * and HideNotification only set the fade direction and reset the hold timer, then start the loop
 * if none is running. A running loop reads those shared fields every frame, so a new message
 * during a fade reuses it. When the fade-out ends, the loop hides the panel and clears its task
 * reference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class NotificationWindowView : IDisposable
    {
        public class Factory : PlaceholderFactory<MgCanvas, Transform, NotificationWindowView>
        {
        }
        AsyncProcessor _asyncProcessor;
        IUiFactory _uiFactory;
        MgCanvas _canvas;

        /// <summary>
        /// Cancelled by Dispose and replaced each time a new loop starts.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Seconds the panel stays fully opaque before fading out.
        /// </summary>
        const float _idleTime = 3;
        const float _fadeInTime = 0.15f;
        const float _fadeOutTime = 0.9f;
        /// <summary>
        /// Space added above and below the text when sizing the panel.
        /// </summary>
        const float _defaultPadding = 5.0f;

        [UiTagRegistry] public IUiRegistry Registry { get; private set; }
        [UiTagRoot] public IMgControl RootPanel { get; protected set; }
        [UiTag("NotificationWindowText")] public IMgText Text { get; protected set; }
        [UiTag("NotificationWindowIcon")] public IMgImage Icon { get; protected set; }
        [UiTag("NotificationWindowBackground")] public IMgImage Background { get; protected set; }
        [UiTag("TransparentBackgroundColor")] public Color BackgroundColor { get; protected set; }
        [UiTag("IconColor")] public Color IconColor { get; protected set; }

        /// <summary>
        /// Non-null while a loop is running, which stops a second loop from starting.
        /// </summary>
        Task _notificationWindowTask = null;
        bool _isFadeIn = false;
        /// <summary>
        /// Seconds spent at full opacity since the last fade-in began.
        /// </summary>
        float _holdCounter;
        /// <summary>
        /// Current opacity from 0 to 1, written by the loop and read by UpdateUi.
        /// </summary>
        float _lerpValue;
        /// <summary>
        /// Template panel height, used as the minimum panel height.
        /// </summary>
        float _defaultHeight;



        [Inject]
        public void Construct(AsyncProcessor asyncProcessor, IUiFactory uiFactory, Transform parent, MgCanvas canvas)
        {
            _asyncProcessor = asyncProcessor;
            _uiFactory = uiFactory;
            _canvas = canvas;


            // Assigns the tagged properties, so it must run before RootPanel is read below.
            uiFactory.Create(parent).PopulateView(this);

            var rootPanelRect = RootPanel.RectTransform.GetLocals();

            // Read before re-anchoring, while the rect still has the template's height.
            _defaultHeight = rootPanelRect.GetRect().height;
            // Centres the panel horizontally and pins it to the bottom, keeping its width and
            // height.
            rootPanelRect.SetRect(HorzAnchor.Center, HorzEdge.Center, 0.0f, rootPanelRect.GetRect().width);
            rootPanelRect.SetRect(VertAnchor.Bottom, VertEdge.Bottom, 0.0f, rootPanelRect.GetRect().height);
            RootPanel.RectTransform.SetLocals(rootPanelRect);
            DisableUi();
        }

        public void Dispose()
        {
            _uiFactory.DespawnView(this);
            // A running loop sees this after its next frame and throws from
            // ThrowIfCancellationRequested.
            _cancellationTokenSource?.Cancel();
        }

        public void EnableUi()
        {
            RootPanel.gameObject.SetActive(true);
        }
        
        public void DisableUi()
        {
            RootPanel.gameObject.SetActive(false);
        }

        public void SetNotification(string notificationMessage)
        {
            Text.Text = notificationMessage;
            float textHeight = Text.PreferredHeight;
            // Example: text 20 tall gives max(30, height) and keeps a 40 default; text 50 tall
            // gives a 60-high panel.
            float newPanelHeight = Math.Max(textHeight + _defaultPadding*2.0f, _defaultHeight);
            RootPanel.RectTransform.SetRect(VertAnchor.Bottom, VertEdge.Bottom, 0.0f, newPanelHeight);
            Text.RectTransform.SetRect(VertAnchor.Center, VertEdge.Center, 0.0f, textHeight);
            Background.RectTransform.SetRect(VertAnchor.Center, VertEdge.Center, 0.0f, newPanelHeight);

            // Setting these fields is enough for a loop that is already running.
            _isFadeIn = true;
            _holdCounter = 0.0f;
            StartUpdateNotificationWindowTask();
        }

        public void HideNotification()
        {
            // The fade-out starts from the current opacity rather than from full.
            _isFadeIn = false;
            _holdCounter = 0.0f;
            StartUpdateNotificationWindowTask();
        }

        public void StartUpdateNotificationWindowTask()
        {
            // A running loop already picks up the new fade direction, so nothing is restarted.
            if (_notificationWindowTask == null)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();

                _notificationWindowTask = UpdateNotificationWindowInternal(_cancellationTokenSource.Token);

                _asyncProcessor.Process(_notificationWindowTask);
            }
        }

        async Task UpdateNotificationWindowInternal(CancellationToken token)
        {
            EnableUi();
            var prevTime = System.DateTime.UtcNow;
            bool isNotificationWindowActive = true;

            while (isNotificationWindowActive)
            {
                // Waits one frame before checking cancellation and measuring elapsed time.
                await Awaiters.NextFrame;
                token.ThrowIfCancellationRequested();

                var currTime = System.DateTime.UtcNow;
                // Elapsed wall-clock seconds between frames, from UTC timestamps.
                var deltaTime = (float)(currTime - prevTime).TotalSeconds;
                prevTime = currTime;

                if (_isFadeIn)
                {
                    if (_lerpValue < 0.999f)
                    {
                        // At 60 fps a step is about 0.0167/0.15 ≈ 0.11, so full opacity takes
                        // about 9 frames.
                        _lerpValue = Mathf.Clamp01(_lerpValue + deltaTime / _fadeInTime);
                    }
                    else if (_holdCounter < _idleTime)
                    {
                        _lerpValue = 1.0f;
                        // Accumulates up to the 3-second hold.
                        _holdCounter += deltaTime;
                    }
                    else
                    {
                        _lerpValue = 1.0f;
                        // Switches to fading out from the next frame on.
                        _isFadeIn = false;
                    }
                }
                else
                {
                    if (_lerpValue > 0.001)
                    {
                        // A full fade-out takes about 0.9 s, roughly 54 frames at 60 fps.
                        _lerpValue = Mathf.Clamp01(_lerpValue - deltaTime / _fadeOutTime);
                    }
                    else
                    {
                        _lerpValue = 0.0f;
                        // Ends the loop after this frame's UpdateUi draws the panel fully
                        // transparent.
                        isNotificationWindowActive = false;
                    }
                }

                UpdateUi();
            }

            DisableUi();
            // Clearing this lets the next call start a fresh loop.
            _notificationWindowTask = null;
        }

        void UpdateUi()
        {
            // Each part fades from clear toward its own target colour: white text, plus the tagged
            // icon and background colours.
            Text.Color = Color.Lerp(Color.clear, Color.white, _lerpValue);
            Icon.Color = Color.Lerp(Color.clear, IconColor, _lerpValue);
            Background.Color = Color.Lerp(Color.clear, BackgroundColor, _lerpValue);
        }
    }
}
