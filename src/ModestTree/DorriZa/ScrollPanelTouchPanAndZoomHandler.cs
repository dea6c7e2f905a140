/*
 * Turns multi-finger touches on a scroll panel into pinch zoom and panning, checked once per tick
 * through the tickable manager's stream. With two touches it starts a gesture only when both begin
 * inside the panel, then turns the change in finger spacing into a zoom amount for the supplied
 * action and scrolls so the gesture centre keeps its spot on the content. With three touches it
 * pans by the touch that moved furthest. While more than one touch is down the input manager is
 * paused, and it is unpaused once the gesture ends or the panel becomes inactive.
 */
using System;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using UniRx;
using UnityEngine;
using Zenject;

using Input = ModestTree.Dalrelor.Input.MtInput;

namespace ModestTree.DorriZa
{
    public class ScrollPanelTouchPanAndZoomHandler : DisposableCollectorBase
    {
        readonly IMgInputManager _inputManager;
        readonly TickableManager _tickableManager;
        readonly IMgScrollPanel _scrollPanel;
        readonly IMgControl _contentPanel;
        readonly Action<float> _incrementAction;
        /// <summary>
        /// -1 means no gesture is in progress; any touch pair then counts as the start of a new
        /// gesture.
        /// </summary>
        int _touchIdOne;
        int _touchIdTwo;
        Vector2 _touchOneLastPosition;
        Vector2 _touchTwoLastPosition;
        /// <summary>
        /// Midpoint of the two touches when the gesture began; it stays fixed for the rest of the
        /// gesture.
        /// </summary>
        Vector2 _touchCenter;
        bool _pausedInput;
        /// <summary>
        /// Multiplies the change in finger spacing before it is divided by the screen width.
        /// </summary>
        const float PinchZoomFactor = 2f;

        public ScrollPanelTouchPanAndZoomHandler(
            IMgInputManager inputManager, TickableManager tickableManager,
            IMgScrollPanel scrollPanel, IMgControl contentPanel,
            Action<float> incrementAction)
        {
            _inputManager = inputManager;
            _tickableManager = tickableManager;
            _scrollPanel = scrollPanel;
            _contentPanel = contentPanel;
            _incrementAction = incrementAction;

            // The subscription is added to this object, so ticks stop when it is disposed.
            _tickableManager.TickStream.Subscribe(_ => Tick()).AddTo(this);
        }

        float GetCalculatedScaleFactor()
        {
            // Stays 1 when there is no parent canvas or that canvas has no scaler, so touch
            // positions are then used as they come.
            float scaleFactor = 1f;
            var canvas = _scrollPanel.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.TryGetComponent<MgCanvasScaler>(out var scaler))
            {
                scaleFactor = scaler.GetCalculatedScaleFactor();
            }

            return scaleFactor;
        }

