/*
 * Declares a hook that applies an effect to a given render texture.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public interface ICameraRenderEffect
    {
        void ApplyRenderEffect(RenderTexture renderTexture);
    }
}
