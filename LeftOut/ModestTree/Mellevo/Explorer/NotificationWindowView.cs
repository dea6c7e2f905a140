/*
 * Builds a notification panel from tagged UI elements and fades it in, holds it, then fades it out
 * by moving one lerp value inside a per-frame async loop. SetNotification and HideNotification
 * only set the fade direction and reset the hold timer. StartUpdateNotificationWindowTask keeps at
 * most one loop running, so calls made during a loop just redirect it. The loop shows the panel,
 * recolours it every frame, and hides it again once fully faded out.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer
{
    public class NotificationWindowView
    {
        [UiTagRoot] public MgMonoControl RootPanel { get; protected set; }
        
        [UiTag("NotificationWindowText")] public MgText Text { get; protected set; }
        
        [UiTag("NotificationWindowIcon")] public MgImage Icon { get; protected set; }
        
        [UiTag("NotificationWindowBackground")] public MgImage Background { get; protected set; }
        
        [UiTag("TransparentBackgroundColor")] public Color BackgroundColor { get; protected set; }
        
        [UiTag("IconColor")] public Color IconColor { get; protected set; }

        private AsyncProcessor _asyncProcessor;
        private UiObjectRegistry _ui;
        private IUiFactory _uiFactory;

        [Inject]
        public void Construct(AsyncProcessor asyncProcessor, IUiFactory uiFactory, Transform parent, MgCanvas canvas)
        {
            _asyncProcessor = asyncProcessor;
            _uiFactory = uiFactory;
            _canvas = canvas;
            _ui = _uiFactory.Create(parent);
            // Fills the tagged properties, so it must run before RootPanel is read below.
            _ui.PopulateView(this);
            
            var notificationRect = RootPanel.RectTransform.GetLocals();
            notificationRect.SetRect(HorzAnchor.Right, HorzEdge.Right, 0, notificationRect.GetRect().width);
            notificationRect.SetRect(VertAnchor.Bottom, VertEdge.Top, 0, notificationRect.GetRect().height);
            RootPanel.RectTransform.SetLocals(notificationRect);
            
            // The panel starts hidden; only the fade loop shows it.
            DisableUi();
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
            Text.text = notificationMessage;
            // _lerpValue is left as it is, so a new message fades in from the current opacity, and
            // resetting _holdCounter restarts the full hold.
            _isFadeIn = true;
            _holdCounter = 0;
            StartUpdateNotificationWindowTask();
        }

        public void HideNotification()
        {
            _isFadeIn = false;
            _holdCounter = 0;
            StartUpdateNotificationWindowTask();
        }

        public void StartUpdateNotificationWindowTask()
        {
            // While a loop is running, this does nothing; that loop sees the new _isFadeIn and
            // _holdCounter on its next frame.
            if (_notificationWindowTask == null)
            {
                _notificationWindowTask = UpdateNotificationWindowInternal();
                _asyncProcessor.Process(_notificationWindowTask);
            }
        }

        private async Task UpdateNotificationWindowInternal()
        {
            EnableUi();

            var time = DateTime.UtcNow;
            var isRunning = true;
            var deltaTime = 0f;
            
            while (isRunning)
            {
                await Awaiters.NextFrame;
                
                var newTime = DateTime.UtcNow;
                // Elapsed time comes from the wall clock rather than Unity's Time, so the fade is
                // unaffected by the time scale.
                deltaTime = (float) (newTime - time).TotalSeconds;
                time = newTime;

                if (_isFadeIn)
                {
                    // At 60 fps, deltaTime is about 0.0167, so each step adds about 0.11 (0.0167 /
                    // 0.15), and full opacity takes roughly nine frames.
                    if (_lerpValue < 0.999f)
                    {
                        _lerpValue = Mathf.Clamp01(_lerpValue + (deltaTime / _fadeInTime));
                    }
                    else if (_holdCounter < _idleTime)
                    {
                        _lerpValue = 1f;
                        // The hold lasts until about 3 seconds of frame time have built up at full
                        // opacity.
                        _holdCounter += deltaTime;
                    }
                    else
                    {
                        _lerpValue = 1f;
                        // Switches to fading out inside the same loop, which then removes about
                        // 0.0185 per frame at 60 fps.
                        _isFadeIn = false;
                    }
                } 
                else
                {
                    if (_lerpValue > 0.001)
                    {
                        _lerpValue = Mathf.Clamp01(_lerpValue - (deltaTime / _fadeOutTime));
                    }
                    else
                    {
                        _lerpValue = 0;
                        // Ends the loop once the value has been snapped to zero.
                        isRunning = false;
                    }
                }

                UpdateUi();
            }

            DisableUi();

            // Clearing the field lets the next call start a new loop.
            _notificationWindowTask = null;
        }

        private void UpdateUi()
        {
            // Lerping from Color.clear scales both the colour and the alpha by _lerpValue.
            Text.color = Color.Lerp(Color.clear, Color.white, _lerpValue);
            Icon.color = Color.Lerp(Color.clear, IconColor, _lerpValue);
            Background.color = Color.Lerp(Color.clear, BackgroundColor, _lerpValue);
        }
        
        public class Factory : PlaceholderFactory<MgCanvas, Transform, NotificationWindowView>
        {
        }

        /// <summary>
        /// Durations are in seconds.
        /// </summary>
        private const float _idleTime = 3f;
        private const float _fadeInTime = 0.15f;
        private const float _fadeOutTime = 0.9f;

        private Task _notificationWindowTask;
        
        private bool _isFadeIn;
        private float _holdCounter = 0f;
        private float _lerpValue = 0f;
        private MgCanvas _canvas;
    }
}
