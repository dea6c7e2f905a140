/*
 * Extends the graphic contract with image settings: fill amount and fill method, aspect
 * preservation and image type. It holds both a base sprite and an override sprite.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgImage : IMgGraphic
    {
        float FillAmount
        {
            get;
            set;
        }

        MgImageFillMethod FillMethod
        {
            get;
            set;
        }

        bool PreserveAspect
        {
            get;
            set;
        }

        MgImageType Type
        {
            get;
            set;
        }

        Sprite OverrideSprite
        {
            get;
            set;
        }

        Sprite Sprite
        {
            get;
            set;
        }
    }
}
