using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// The drop-down menu window of the docking workspace. It lives on the window stack and stays
    /// hidden until ShowMenu; picking an item with children opens them beside it, picking a leaf
    /// closes the menu and runs the leaf's callback, and a click on the backdrop closes it.
    /// </summary>
    public class WindowMenu : WindowBase
    {
        const float RowHeight = 24.0f;
        const float ColumnWidth = 200.0f;

        readonly MgImage _backdrop;
        readonly List<GameObject> _rows = new List<GameObject>();
        readonly CompositeDisposable _rowSubscriptions = new CompositeDisposable();

        public WindowMenu()
        {
            // The backdrop fills the window area, so a click beside the rows lands on it.
            var backdropObj = new GameObject("Window Menu");
            _backdrop = backdropObj.AddComponent<MgImage>();
            _backdrop.color = new Color(0, 0, 0, 0);
            // Transparent but a raycast target: a press on it reaches the button beside it.
            var backdropButton = backdropObj.AddComponent<MgButton>();
            AddDisposable(backdropButton.Events.ControlPress.Subscribe(_ => Close()));
            backdropObj.SetActive(false);
        }

        public bool IsOpen
        {
            get; private set;
        }

        public override RectTransform MainPanel
        {
            get { return _backdrop.RectTransform; }
        }

        public override string Id
        {
            get { return "WindowMenu"; }
        }

        public override bool IsCloseable
        {
            get { return false; }
        }

        public void ShowMenu(WindowMenuItem root, Vector2 canvasPosition)
        {
            ClearRows();
            IsOpen = true;
            AddColumn(root, canvasPosition);
            _backdrop.gameObject.SetActive(true);
        }

        public void Close()
        {
            ClearRows();
            IsOpen = false;
            _backdrop.gameObject.SetActive(false);
        }

        /// <summary>
        /// The window stack shows every window it holds; the menu shows only while open.
        /// </summary>
        public override void SetActive(bool isActive)
        {
            base.SetActive(isActive && IsOpen);
        }

        void AddColumn(WindowMenuItem parent, Vector2 topLeft)
        {
            var items = parent.Children.ToList();

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var position = topLeft + new Vector2(0, -i * RowHeight);

                var rowObj = new GameObject(item.Text);
                rowObj.transform.SetParent(_backdrop.RectTransform, false);
                var button = rowObj.AddComponent<MgButton>();
                button.interactable = item.IsEnabled;
                // Positions are the canvas's, from its bottom-left corner; a row hangs from its
                // top-left corner.
                button.RectTransform.anchorMin = button.RectTransform.anchorMax = Vector2.zero;
                button.RectTransform.pivot = new Vector2(0, 1);
                button.RectTransform.anchoredPosition = position;
                button.RectTransform.sizeDelta = new Vector2(ColumnWidth, RowHeight);

                var labelObj = new GameObject("Label");
                labelObj.transform.SetParent(rowObj.transform, false);
                var label = labelObj.AddComponent<MgText>();
                label.text = item.Children.Count > 0 ? item.Text + " >" : item.Text;
                label.RectTransform.FillToParent();

                var columnNextToRow = position + new Vector2(ColumnWidth, 0);
                button.Events.ControlPress
                    .Subscribe(_ => OnItemPicked(item, columnNextToRow))
                    .AddTo(_rowSubscriptions);

                _rows.Add(rowObj);
            }
        }

        void OnItemPicked(WindowMenuItem item, Vector2 columnNextToRow)
        {
            if (!item.IsEnabled)
            {
                return;
            }

            if (item.Children.Count > 0)
            {
                AddColumn(item, columnNextToRow);
                return;
            }

            Close();
            item.Callback?.Invoke();
        }

        void ClearRows()
        {
            _rowSubscriptions.Clear();

            foreach (var row in _rows)
            {
                Object.Destroy(row);
            }

            _rows.Clear();
        }

        public override void Dispose()
        {
            ClearRows();
            Object.Destroy(_backdrop.gameObject);
            base.Dispose();
        }

        public class Factory : PlaceholderFactory<WindowMenu>
        {
        }
    }
}
