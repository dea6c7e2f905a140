/*
 * Copies a button's four sprites to and from a SpriteBlock. The normal sprite lives on the
 * button's image, and the disabled, highlighted and pressed sprites live in its spriteState.
 * SetSprites writes the image sprite and then assigns a whole new MgSpriteState built from the
 * block's other three sprites.
 */
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Util
{
    public static class UguiExtensions
    {
        public static SpriteBlock GetSprites(this MgButton button)
        {
            return new SpriteBlock()
            {
                NormalSprite = button.image.sprite,
                DisabledSprite = button.spriteState.disabledSprite,
                HighlightedSprite = button.spriteState.highlightedSprite,
                PressedSprite = button.spriteState.pressedSprite,
            };
        }

        public static void SetSprites(this MgButton button, SpriteBlock spriteBlock)
        {
            button.image.sprite = spriteBlock.NormalSprite;

            button.spriteState = new MgSpriteState()
            {
                disabledSprite = spriteBlock.DisabledSprite,
                highlightedSprite = spriteBlock.HighlightedSprite,
                pressedSprite = spriteBlock.PressedSprite,
            };
        }
    }
}
