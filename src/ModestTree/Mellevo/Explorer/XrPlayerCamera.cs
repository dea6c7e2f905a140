using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The XR player's camera: the headset camera, whose pose the headset drives; a lesson sets only
    /// its clip planes (CameraSettingsData defaults where the lesson gives none).
    /// </summary>
    public class XrPlayerCamera : MtCamera
    {
        readonly Camera _camera;

        public XrPlayerCamera(Camera camera)
            : base(camera)
        {
            _camera = camera;
        }

        public void Reinitialize(PublishData publishData)
        {
            var cameraData = publishData?.CameraData;

            _camera.nearClipPlane = cameraData?.CameraNearClip ?? CameraSettingsData.Defaults.CameraNearClip;
            _camera.farClipPlane = cameraData?.CameraFarClip ?? CameraSettingsData.Defaults.CameraFarClip;
        }
    }
}