        public void Tick()
        {
            if (!_scrollPanel.gameObject.activeInHierarchy)
            {
                // Only undoes a pause that this handler set, so another pause holder is not
                // cleared while the panel is hidden.
                if (_pausedInput)
                {
                    _inputManager.IsPaused = false;
                    _pausedInput = false;
                }
                return;
            }

            var tempTouchCount = Input.TouchCount;
            bool isTouchGesture = tempTouchCount > 1;
            // Input is paused for as long as more than one finger is down, so other input handling
            // does not also react to the gesture.
            _inputManager.IsPaused = isTouchGesture;
            _pausedInput = isTouchGesture;

            if (!isTouchGesture)
            {
                // Resetting the ids makes the next two-finger touch start a fresh gesture instead
                // of carrying on an old one.
                _touchIdOne = -1;
                _touchIdTwo = -1;
                return;
            }

            var scaleFactor = GetCalculatedScaleFactor();
            // PAN & ZOOM
            if (tempTouchCount == 2)
            {
                var touchOne = Input.Touches[0];
                var touchTwo = Input.Touches[1];

                // Screen positions are divided by the canvas scale factor to match the panel's
                // canvas units.
                var touchOnePositionAdjusted = touchOne.position / scaleFactor;
                var touchTwoPositionAdjusted = touchTwo.position / scaleFactor;

                if (_touchIdOne != touchOne.touchId || _touchIdTwo != touchTwo.touchId)
                {
                    var position = _scrollPanel.CalculateFlatRectTransform();
                    if (!position.Contains(touchOnePositionAdjusted)
                        || !position.Contains(touchTwoPositionAdjusted))
                    {
                        // Don't allow gestures within other areas of the app
                        // These areas are likely highly interactive and can steal this gesture
                        // The user can drag multitouch back into the ScrollPanel window to continue gesture
                        return;
                    }

                    // Starting a new gesture, return after setting IDs
                    _touchIdOne = touchOne.touchId;
                    // A new gesture only records its starting state and returns, so no zoom
                    // happens on its first tick.
                    _touchIdTwo = touchTwo.touchId;
                    _touchOneLastPosition = touchOnePositionAdjusted;
                    _touchTwoLastPosition = touchTwoPositionAdjusted;
                    _touchCenter = (_touchTwoLastPosition + _touchOneLastPosition) / 2f;
                    return;
                }

                // Process gesture
                if (touchOne.phase != MtTouchPhase.Moved
                    && touchTwo.phase != MtTouchPhase.Moved)
                {
                    return;
                }

                // The centre's place on the content is found before the increment action runs, so
                // it can be restored afterwards.
                var normalizedCenterPoint = GetNormalizedPositionOfCenterPoint(_touchCenter);

                var currentBottomPoint = touchTwoPositionAdjusted - touchOnePositionAdjusted;
                var lastBottomPoint = _touchTwoLastPosition - _touchOneLastPosition;
                var deltaBottomPoint = currentBottomPoint.magnitude - lastBottomPoint.magnitude;
                // For example a spacing change from 200 to 260 pixels on a 1200 pixel wide screen
                // gives 2 × 60 / 1200 = 0.1; fingers moving together give a negative amount.
                var scrollDelta = (PinchZoomFactor * deltaBottomPoint) / Screen.width;
                _incrementAction.Invoke(scrollDelta);
                var bottomPointOffset = GetBottomOffsetOfCenterPoint(_touchCenter);
                // The scroll is set so the gesture centre sits over the same normalized content
                // point, using the content size read after the increment action.
                var newScrollPosition = (normalizedCenterPoint * _contentPanel.RectTransform.rect.size) - bottomPointOffset;
                _scrollPanel.HorizontalPixelScrollValue = newScrollPosition.x;
                _scrollPanel.VerticalPixelScrollValue = newScrollPosition.y;

                // Only the positions are updated; the ids and the centre stay as they were when
                // the gesture began.
                _touchOneLastPosition = touchOnePositionAdjusted;
                _touchTwoLastPosition = touchTwoPositionAdjusted;
                return;
            }

            if (tempTouchCount == 3)
            {
                // PAN ONLY
                var touchOne = Input.Touches[0];
                var touchTwo = Input.Touches[1];
                var touchThree = Input.Touches[2];

                var touchOnePositionAdjusted = touchOne.position / scaleFactor;
                var touchTwoPositionAdjusted = touchTwo.position / scaleFactor;
                var touchThreePositionAdjusted = touchThree.position / scaleFactor;

                // Don't allow gestures within other areas of the app
                // These areas are likely highly interactive and can steal this gesture
                // The user can drag multitouch back into the ScrollPanel window to continue gesture
                var position = _scrollPanel.CalculateFlatRectTransform();
                // Unlike the two-touch case, all three touches must be inside the panel on every
                // tick, not just when the gesture begins.
                if (!position.Contains(touchOnePositionAdjusted)
                    || !position.Contains(touchTwoPositionAdjusted)
                    || !position.Contains(touchThreePositionAdjusted))
                {
                    return;
                }

                // Process gesture
                if (touchOne.phase == MtTouchPhase.Moved
                    || touchTwo.phase == MtTouchPhase.Moved
                    || touchThree.phase == MtTouchPhase.Moved)
                {
                    var touches = Input.Touches;
                    var maxValue = touches.Max(x => x.deltaPosition.sqrMagnitude);
                    // Picks the first touch with the largest movement this frame, so the pan
                    // follows a single finger.
                    var maxIndex = touches.ToList().IndexOf(x => x.deltaPosition.sqrMagnitude == maxValue);
                    Vector2 normalizedTouch = touches[maxIndex].deltaPosition / scaleFactor;

                    PanInternal(normalizedTouch);
                    // This should not have inertia so no prev and current values needed
                }
            }
        }

        Vector2 GetNormalizedPositionOfCenterPoint(Vector2 centerPoint)
        {
            Vector2 bottomPointOffset = GetBottomOffsetOfCenterPoint(centerPoint);
            Vector2 actualScrollValuesInPixels = new Vector2(
                _scrollPanel.HorizontalPixelScrollValue, _scrollPanel.VerticalPixelScrollValue);
            // Negative on an axis where the content is bigger than the viewport; positive where it
            // is smaller.
            Vector2 contentOverflow =
                _scrollPanel.Viewport.rect.size - _contentPanel.RectTransform.rect.size;
            if (contentOverflow.x > 0)
            {
                // Half the spare space is taken off where the content is smaller than the
                // viewport; for example a 800 viewport and 600 content give an overflow of 200 and
                // a shift of 100.
                actualScrollValuesInPixels.x -= contentOverflow.x / 2f;
            }
            if (contentOverflow.y > 0)
            {
                actualScrollValuesInPixels.y -= contentOverflow.y / 2f;
            }
            // Result is in content fractions; for example a scroll of 100, a centre offset of 50
            // and content 1000 wide give 0.15.
            Vector2 normalizedPositionOfCenterOnNewContent =
                (actualScrollValuesInPixels + bottomPointOffset) / _contentPanel.RectTransform.rect.size;
            return normalizedPositionOfCenterOnNewContent;
        }

        Vector2 GetBottomOffsetOfCenterPoint(Vector2 centerPoint)
        {
            var rect = _scrollPanel.CalculateFlatRectTransform();
            // Offset of the point from the bottom-left corner of the panel's on-screen rect.
            return centerPoint - rect.BottomLeft;
        }

        void PanInternal(Vector2 delta)
        {
            var contentSize = _contentPanel.RectTransform.rect.size;
            Vector2 diff = contentSize - _scrollPanel.Viewport.rect.size;
            // Panning only happens on axes where the content is bigger than the viewport, which
            // also keeps the division off zero.
            if (diff.x > 0)
            {
                // The delta is turned into a fraction of the scrollable range; for example 50
                // pixels over a 500 pixel range takes 0.1 off the normalized position.
                _scrollPanel.HorizontalNormalizedPosition -= delta.x / diff.x;
            }
            if (diff.y > 0)
            {
                _scrollPanel.VerticalNormalizedPosition -= delta.y / diff.y;
            }
        }

        /// <summary>
        /// Zenject injects the input manager and the tickable manager; callers pass the scroll
        /// panel, the content panel and the zoom action.
        /// </summary>
        public class Factory :
            PlaceholderFactory<IMgScrollPanel, IMgControl, Action<float>,
            ScrollPanelTouchPanAndZoomHandler>
        {
        }
    }
}
