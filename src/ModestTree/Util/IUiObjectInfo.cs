/*
 * Read-only layout data of a UI root: its rect locals, size and position.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public interface IUiObjectInfo
    {
        RectLocals Locals { get; }
        Vector2 Size { get; }
        Vector2 Position { get; }
    }
}
