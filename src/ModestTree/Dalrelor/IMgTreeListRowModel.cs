/*
 * A node in the tree list. It links to its parent, children, owning list and attached view, and
 * holds flags for selection, expansion, visibility and clipping, plus layout values. It offers
 * change streams and operations to add, insert, remove and sort rows, cascade expansion and
 * visibility, and push or pop state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Assert = ModestTree.Assert;

namespace ModestTree.Dalrelor
{
    public interface IMgTreeListRowModel
        : IDisposable, IDisposableCollector
    {
        IMgTreeList Owner { get; }

        IMgTreeListRowView View { get; }

        IMgControlEvents Events { get; }
        MgTags Tags { get; }

        /// <summary>
        /// This is a separate disposable set from the row's own disposal, scoped to the row's view.
        /// </summary>
        CompositeDisposable ViewDisposables { get; }

        bool IsVisible { get; set; }
        bool IsSelected { get; set; }
        bool IsExpanded { get; set; }
        bool IsClipped { get; set; }

        /// <summary>
        /// Nullable, so a row can have no RectLocals value at all.
        /// </summary>
        RectLocals? RectLocals { get; set; }
        float LayoutTop { get; }
        float LayoutLeft { get; }
        float LayoutHeight { get; }

        IObservableRx<bool> IsSelectedChangedStream { get; }
        IObservableRx<bool> IsExpandedChangedStream { get; }
        IObservableRx<Unit> ChildrenChangedStream { get; }

        IMgTreeListRowViewFactory ViewFactory { get; set; }

        IMgTreeListRowModel Parent { get; }
        IReadOnlyList<IMgTreeListRowModel> Children { get; }

        /// <summary>
        /// AddRow takes a tag, and InsertRow has overloads with and without one. RemoveRow takes
        /// only a tag, not a row or an index.
        /// </summary>
        IMgTreeListRowModel AddRow(object tag);
        IMgTreeListRowModel InsertRow(int index);
        IMgTreeListRowModel InsertRow(int index, object tag);

        void RemoveRow(object tag);

        void SortChildrenIfNecessary();

        void ScrollIntoView();

        /// <summary>
        /// The expanded state can be applied down to the children or up through the parents;
        /// visibility is applied only up through the parents.
        /// </summary>
        void SetChildrenExpandedState(bool isExpanded);
        void SetParentsExpandedState(bool isExpanded);

        void SetParentsVisibilityState(bool isVisible);

        void MarkSortDirty();

        void ClearChildren();

        IEnumerable<IMgTreeListRowModel> GetAllDescendantsAndSelf();

        void PushState();

        void PopState();
    }
}
