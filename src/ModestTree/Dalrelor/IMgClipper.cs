/*
 * Declares both sides of clipping: clippers run a clipping pass, and clippable items expose a
 * RectTransform plus cull and clip-rect setters taking a rect and a validity flag.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public interface IMgClippable
    {
        void RecalculateClipping();

        RectTransform Transform
        {
            get;
        }

        void Cull(Rect clipRect, bool validRect);

        void SetClipRect(Rect value, bool validRect);
    }

    public interface IMgClipper
    {
        void PerformClipping();
    }
}
