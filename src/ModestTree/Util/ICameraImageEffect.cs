using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Util
{
    // In the same way that unity image effects work, implementers of this will be called
    // before camera rendering functions
    public interface ICameraImageEffect
    {
        /// <summary>
        /// Reads from source and writes the result into destination.
        /// </summary>
        void ApplyImageEffect(RenderTexture source, RenderTexture destination);
    }
}
