/*
 * Selectable-control settings in the style of Unity UI's Selectable: target graphics, transition
 * style, colors, sprite states, navigation and the interactable flag.
 */
using System.Collections.Generic;

using UnityEngine.EventSystems;

using UnityEngine.UI;


namespace ModestTree.Dalrelor
{
    public interface IMgSelectable : IMgControl
    {
        /// <summary>
        /// The property has only a getter, but the IList it returns can still be added to or
        /// cleared.
        /// </summary>
        IList<Graphic> extraTargetGraphics { get; }
        Graphic targetGraphic { get; set; }
        Unity.MgSelectable.Transition transition { get; set; }
        ColorBlock colors { get; set; }
        bool interactable { get; set; }
        Navigation navigation { get; set; }
        SpriteState spriteState { get; set; }
    }
}
