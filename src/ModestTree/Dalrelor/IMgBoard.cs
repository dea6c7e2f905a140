using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Items are models. Their views come from BoardItemViewFactory, or from an item's own
    /// ViewFactory, and are reported on the attached and detached streams.
    /// </summary>
    public interface IMgBoard : IMgControl, IMgElement
    {
        IReadOnlyList<IMgBoardItem> Items
        {
            get;
        }

        IEnumerable<IMgBoardItem> ActiveItems
        {
            get;
        }

        IEnumerable<IMgBoardItem> VisibleItems
        {
            get;
        }
        // "Content" refers to where the scrollable items are added
        // Adding children to the IMgBoard directly will add them as children
        // to the container that contains the scrollbars
        // instead of scrolling with the content
        RectTransform ContentPanel
        {
            get;
        }

        MgBoardOrigin BoardOrigin
        {
            get;
            set;
        }

        // Can be used to calculate the normalized position of the top left and bottom right
        // optionally get the viewport to do this automatically based
        // on how much of total area is locked into the viewport
        float ContentTotalWidth
        {
            get;
            set;
        }

        float ContentTotalHeight
        {
            get;
            set;
        }

        float ContentWidth
        {
            get;
        }

        float ContentHeight
        {
            get;
        }

        float ZoomScale
        {
            get;
        }

        Comparison<IMgBoardItem> SortFunction
        {
            get;
            set;
        }

        IMgBoardItemViewFactory BoardItemViewFactory
        {
            get;
            set;
        }

        IMgBoardItem AddItem();
        /// <summary>
        /// The tag identifies the item later for FindItemByTag, RemoveItem and RemoveItems.
        /// </summary>
        IMgBoardItem AddItem<T>(T tag);
        void AddItems<T>(IEnumerable<T> tags);

        IMgBoardItem InsertItem<T>(int index, T tag);
        IMgBoardItem FindItemByTag(object tag);

        /// <summary>
        /// Returns whether an item with that tag was found and removed.
        /// </summary>
        bool RemoveItem<T>(T tag);
        void RemoveItems<T>(IEnumerable<T> tags);
        void ClearItems();

        /// <summary>
        /// The view streams fire as views are bound to and released from items. The item streams
        /// fire on add and remove.
        /// </summary>
        IObservableRx<IMgBoardItem> ViewAttachedStream
        {
            get;
        }
        IObservableRx<IMgBoardItem> ViewDetachedStream
        {
            get;
        }
        IObservableRx<IMgBoardItem> ItemAddedStream
        {
            get;
        }
        IObservableRx<IMgBoardItem> ItemRemovedStream
        {
            get;
        }
    }
}
