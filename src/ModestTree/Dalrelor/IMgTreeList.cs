/*
 * A control with a root row, a sort comparison, a factory for row views, a scrollbar, and streams
 * for rows added or removed and for views attached or detached.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using ModestTree.Dalrelor.Unity;
using ModestTree;
using UniRx;
using Comparison = System.Comparison<ModestTree.Dalrelor.IMgTreeListRowModel>;

namespace ModestTree.Dalrelor
{
    // Display a tree (or flat list) of rows
    public interface IMgTreeList : IMgControl
    {
        /// <summary>
        /// The attach and detach streams concern row views; the added and removed streams below
        /// concern row models.
        /// </summary>
        IObservableRx<IMgTreeListRowModel> ViewAttachedStream { get; }
        IObservableRx<IMgTreeListRowModel> ViewDetachedStream { get; }
        IObservableRx<IMgTreeListRowModel> RowAddedStream { get; }
        IObservableRx<IMgTreeListRowModel> RowRemovedStream { get; }

        IEnumerable<IMgTreeListRowModel> Rows { get; }

        IMgTreeListRowModel RootRow { get; }

        IMgTreeListRowViewFactory RowViewFactory { get; set; }

        IMgScrollbar Scrollbar { get; set; }
        IMgControl ContentPanel { get; set; }

        /// <summary>
        /// A System.Comparison delegate: a negative result puts the first row before the second,
        /// zero means a tie, and a positive result puts it after.
        /// </summary>
        Comparison SortFunction { get; set; }

        void ScrollTo(IMgTreeListRowModel focusRow);

        bool AutoHideScrollbar { get; set; }
        bool ScrollOnSelection { get; set; }
        bool ScrollOnDrag { get; set; }

        void ClearRows();
        void ExpandAllRows();
        void CollapseAllRows();

        void SetDirty();
    }
}
