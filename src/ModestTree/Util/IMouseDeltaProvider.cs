/*
 * Abstracts the source of mouse movement, returned as a Vector2 delta.
 */
using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Util
{
    public interface IMouseDeltaProvider
    {
        Vector2 GetMouseDelta();
    }
}
