/*
 * Ties the non-VR scene camera to avatar syncing. It follows whichever camera SceneManager
 * currently publishes. Each Tick it sends that camera's pose to the explorer client, with the
 * position converted through the model scale and the scale itself also sent. Each LateTick it
 * syncs avatar positions to the camera. Beacon positions applied by the base class move and aim
 * the camera instead.
 */
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarHandler : AvatarHandlerBase, ILateTickable, ITickable
    {
        private readonly NonVrSettings _nonVrSettings;
        private readonly SceneManager _sceneManager;
        private readonly ModelManager _modelManager;

        private IMtCamera _camera;

        public AvatarHandler(
            NonVrSettings nonVrSettings,
            SceneManager sceneManager,
            ModelManager modelManager)
        {
            _nonVrSettings = nonVrSettings;
            _sceneManager = sceneManager;
            _modelManager = modelManager;
        }

        public override void Initialize()
        {
            // The subscription is disposed together with this handler through AddTo. Until a
            // camera is published, _camera stays null and both tick methods do nothing.
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);

            base.Initialize();
        }

        public void LateTick()
        {
            if (_camera != null)
            {
                // Read in LateTick so the position includes any camera movement made during this
                // frame's Tick.
                var cameraPosition = _camera.UnityCamera.transform.position;
                SyncAvatarPositions(cameraPosition);
            }
        }

        public void Tick()
        {
            // _explorerClient and _initialized come from the base class; nothing is sent while
            // disconnected or before base initialization.
            if (!_explorerClient.IsConnected.Value || !_initialized)
                return;

            if (_camera != null)
            {
                _explorerClient.SetPlayerState(_camera.UnityCamera.transform.position.InverseScaleBy(_modelManager.ScaleVector), _camera.UnityCamera.transform.rotation, _modelManager.ScaleVector);
            }
        }

        [System.Serializable]
        public class NonVrSettings
        {
            public float BaseOffset;
            public float TorsoOffset;
        }

        protected override void ApplyBeaconPosition(Vector3 beaconPosition, Vector3 userPosition, Vector3 facingDirection)
        {
            if (_camera != null)
            {
                // The length of facingDirection becomes the focus distance, so the caller's vector
                // carries both aim and distance.
                _camera.FocusDistance = facingDirection.magnitude;
                // The camera is lowered by both offsets; a user at y 1.7 with TorsoOffset 0.5 and
                // BaseOffset 0.2 puts the camera at y 1.0.
                _camera.Position = userPosition - (_nonVrSettings.TorsoOffset + _nonVrSettings.BaseOffset) * Vector3.up;
                _camera.Rotation = Quaternion.LookRotation(facingDirection, Vector3.up);
                if (_camera is PlayerCamera playerCamera)
                {
                    // A PlayerCamera is synced at once so the new pose takes effect immediately.
                    playerCamera.SyncImmediate();
                }
            }
        }

        private void OnSceneCameraChanged(IMtCamera camera)
        {
            _camera = camera;
        }
    }
}
