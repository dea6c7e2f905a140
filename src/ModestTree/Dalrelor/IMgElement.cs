/*
 * An element that also exposes its Unity RectTransform.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgElement : IMgElementBase
    {
        RectTransform RectTransform
        {
            get;
        }
    }
}
