using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree;
using System;
using System.Linq;
using UniRx;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Dalrelor
{
    // Creates a popup that fills the screen in order to block click events from
    // passing through to whatever is behind the popup
    public class MgClickBlocker : IDisposable
    {
        /// <summary>
        /// The blocker is created as a child of this canvas and stretched to fill it.
        /// </summary>
        private readonly Canvas _canvas;

        private readonly DisposeGroup _blockerDisposables = new DisposeGroup();
        private readonly Subject<bool> _visibleStream = new Subject<bool>();

        private GameObject _blocker;
        private RectTransform _popup;
        private Transform _popupParent;

        public MgClickBlocker(
            Canvas canvas)
        {
            _canvas = canvas;
        }

        /// <summary>
        /// Hides the popup without sending a visibility event.
        /// </summary>
        public void Dispose()
        {
            HidePopup(false);
        }

        public void ShowPopup(RectTransform popup)
        {
            if (popup == null)
            {
                throw new ArgumentException("popup");
            }

            // Note that we don't lock UserInput here
            // It doesn't hurt and we don't want to restart logging all the time
            // Trust that the control is locked already

            if (_blocker == null)
            {
                CreateBlocker();
            }

            Assert.IsNotNull(popup);

            if (_popup != null)
            {
                // Returns the popup already showing to its original parent before another is shown.
                _popup.gameObject.SetActive(false);
                _popup.SetParent(_popupParent);
            }

            // The popup's original parent is stored so that HidePopup can put the popup back under
            // it.
            _popupParent = popup.parent;
            _popup = popup;

            // Moving the popup under the blocker draws it above the dimmed overlay, and clicks on
            // the popup do not reach the blocker.
            _popup.SetParent(_blocker.transform);
            _popup.gameObject.SetActive(true);

            _visibleStream.OnNext(true);
        }

        public void HidePopup(bool sendCallback = true)
        {
            // Note that we don't lock UserInput here
            // It would be weird to use the user input log when the popup
            // isn't open

            if (_popup != null)
            {
                // Detaches the popup before the blocker is destroyed. Otherwise the popup would be
                // destroyed along with it.
                _popup.gameObject.SetActive(false);
                _popup.SetParent(_popupParent);
            }

            if (_blocker != null)
            {
                // HidePopup may run with no blocker, for example from Dispose after the popup was
                // already hidden.
                DestroyBlocker();
            }

            // Subscribers to the visibility stream receive false whenever sendCallback is true,
            // even if no popup was showing.
            if (sendCallback)
            {
                _visibleStream.OnNext(false);
            }
        }

        private void CreateBlocker()
        {
            Assert.IsNull(_blocker);
            _blocker = new GameObject("Blocker");

            var rect = _blocker.AddComponent<RectTransform>();
            rect.SetParent(_canvas.transform);
            rect.FillToParent();

            var blockerImage = _blocker.AddComponent<MgImage>();
            // A semi-transparent black that dims everything behind the popup.
            blockerImage.color = ColorUtil.ChangeAlpha(Color.black, 0.4f);

            var blockerButton = _blocker.AddComponent<MgButton>();
            blockerButton.HoverCursor = CursorManager.CursorTypes.Default;

            // Pressing anywhere on the blocker outside the popup closes the popup and sends the
            // visibility event.
            blockerButton.Events.PointerDown.Subscribe(_ =>
            {
                HidePopup(true);
            }).AddTo(_blockerDisposables);
        }

        private void DestroyBlocker()
        {
            // Drops the pointer-down subscription before the blocker object is destroyed.
            _blockerDisposables.Flush();

            if (_blocker != null)
            {
                GameObject.Destroy(_blocker);
                _blocker = null;
            }
        }
    }
}
