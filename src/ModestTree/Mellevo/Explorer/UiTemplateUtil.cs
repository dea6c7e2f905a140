/*
 * Stretches a UI element to fill its parent, given either a RectTransform or a registry whose root
 * RectTransform is used.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public static class UiTemplateUtil
    {
        public static void FillInParent(UiObjectRegistry partUi)
        {
            FillInParent(partUi.GetRoot<RectTransform>());
        }

        public static void FillInParent(RectTransform rect)
        {
            rect.FillToParent();
        }
    }
}
