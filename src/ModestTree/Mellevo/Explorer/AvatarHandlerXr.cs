/*
 * Streams the local XR user's pose to the explorer client and moves the XR rig when a beacon is
 * applied. Each frame, Tick reads the head camera and both controller roots and sends one combined
 * player state through SetPlayerState, but only while the client is connected and the handler is
 * initialized. LateTick runs after every Tick in the frame and re-syncs avatars against the final
 * camera position. ApplyBeaconPosition teleports the rig instead of moving the avatar directly.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarHandlerXr : AvatarHandlerBase, ILateTickable, ITickable
    {
        private readonly ExplorerXrControllerHandler _xrControllerHandler;
        private readonly ExplorerXrManager _xrManager;
        private readonly ModelManager _modelManager;

        public AvatarHandlerXr(ExplorerXrControllerHandler xrControllerHandler,
            ExplorerXrManager xrManager, ModelManager modelManager)
        {
            _xrControllerHandler = xrControllerHandler;
            _xrManager = xrManager;
            _modelManager = modelManager;
        }

        public void LateTick()
        {
            var cameraTransform = _xrManager.Camera.transform;
            // The null check uses Unity's overloaded equality, so a destroyed camera transform
            // also counts as null here.
            if (cameraTransform != null)
            {
                SyncAvatarPositions(cameraTransform.position);
            }
        }

        public void Tick()
        {
            if (!_explorerClient.IsConnected.Value || !_initialized)
            {
                return;
            }

            var cameraPos = _xrManager.Camera.transform.position;
            var cameraRot = _xrManager.Camera.transform.rotation;
            // Pitch and roll are dropped so only heading is sent. For example, a head looking 30°
            // down while facing 90° sends Euler(0, 90, 0).
            cameraRot = Quaternion.Euler(0f, cameraRot.eulerAngles.y, 0f);
            var leftIsTracked = _xrControllerHandler.IsLeftControllerTracked.Value;
            var rightIsTracked = _xrControllerHandler.IsRightControllerTracked.Value;
            // An untracked controller sends a zero position and default(Quaternion), which is all
            // zeros rather than identity. Only the tracked flags sent alongside tell these apart
            // from a real pose.
            var leftControllerPos = leftIsTracked ? _xrControllerHandler.LeftControllerRoot.position : Vector3.zero;
            var leftControllerRot = leftIsTracked ? _xrControllerHandler.LeftControllerRoot.rotation : default(Quaternion);
            var rightControllerPos = rightIsTracked ? _xrControllerHandler.RightControllerRoot.position : Vector3.zero;
            var rightControllerRot = rightIsTracked ? _xrControllerHandler.RightControllerRoot.rotation : default(Quaternion);
            
            // Only the head position goes through InverseScaleBy with the model's ScaleVector. The
            // controller positions are sent as read, and the scale vector itself travels with the
            // state.
            _explorerClient.SetPlayerState(
                cameraPos.InverseScaleBy(_modelManager.ScaleVector),
                cameraRot,
                leftControllerPos, leftControllerRot,
                rightControllerPos, rightControllerRot,
                leftIsTracked, rightIsTracked,
                _modelManager.ScaleVector);
        }

        protected override void ApplyBeaconPosition(Vector3 beaconPosition, Vector3 userPosition, Vector3 facingDirection)
        {
            // The target rotation looks along facingDirection with world up. TargetUpAndForward
            // makes the rig take both the up and forward axes of that rotation.
            _xrManager.TeleportTo(userPosition, Quaternion.LookRotation(facingDirection, Vector3.up),
                UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation.MatchOrientation.TargetUpAndForward);
        }
    }
}
