/*
 * Wraps an IMgList with a fixed count of six rows, a text filter field, a select-all toggle and a
 * "no users found" label. Add stores each item with its id and display text as a tag on its row
 * model, next to a selected flag. The selected flag in the tags is the real selection state; row
 * toggle boxes are synced to it whenever a row view attaches. Filtering changes only row
 * visibility, and each change recomputes the select-all toggle and the label from the visible
 * rows.
 */
using System;
using System.Collections.Generic;
using UniRx;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class FrontendPopupList<ListItemType> : IEnumerable<ListItemType>
    {
        private class FrontendPopupListItem
        {
            public ListItemType Item;
            public string       Id;
            public string       DisplayText;
        }

        /// <summary>
        /// Passed to the list's FixedRowCount.
        /// </summary>
        const int ListSize = 6;
        const string RowIdKey = "RowId";
        const string RowTextKey = "RowText";
        const string SelectedKey = "Selected";

        public IMgList List { get; private set; }

        public IMgInputField InputField { get; private set; }

        public IMgToggle SelectAllToggle { get; private set; }

        public IMgText NoUsersFoundText { get; private set; }

        /// <summary>
        /// Counts every row, including rows the filter hides; the indexer and enumerator follow the
        /// same order.
        /// </summary>
        public int Count
        {
            get { return List.Rows.Count; }
        }

        public ListItemType this[int index]
        {
            // The item lives in the FrontendPopupListItem that Add stores under RowIdKey.
            get { return List.Rows[index].Tags.GetTag<FrontendPopupListItem>(RowIdKey).Item; }
            set { List.Rows[index].Tags.GetTag<FrontendPopupListItem>(RowIdKey).Item = value; }
        }

        public FrontendPopupList(IUiRegistry uiRegistry, string inputFieldId, string selectAllToggle, string noUsersFoundText)
        {
            List = uiRegistry.Get<IMgList>("List");
            InputField = uiRegistry.Get<IMgInputField>(inputFieldId);
            SelectAllToggle = uiRegistry.Get<IMgToggle>(selectAllToggle);
            NoUsersFoundText = uiRegistry.Get<IMgText>(noUsersFoundText);

            List.FixedRowCount = ListSize;

            // AddTo(List) ties these subscriptions to the list control, not to any single row.
            List.ViewAttachedStream.Subscribe(PopulateLessonRow).AddTo(List);
            InputField.ValueChangeStream.Subscribe(UpdateFilter).AddTo(List);
            SelectAllToggle.ValueChangeStream.Subscribe(SelectAllMouseClick).AddTo(List);
        }

        public void UpdateFilter(string displayTextFilter)
        {
            // A null or empty filter shows every row. Otherwise, matching is a case-insensitive
            // substring test, so "ann" shows "Joanna".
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
                    var item = row.Tags.GetTag<FrontendPopupListItem>(RowIdKey);

                    row.IsVisible = item.DisplayText.CaseInsensitiveContains(displayTextFilter);
                }
            }

            RefreshSelectAllToggleAndNoUsersFoundText();
        }

        public void Add(ListItemType item, string id, string displayText)
        {
            var listRow = new FrontendPopupListItem
            {
                Item = item,
                Id = id,
                DisplayText = displayText,
            };
            
            var rowModel = List.AddRow(listRow);
            rowModel.Tags.SetTag(RowIdKey, listRow);
            // New rows start unselected; GetSelectedItems and the select-all logic read this tag.
            rowModel.Tags.SetTag(SelectedKey, false);

            // A press on the row flips its selection.
            rowModel.Events.ControlPress.Subscribe(_ =>
            {
                TogglePlayer(rowModel);
            }).AddTo(List);
        }

        public void Clear()
        {
            List.ClearRows();
        }

        public List<ListItemType> GetSelectedItems()
        {
            var list = new List<ListItemType>();

            // Hidden rows are included, so a selection survives filtering.
            foreach (var rowModel in List.Rows)
            {
                if (rowModel.Tags.GetTag<bool>(SelectedKey))
                {
                    list.Add(rowModel.Tags.GetTag<FrontendPopupListItem>(RowIdKey).Item);
                }
            }

            return list;
        }

        void PopulateLessonRow(IMgListRowModel rowModel)
        {
            var rowText = rowModel.View.Label;

            // A row with no item tag is hidden and labelled as missing.
            if (rowModel.Tags.HasTag(RowIdKey))
            {
                rowText.Text = rowModel.Tags.GetTag<FrontendPopupListItem>(RowIdKey).DisplayText;
            }
            else
            {
                rowText.Text = "No row item found";
                rowModel.IsVisible = false;
            }

            // A reattached view takes its check state from the tag, so selection is kept when
            // views are recycled.
            if (rowModel.Tags.HasTag(SelectedKey))
            {
                SetPlayerToggle(rowModel, rowModel.Tags.GetTag<bool>(SelectedKey));
            }

            // The box takes its own click: the user's change of it selects the row, as the row's
            // press does.
            GetUserToggleBox(rowModel).ValueChangeStream.Where(change => change.UserModified)
                .Subscribe(change =>
                {
                    SetPlayerToggle(rowModel, change.IsOn);
                    RefreshSelectAllToggleAndNoUsersFoundText();
                }).AddTo(rowModel.ViewDisposables);

            // Runs on every view attach, so the toggle and label reflect the rows as they appear.
            RefreshSelectAllToggleAndNoUsersFoundText();
        }

        void RefreshSelectAllToggleAndNoUsersFoundText()
        {
            // With three visible rows, two of them selected, the toggle turns off. With no visible
            // rows, it turns off and the "no users found" label shows.
            var allSelected = true;
            var filteredRowCount = 0;

            foreach (var rowModel in List.Rows)
            {
                if (rowModel.IsVisible)
                {
                    filteredRowCount++;

                    if (!rowModel.Tags.GetTag<bool>(SelectedKey))
                    {
                        allSelected = false;
                    }
                }
            }

            SelectAllToggle.IsOn = allSelected && filteredRowCount > 0;
            NoUsersFoundText.gameObject.SetActive(filteredRowCount == 0);
        }

        IMgToggle GetUserToggleBox(IMgListRowModel rowModel)
        {
            // Rows without an attached view have no toggle box, and callers must handle the null.
            if (rowModel.View == null)
            {
                return null;
            }

            var listRow = rowModel.View.Root.GetComponent<MgListRowView>();
            const string toggleBoxId = "UserToggleBox";
            return listRow.GetItem<IMgToggle>(toggleBoxId);
        }

        void TogglePlayer(IMgListRowModel rowModel)
        {
            // A row with no view counts as off, so its press selects it.
            var isOn = GetUserToggleBox(rowModel)?.IsOn ?? false;

            SetPlayerToggle(rowModel, !isOn);

            RefreshSelectAllToggleAndNoUsersFoundText();
        }

        void SetPlayerToggle(IMgListRowModel rowModel, bool isOn)
        {
            var toggle = GetUserToggleBox(rowModel);

            if(toggle != null)
            {
                toggle.IsOn = isOn;
            }

            // The tag is updated even when no toggle box exists, keeping the selection for rows
            // without a view.
            rowModel.Tags.SetTag(SelectedKey, isOn);
        }

        void SelectAllMouseClick(ToggleValueChange value)
        {
            // Programmatic changes, such as the refresh setting IsOn, are ignored, so the refresh
            // does not trigger a select-all.
            if (!value.UserModified)
            {
                return;
            }

            // Applies to every row, including rows the filter hides.
            foreach (var rowModel in List.Rows)
            {
                SetPlayerToggle(rowModel, value.IsOn);
            }
        }

        /// <summary>
        /// Reads Count on each step, so rows added during enumeration are included.
        /// </summary>
        public IEnumerator<ListItemType> GetEnumerator()
        {
            for (int i = 0; i < Count; ++i)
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
