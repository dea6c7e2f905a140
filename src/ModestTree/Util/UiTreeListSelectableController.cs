/*
 * A pooled controller that, once spawned for an MgTreeList, turns arrow keys into selection moves,
 * expansion and collapse. It finds the current row by scanning unclipped rows for one whose
 * UiTreeListStandardRowController reports selected. It selects through the SelectionManager using
 * a row's UiTreeListSelectableRowController, so rows without one can't be selected. Up and Down
 * wrap around the row list, Left collapses an expanded row or moves to its parent, and Right
 * expands a collapsed row that has children. Dispose returns the instance to its pool, whose
 * OnDespawned drops the key subscription and the tree reference.
 */
using System;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // Attached to the tree in charge of handling key presses related to selection
    public class UiTreeListSelectableController
        : IPoolable<MgTreeList>, IDisposable
    {
        readonly DisposeGroup _subs = new DisposeGroup();
        readonly SelectionManager _selectionManager;
        readonly Pool _pool;

        MgTreeList _treeList;

        public UiTreeListSelectableController(
            Pool pool, SelectionManager selectionManager)
        {
            _selectionManager = selectionManager;
            _pool = pool;
            SetDefaults();
        }

        void SetDefaults()
        {
            _treeList = null;
        }

        public void Dispose()
        {
            _pool.Despawn(this);
        }

        public void OnSpawned(MgTreeList treeList)
        {
            Assert.That(_subs.IsEmpty);
            _treeList = treeList;

            _treeList.KeyPressStream.Subscribe(OnKeyPress).AddTo(_subs);
        }

        void OnKeyPress(MgKeyPressArgs args)
        {
            // With no rows, no key is handled or marked used.
            if (!_treeList.Rows.Any())
            {
                return;
            }

            if (args.KeyCode == KeyCode.DownArrow
                || args.KeyCode == KeyCode.UpArrow)
            {
                // With nothing selected, Up and Down fall through without marking the key used.
                var selected = TryGetSelectedRow();

                if (selected != null)
                {
                    var rows = _treeList.Rows.ToList();
                    var index = rows.IndexOf(selected);

                    // At most one full lap. For example, with 5 rows and the selection at index 4,
                    // Down tries index 0 first. If no other row is unclipped and selectable, the
                    // fifth step lands back on the selected row, which is reselected.
                    for (int i = 0; i < rows.Count; i++)
                    {
                        index = MathUtil.Mod(
                            index + (args.KeyCode == KeyCode.DownArrow ? 1 : -1), rows.Count);

                        var nextRow = rows[index];

                        // Clipped rows are stepped over, as are rows whose selection controller is
                        // missing.
                        if (!nextRow.IsClipped && TrySelectRow(nextRow))
                        {
                            args.Use();
                            break;
                        }
                    }
                    return;
                }
            }
            else if (args.KeyCode == KeyCode.LeftArrow)
            {
                var selected = TryGetSelectedRow();

                if (selected != null)
                {
                    // Left is marked used whenever a row is selected, even when the parent turns
                    // out not to be selectable.
                    args.Use();

                    if (selected.Children.Any() && selected.IsExpanded)
                    {
                        selected.IsExpanded = false;
                    }
                    else
                    {
                        TrySelectRow(selected.Parent);
                    }
                    return;
                }
            }
            else if (args.KeyCode == KeyCode.RightArrow)
            {
                var selected = TryGetSelectedRow();

                // Right is only marked used when it actually expands a row; otherwise the key
                // passes on untouched.
                if (selected != null && selected.Children.Any() && !selected.IsExpanded)
                {
                    args.Use();
                    selected.IsExpanded = true;
                    return;
                }
            }
        }

        bool TrySelectRow(IMgTreeListRowModel row)
        {
            var rowController = UiTreeListSelectableRowController.TryGet(row);

            if (rowController != null)
            {
                // SelectOnly replaces the whole selection with this row's selectable object.
                _selectionManager.SelectOnly(rowController.Selectable);
                return true;
            }

            return false;
        }

        IMgTreeListRowModel TryGetSelectedRow()
        {
            var rows = _treeList.Rows.ToList();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];

                if (row.IsClipped)
                {
                    continue;
                }

                // Uses Get, not TryGet, so every unclipped row is expected to carry a standard row
                // controller.
                var rowController = UiTreeListStandardRowController.Get(row);

                if (rowController.IsSelected)
                {
                    return row;
                }
            }

            return null;
        }

        public void OnDespawned()
        {
            _subs.Flush();
            SetDefaults();
        }

        public class Pool : PoolableMemoryPool<MgTreeList, UiTreeListSelectableController>
        {
        }
    }
}
