/*
 * Exposes graphic rendering state: raycast targeting, tint color, the owning canvas and the
 * material. It also offers timed cross-fades of alpha or color, which can ignore the time scale.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    // Based on MaskableGraphic from Unity
    public interface IMgGraphic : IMgElement
    {
        bool raycastTarget
        {
            get;
            set;
        }

        Color Color
        {
            get;
            set;
        }

        Canvas Canvas
        {
            get;
        }

        Material material
        {
            get;
            set;
        }

        void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale);

        void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha);
    }
}
