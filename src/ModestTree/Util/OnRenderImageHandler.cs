using System;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Passes the camera's OnRenderImage message on as an event, so that a listener elsewhere can
    /// process the rendered image. Must sit on the camera's game object.
    /// </summary>
    public class OnRenderImageHandler : MonoBehaviour
    {
        public event Action<RenderTexture, RenderTexture> RenderImage = delegate { };

        public void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            RenderImage(source, destination);
        }
    }
}
