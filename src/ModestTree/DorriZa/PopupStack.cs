/*
 * Lays out a stack of popup windows inside a scaled panel that is created on first layout.
 * PerformLayout builds the panel and an inner stretched content panel, applies the scale, sizes
 * the panel so that after scaling it fills the given bounds, and then lays out each window in list
 * order inside the content panel. Dispose disposes every window, empties the list and destroys the
 * panel.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class PopupStack : WindowStack
    {
        /// <summary>
        /// Local scale applied to the stack's main panel; it also divides the layout size so the
        /// scaled panel still fills its bounds.
        /// </summary>
        Vector3 _scaleFactor = Vector3.one;
        RectTransform _contentPanel;

        public Vector3 Scale
        {
            get { return _scaleFactor; }
            set { _scaleFactor = value; }
        }

        public override RectTransform MainPanel
        {
            get { return _mainPanel; }
        }

        public override void Dispose()
        {
            foreach (var item in _windows)
            {
                item.Dispose();
            }

            _windows.Clear();

            if (_mainPanel != null)
            {
                GameObject.Destroy(_mainPanel.gameObject);
            }

            base.Dispose();
        }

        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            // Panels are created lazily on the first layout and reused afterwards.
            if (_mainPanel == null)
            {
                _mainPanel = new GameObject(Name ?? "Popup Stack").AddComponent<RectTransform>();
                _contentPanel = new GameObject("Popup Windows").AddComponent<RectTransform>();
                _contentPanel.SetParent(_mainPanel);
                _contentPanel.FillToParent();
            }

            if (_mainPanel != null && _mainPanel.localScale != _scaleFactor)
            {
                _mainPanel.localScale = _scaleFactor;
            }

            MainPanel.SetParent(container, false);

            // Dividing by the scale undoes the scaling: bounds 1920 wide with a scale of 2 give a
            // width of 960, which shows as 1920 once scaled. The cast truncates any fraction.
            var width = (int)(bounds.width / _scaleFactor.x);
            var height = (int)(bounds.height / _scaleFactor.y);

            MainPanel.SetRect(HorzAnchor.Stretch, HorzEdge.Center, 0f, width);
            MainPanel.SetRect(VertAnchor.Stretch, VertEdge.Center, 0f, height);

            // Child windows get bounds starting at (0, 0) in the panel's unscaled units.
            _childBounds = new Rect(0f, 0f, width, height);

            for (int i = 0; i < _windows.Count; ++i)
            {
                SetLayout(i);
            }
        }

        protected override void SetLayout(int index)
        {
            // The window's list index is used as its depth, so a window later in the list is given
            // the higher depth.
            _windows[index].SetDepth(index);
            _windows[index].PerformLayout(_contentPanel, _contentPanel, _childBounds);
        }
    }
}
