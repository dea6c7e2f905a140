/*
 * Turns an MgList, a search input field and a select-all toggle into a list of generic items, each
 * shown with its own display text and a selected flag. Add stores a wrapper (item, id, display
 * text) on each row under RowIdKey and a bool under SelectedKey. Filtering, selection, counting
 * and enumeration all read these tags back from List.Rows. Typing in the field hides rows whose
 * text doesn't match, then re-syncs the select-all toggle and the scrollbar. Clicking a row flips
 * its selection, and the select-all toggle sets every visible row.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine.UI;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    // frontend implementation of the UiListStandardController
    //
    // - maintains a list of generic elements
    // - display name can be different than the value
    // - supports Select All checkbox
    // - supports live filtering via search textbox
    public class FrontendPopupList<ListItemType> : IEnumerable<ListItemType>
    {
        /// <summary>
        /// Fetched under the fixed id "List"; every subscription made here is tied to its lifetime
        /// through AddTo(List).
        /// </summary>
        public MgList List { get; private set; }
        public MgInputField InputField { get; private set; }
        public MgToggle SelectAllToggle { get; private set; }

        /// <summary>
        /// Rows shown at once, and also the count of visible rows above which the vertical
        /// scrollbar appears.
        /// </summary>
        private const int ListSize = 6;
        private const string RowIdKey = "RowId";
        private const string RowTextKey = "RowText";
        /// <summary>
        /// SelectedKey holds the row's selection as a bool, which is the source read by
        /// GetSelectedItems and RefreshSelectAllToggle.
        /// </summary>
        private const string SelectedKey = "Selected";

        /// <summary>
        /// Wrapper kept as a row tag so the item, its id and its display text travel with the row
        /// model.
        /// </summary>
        private class FrontendPopupListItem
        {
            public ListItemType Item;
            public string Id;
            public string DisplayText;
        }

        public FrontendPopupList(UiObjectRegistry uiRegistry, string inputFieldId, string selectAllToggle)
        {
            List = uiRegistry.Get<MgList>("List");
            InputField = uiRegistry.Get<MgInputField>(inputFieldId);
            SelectAllToggle = uiRegistry.Get<MgToggle>(selectAllToggle);

            List.FixedRowCount = ListSize;

            // Rows are labelled when a view is attached to them, which is why selection is kept in
            // tags rather than only in the toggle widget.
            List.ViewAttachedStream.Subscribe(PopulateLessonRow).AddTo(List);
            InputField.ValueChangeStream.Subscribe(UpdateFilter).AddTo(List);
            SelectAllToggle.ValueChangeStream.Subscribe(SelectAllMouseClick).AddTo(List);
        }

        public int Count
        {
            // Counts every row, including ones hidden by the filter, so the indexer and the
            // enumerator cover hidden rows too.
            get{ return List.Rows.Count;}
        }

        public ListItemType this[int index]
        {
            get { return List.Rows[index].GetTag<FrontendPopupListItem>(RowIdKey).Item; }
            // This stores the item in the row's FrontendPopupListItem, which the filter and
            // selection code read from RowIdKey.
            set { List.Rows[index].GetTag<FrontendPopupListItem>(RowIdKey).Item = value; }
        }

        public void UpdateFilter(string displayTextFilter)
        {
            // A null or empty filter shows every row.
            if (string.IsNullOrEmpty(displayTextFilter))
            {
                foreach (var row in List.Rows)
                {
                    row.IsVisible = true;
                }
            }
            else
            {
                foreach (var row in List.Rows)
                {
                    var rowItem = row.GetTag<FrontendPopupListItem>(RowIdKey);
                    // Case-insensitive substring match, e.g. filter "ann" keeps "Joanna" and hides
                    // "Bob".
                    row.IsVisible = rowItem.DisplayText.CaseInsensitiveContains(displayTextFilter);
                }
            }

            // Visibility changed, so the select-all state and the scrollbar must be recomputed
            // from the visible rows.
            RefreshSelectAllToggle();
            RefreshListScrollbarVisibility();
        }

        public void Add(ListItemType item, string id, string displayText)
        {
            var popupListItem = new FrontendPopupListItem(){Item = item, Id = id, DisplayText = displayText};

            var rowModel = List.AddRow(popupListItem);
            rowModel.SetTag(RowIdKey, popupListItem);
            // Every new row starts unselected.
            rowModel.SetTag(SelectedKey, false);

            // Each click is marked used and flips only that row; the subscription lives as long as
            // the list, not the row.
            rowModel.MouseClickStream.Use().Subscribe(_ => TogglePlayer(rowModel)).AddTo(List);

            // Recounts visible rows so the scrollbar appears once more than ListSize are visible.
            RefreshListScrollbarVisibility();
        }

        public void Clear()
        {
            List.ClearRows();
        }

        public List<ListItemType> GetSelectedItems()
        {
            var selectedItems = new List<ListItemType>();

            foreach (var row in List.Rows)
            {
                // Reads the tag, not the toggle widget, and includes rows that the filter
                // currently hides.
                if (row.GetTag<bool>(SelectedKey))
                {
                    selectedItems.Add(row.GetTag<FrontendPopupListItem>(RowIdKey).Item);
                }
            }

            return selectedItems;
        }

        private void PopulateLessonRow(MgList.RowModel rowModel)
        {
             // Restores the label and the check state onto the view from the row's tags.
             var controller = UiListStandardController.GetRow(rowModel);

            if (rowModel.HasTag(RowIdKey))
            {
                controller.View.Label.text = rowModel.GetTag<FrontendPopupListItem>(RowIdKey).DisplayText;
            }
            else
            {
                // A row without the wrapper tag gets a placeholder label and is disabled.
                controller.View.Label.text = "No row item found";
                rowModel.IsEnabled = false;
            }

            if (rowModel.HasTag(SelectedKey))
            {
                SetPlayerToggle(rowModel, rowModel.GetTag<bool>(SelectedKey));
            }
        }

        private void RefreshSelectAllToggle()
        {
            // Starts true and is cleared by any visible, unselected row; hidden rows are ignored.
            var selectedAllRows = true;
            var rowsVisible = 0;

            foreach (var row in this.List.Rows)
            {
                if (row.IsVisible)
                {
                    rowsVisible += 1;

                    if (!row.GetTag<bool>(SelectedKey))
                    {
                        selectedAllRows = false;
                    }
                }
             }

            // With no visible rows (e.g. the filter matches nothing) the toggle is turned off even
            // though selectedAllRows stayed true.
            SelectAllToggle.isOn = selectedAllRows && rowsVisible > 0;
        }

        private void RefreshListScrollbarVisibility()
        {
            var visibleRows = 0;

            foreach (var row in List.Rows)
            {
                if (row.IsVisible)
                {
                    visibleRows+=1;
                }
            }

            // For example, 6 visible rows hide the scrollbar and 7 show it.
            List.VerticalScrollbar.gameObject.SetActive(visibleRows > ListSize);
        }

        private void TogglePlayer(MgList.RowModel rowModel)
        {
            var userToggle = UiListStandardController.GetRow(rowModel).View.Registry.Get<MgToggle>("UserToggleBox");
            // The new state is the inverse of the on-screen "UserToggleBox", not of the
            // SelectedKey tag.
            SetPlayerToggle(rowModel, !userToggle.isOn);

            RefreshSelectAllToggle();
        }

        private void SetPlayerToggle(MgList.RowModel rowModel, bool isOn)
        {
            var controller = UiListStandardController.GetRow(rowModel);

            // Without a view registry only the tag is updated; PopulateLessonRow applies it to the
            // toggle later.
            if (controller.View.Registry != null)
            {
                controller.View.Registry.TryGet<MgToggle>("UserToggleBox").isOn = isOn;
            }

            rowModel.SetTag(SelectedKey, isOn);
        }

        private void SelectAllMouseClick(bool isOn)
        {
            // Acts only while the toggle's ModifiedStream currently holds true; otherwise the
            // value change is ignored.
            if (!SelectAllToggle.ModifiedStream.Value)
                return;

            foreach (var row in List.Rows)
            {
                // Rows hidden by the filter keep their current selection.
                if (row.IsVisible)
                {
                    SetPlayerToggle(row, isOn);
                }
            }
        }

        public IEnumerator<ListItemType> GetEnumerator()
        {
            // Yields by index over all rows, hidden ones included.
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
