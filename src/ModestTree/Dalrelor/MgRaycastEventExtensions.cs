using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public static class MgRaycastEventExtensions
    {
        /// <summary>
        /// Whether the element takes pointer raycasts: a control keeps the flag itself, any other
        /// element passes it to the graphics on its object.
        /// </summary>
        public static void SetUseRaycastEvent(this IMgElementBase source, bool value)
        {
            if (source is IMgControl control)
            {
                control.UseRaycastEvent = value;
                return;
            }
            foreach (var graphic in source.gameObject.GetComponents<Graphic>())
                graphic.raycastTarget = value;
        }
    }
}
