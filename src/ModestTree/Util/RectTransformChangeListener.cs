/*
 * Forwards Unity's RectTransform dimension-change callback for this object to a C# event; with no
 * subscribers the callback does nothing.
 */
using UnityEngine;
using System;

namespace ModestTree.Util
{
    public class RectTransformChangeListener : MonoBehaviour
    {
        public event Action RectTransformDimensionsChange;

        public void OnRectTransformDimensionsChange()
        {
            if (RectTransformDimensionsChange != null)
            {
                RectTransformDimensionsChange();
            }
        }
    }
}
