/*
 * Convenience extensions on IMgControl: one sets focusability, and the others gather a control's
 * event bubble chain into a list, either appending to a buffer the caller supplies or returning a
 * new one.
 */
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    public static class IMgControlExtensions
    {
        public static void SetFocusable(this IMgControl control, bool focusable)
        {
            control.IsFocusable = focusable;
        }

        /// <summary>
        /// Appends to buffer without clearing it, in the fixed order self, then siblings, then
        /// parents, so earlier entries come first in the resulting chain.
        /// </summary>
        public static void GetEventBubbleControlsSelfSiblingsAndParents(
            this IMgControl control, bool isRaycast, List<IMgControl> buffer)
        {
            control.GetEventBubbleControlsSelf(isRaycast, buffer);
            control.GetEventBubbleControlsInSiblings(isRaycast, buffer);
            control.GetEventBubbleControlsInParents(isRaycast, buffer);
        }

        public static List<IMgControl> GetEventBubbleControlsSelfSiblingsAndParents(
            this IMgControl control, bool isRaycast)
        {
            var buffer = new List<IMgControl>();
            control.GetEventBubbleControlsSelfSiblingsAndParents(isRaycast, buffer);
            return buffer;
        }

        public static List<IMgControl> GetEventBubbleControlsInParents(
            this IMgControl control, bool isRaycast)
        {
            var buffer = new List<IMgControl>();
            control.GetEventBubbleControlsInParents(isRaycast, buffer);
            return buffer;
        }
    }
}
