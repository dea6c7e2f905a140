using System;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The sprites a selectable swaps to in its highlighted, pressed and disabled states; a null
    /// sprite keeps the normal one.
    /// </summary>
    [Serializable]
    public struct MgSpriteState
    {
        public Sprite highlightedSprite;
        public Sprite pressedSprite;
        public Sprite disabledSprite;

        // The engine's selectable takes its state sprites as a SpriteState.
        public static implicit operator SpriteState(MgSpriteState source)
        {
            return new SpriteState
            {
                highlightedSprite = source.highlightedSprite,
                pressedSprite = source.pressedSprite,
                disabledSprite = source.disabledSprite,
            };
        }
    }
}
