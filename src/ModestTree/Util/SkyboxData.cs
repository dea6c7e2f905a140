/*
 * Holds one loaded skybox: its material, reflection cubemap and optional video player. Apply makes
 * it the active environment and restarts the video. Dispose destroys the Unity objects it holds
 * before the base disposal runs.
 */
using System;
using Object = UnityEngine.Object;
using UnityEngine.Video;

namespace ModestTree.Util
{
    public class SkyboxData : DisposableCollectorBase
    {
        public string Name;
        public Guid SourceId;
        public UnityEngine.Material SkyboxMaterial;
        public UnityEngine.Cubemap SkyboxReflection;

        public VideoPlayer Player;

        public void Apply()
        {
            UnityEngine.RenderSettings.skybox = SkyboxMaterial;
            UnityEngine.RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
            UnityEngine.RenderSettings.customReflection = SkyboxReflection;
            // Recomputes ambient lighting from the skybox and reflection just set.
            UnityEngine.DynamicGI.UpdateEnvironment();
            if (Player != null)
            {
                Player.Play();
                // Time is reset after Play so the video starts again from its first frame.
                Player.time = 0;
            }
        }

        public override void Dispose()
        {
            Object.Destroy(SkyboxMaterial);
            Object.Destroy(SkyboxReflection);
            SkyboxMaterial = null;
            SkyboxReflection = null;

            if (Player != null)
            {
                Player.Stop();
                // Destroying the player's GameObject also removes any other components on that
                // object.
                Object.Destroy(Player.gameObject);
            }
            base.Dispose();
        }

        public void Pause()
        {
            Player?.Pause();
        }
    }
}
