/*
 * Trades one selectable, given as object, for another returned object.
 */
using UnityEngine;
using ModestTree;

namespace ModestTree.Util
{
    public interface ISelectionSwapper
    {
        object SwapSelection(object selectable);
    }
}
