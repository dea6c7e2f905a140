/*
 * Makes Skybox/Panoramic materials from any texture, or from a video player whose frames are
 * redirected into a temporary render texture that the material samples.
 */
using UnityEngine;
using UnityEngine.Video;

namespace ModestTree.Util
{
    public static class VideoUtil
    {
        /// <summary>
        /// Creates a Material that can be used with Skybox/Panoramic.
        /// This expects a 360 degree panoramic video.
        /// </summary>
        public static Material CreateMaterialFor360Video(VideoPlayer videoPlayer)
        {
            // Sized from the player's current texture, which must already exist; depth 0 requests
            // no depth buffer.
            var tempTexture = RenderTexture.GetTemporary(
                videoPlayer.texture.width,
                videoPlayer.texture.height,0);
            videoPlayer.targetTexture = tempTexture;

            return CreateMaterialForPanoramic(tempTexture);
        }

        public static Material CreateMaterialForPanoramic(Texture texture)
        {
            var shader = Shader.Find("Skybox/Panoramic");
            Assert.IsNotNull(shader, $"Could not find skybox shader 'Skybox/Panoramic'!");

            var material = new Material(shader);
            material.SetTexture("_MainTex", texture);
            return material;
        }
    }
}
