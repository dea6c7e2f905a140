/*
 * Describes one item placed on a board: the board that owns it, the view bound to it, its events,
 * tags and index, whether it is visible and interactable, and a layout rectangle given by left,
 * top, width and height. Callers can set the layout and visibility to position and filter items.
 * ViewFactory can replace the board's view factory for this one item. Streams report when a view
 * is attached to or detached from the item.
 */
using System;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgBoardItem : IDisposableCollector
    {
        IMgBoard Owner
        {
            get;
        }
        IMgBoardItemView View
        {
            get;
        }

        IMgControlEvents Events
        {
            get;
        }

        MgTags Tags
        {
            get;
        }
        int Index
        {
            get;
        }

        // false when filtered out
        bool IsVisible
        {
            get;
            set;
        }

        bool IsInteractable
        {
            get;
            set;
        }

        float LayoutLeft
        {
            get;
            set;
        }

        float LayoutTop
        {
            get;
            set;
        }

        float LayoutWidth
        {
            get;
            set;
        }

        float LayoutHeight
        {
            get;
            set;
        }

        IObservableRx<IMgBoardItem> ViewAttachedStream
        {
            get;
        }
        IObservableRx<IMgBoardItem> ViewDetachedStream
        {
            get;
        }

        // Allows overriding of default view factory for specific item
        IMgBoardItemViewFactory ViewFactory
        {
            get;
            set;
        }

        CompositeDisposable ViewDisposables
        {
            get;
        }

        MgBoardItemClippedStates IsClipped
        {
            get;
        }
    }
}
