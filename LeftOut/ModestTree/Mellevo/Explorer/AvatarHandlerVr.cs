/*
 * Drives a VR player's avatar from the headset and hand controllers. Tick reads the headset, keeps
 * the floor height found by a downward raycast and reduces head rotation to yaw. It also gathers
 * the hand poses and stores the head position in _viewPosition, then, once _initialized is set,
 * sends the pose through Client.SetPlayerState. LateTick passes the current headset position
 * together with that stored position to SyncAvatarPositions. ApplyBeaconPosition moves the VRTK
 * rig rather than the avatar.
 */
using System;
using UnityEngine;
using Zenject;
using VRTK;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarHandlerVr : AvatarHandlerBase, ILateTickable, ITickable
    {
        public AvatarHandlerVr(
            [Inject(Id = "RightController")]VrControllerHandler rightController,
            [Inject(Id = "LeftController")]VrControllerHandler leftController)
        {
            _rightController = rightController;
            _leftController = leftController;
        }
        public void LateTick()
        {
            var head = VRTK_DeviceFinder.HeadsetTransform();
            if(head != null)
                SyncAvatarPositions(head.position, _viewPosition);
        }

        /// <summary>
        /// Casts a ray straight down from the head and takes the first hit's y as the floor height;
        /// null means nothing was found below the head.
        /// </summary>
        private float? GuessPlayHeight(Transform head)
        {
            RaycastHit hit;
            if(Physics.Raycast(head.position, Vector3.down, out hit) && hit.collider != null)
            {
                return hit.point.y;
            }
            return null;
        }
        private Vector3 GuessDirection(float playHeight, Transform head)
        {
            var flattenedHeadForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // When the head is upside down, for example tilted back past vertical, the flattened
            // forward points behind the player, so it is flipped back to the facing side.
            if(Vector3.Dot(head.up, Vector3.up) < 0)
            {
                flattenedHeadForward *= -1;
            }
            return flattenedHeadForward;
        }

        public void Tick()
        {
            var head = VRTK_DeviceFinder.HeadsetTransform();
            if(head == null)
                return;
            // A missed raycast keeps the last known height; until the first hit, Tick returns
            // early and sends nothing.
            _playHeight = GuessPlayHeight(head) ?? _playHeight;
            if(_playHeight == null)
                return;
            _viewPosition = head.position;

            var forward = GuessDirection((float)_playHeight, head);
            var eulers = Quaternion.LookRotation(forward, (Vector3.up)).eulerAngles;
            // Zeroing pitch and roll leaves only yaw, so the avatar's head turns but never tilts.
            eulers.x = 0;
            eulers.z = 0;
            var headRotation = Quaternion.Euler(eulers);
            var left = VRTK_DeviceFinder.GetControllerLeftHand();
            var right = VRTK_DeviceFinder.GetControllerRightHand();

            // A controller that is disconnected or not found is sent as zero position and identity
            // rotation, together with its connected flag.
            var leftPos = Vector3.zero;
            var leftRot = Quaternion.identity;
            var rightPos = Vector3.zero;
            var rightRot = Quaternion.identity;
            var leftIsConnected = _leftController.IsConnected;
            var rightIsConnected = _rightController.IsConnected;

            if(leftIsConnected && left != null)
            {
                leftPos = left.transform.position;
                leftRot = left.transform.rotation;
            }
            if(rightIsConnected && right != null)
            {
                rightPos = right.transform.position;
                rightRot = right.transform.rotation;
            }
            if(_initialized)
            { 
                    Client.SetPlayerState(head.position, headRotation, leftPos, leftRot,
                        rightPos, rightRot, leftIsConnected, rightIsConnected);
            }
        }
        override protected void ApplyBeaconPosition(Vector3 beaconPosition, Vector3 userPosition, Vector3 facingDirection)
        {
            var myRig = UnityEngine.Object.FindObjectOfType<VRTK_BasicTeleport>();
            // Asks the scene's VRTK teleporter to place the user at userPosition, rotated to face
            // facingDirection around world up.
            myRig.ForceTeleportCompensateForHeadset(userPosition, Quaternion.LookRotation(facingDirection, Vector3.up));
        }
        private float? _playHeight;
        readonly VrControllerHandler _rightController;
        readonly VrControllerHandler _leftController;
        private Vector3 _viewPosition;
    }
}
