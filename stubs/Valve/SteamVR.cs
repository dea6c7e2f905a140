// Stand-in of the SteamVR add-on (namespace Valve.VR): no VR runtime is here, so OpenVR has no
// compositor, controllers report no input and ignore haptic pulses, and the skybox override is kept
// but shown nowhere.
using UnityEngine;

namespace Valve.VR
{
    public enum EVRButtonId
    {
        k_EButton_SteamVR_Touchpad = 32,
        k_EButton_Axis2 = 34,
    }

    public class CVRCompositor
    {
        public void SuspendRendering(bool bSuspend)
        {
        }
    }

    public class OpenVR
    {
        /// <summary>
        /// Null: no VR runtime is running.
        /// </summary>
        public static CVRCompositor Compositor
        {
            get { return null; }
        }
    }

    public class SteamVR_Skybox : MonoBehaviour
    {
        static Texture[] _override;

        public static void SetOverride(Texture front = null, Texture back = null, Texture left = null, Texture right = null, Texture top = null, Texture bottom = null)
        {
            _override = new[] { front, back, left, right, top, bottom };
        }
    }

    public class SteamVR_RenderModel : MonoBehaviour
    {
        public string renderModelName;
    }

    public class SteamVR_Controller
    {
        public class Device
        {
            public Vector2 GetAxis(EVRButtonId buttonId = EVRButtonId.k_EButton_SteamVR_Touchpad)
            {
                return Vector2.zero;
            }

            public void TriggerHapticPulse(ushort durationMicroSec = 500, EVRButtonId buttonId = EVRButtonId.k_EButton_SteamVR_Touchpad)
            {
            }
        }

        public static Device Input(int deviceIndex)
        {
            return new Device();
        }
    }
}
