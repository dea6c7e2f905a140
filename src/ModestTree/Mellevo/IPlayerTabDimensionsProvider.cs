/*
 * Try-pattern source of the player tab's width and height as floats.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IPlayerTabDimensionsProvider
    {
        bool TryGetPlayerTabDimensions(out float width, out float height);
    }
}
