/*
 * Avatar handler for non-VR use: the camera serves as the local viewpoint for avatar syncing and
 * as the player pose sent to the client.
 */
using System;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarHandlerNonVr : AvatarHandlerBase, ILateTickable, ITickable
    {
        private readonly NonVrSettings _settings;
        private readonly IMtCamera _camera;

        public AvatarHandlerNonVr(
            NonVrSettings settings,
            IMtCamera camera)
        {
            _settings = settings;
            _camera = camera;
        }

        public void LateTick()
        {
            // The camera position serves both as the point labels face and as the origin for
            // fading.
            SyncAvatarPositions(_camera.Position, _camera.Position);
        }

        public void Tick()
        {
            if (_initialized)
            {
                // After Reinitialize, the camera pose is sent as the local player's state every
                // frame.
                Client.SetPlayerState(_camera.Position, _camera.Rotation);
            }
        }

        [Serializable]
        public class NonVrSettings
        {
            public float BaseOffset;
            public float TorsoOffset;
        }

        protected override void ApplyBeaconPosition(Vector3 beaconPosition, Vector3 userPosition, Vector3 facingDirection)
        {
            _camera.FocusDistance = facingDirection.magnitude;
            // Places the camera below the user position by both offsets; for example, y 2 with
            // offsets 0.5 and 1 gives y 0.5.
            _camera.Position = userPosition - Vector3.up * (_settings.TorsoOffset + _settings.BaseOffset);
            _camera.Rotation = Quaternion.LookRotation(facingDirection, Vector3.up);
        }
    }
}
