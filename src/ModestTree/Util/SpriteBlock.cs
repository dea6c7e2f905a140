/*
 * Groups four sprites, one per button state, into one serializable struct.
 */
using System;
using UnityEngine;

namespace ModestTree.Util
{
    [Serializable]
    public struct SpriteBlock
    {
        public Sprite NormalSprite;
        public Sprite DisabledSprite;
        public Sprite HighlightedSprite;
        public Sprite PressedSprite;
    }
}
