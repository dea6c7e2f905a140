/*
 * Holds the cursor as a stack of owner-tagged entries over a fallback value. Owners are matched by
 * reference, and each owner holds at most one entry.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Keeps which mouse cursor shows: the last one pushed by an owner that has not popped it
    /// yet, else the one set as ActiveCursor.
    /// </summary>
    public class CursorManager
    {
        readonly List<KeyValuePair<object, CursorTypes>> _stack = new List<KeyValuePair<object, CursorTypes>>();
        CursorTypes _activeCursor = CursorTypes.Default;

        public CursorManager(Settings settings)
        {
        }

        public CursorTypes ActiveCursor
        {
            // Setting ActiveCursor changes only the fallback; while any owner has a pushed cursor,
            // reads still return the top one.
            get => _stack.Count > 0 ? _stack[_stack.Count - 1].Value : _activeCursor;
            set => _activeCursor = value;
        }

        public void PushCursor(object owner, CursorTypes cursor)
        {
            // A second push by the same owner moves its entry to the top with the new cursor
            // instead of stacking another.
            PopCursor(owner);
            _stack.Add(new KeyValuePair<object, CursorTypes>(owner, cursor));
        }

        public void PopCursor(object owner)
        {
            // Removes the owner's entry wherever it sits in the stack; an owner with no entry
            // changes nothing.
            _stack.RemoveAll(x => x.Key == owner);
        }

        public enum CursorTypes
        {
            Default,
            Normal,
            Arrow,
            Pointer,
            Hand,
            Wait,
            Grab,
            Grab2,
            Grabbing,
            DragV,
            HorzSplit,
            ResizeHorizontal,
            ResizeVertical,
            ResizeLeftRight,
            ResizeNwse,
        }

        [Serializable]
        public class Settings
        {
        }
    }
}
