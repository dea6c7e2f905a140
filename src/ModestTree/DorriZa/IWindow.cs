/*
 * Contract for every window the docking code handles: identity and display properties, cloning,
 * optional focus control, tint and icon, showing or hiding, depth among siblings, and layout into
 * a container rectangle. It extends IDisposable and adds a Disposed event for listeners.
 */
using System;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public interface IWindow : IDisposable
    {
        event Action Disposed;

        string Id
        {
            get;
        }

        string Title
        {
            get;
        }

        bool IsCloneable
        {
            get;
        }

        bool IsCloseable
        {
            get;
        }

        int Limit
        {
            get;
        }

        IWindow Clone();

        IMgControl TryGetFocusControl();

        /// <summary>
        /// WindowBase's defaults return null for both the tint and the icon, so callers must handle
        /// a missing value.
        /// </summary>
        Color? TryGetTabTintColor();

        Sprite TryGetIconSprite();

        void SetActive(bool isActive);

        void SetDepth(int depth);

        void PerformLayout(object parent, RectTransform container, Rect bounds);
    }
}
