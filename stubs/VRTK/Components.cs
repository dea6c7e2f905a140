// Stand-in of the VR toolkit add-on (namespace VRTK): its controller, pointer, teleport, tooltip and
// highlighter components. They keep the values set on them; with no VR device there is no input,
// no pointer drawn and no teleport but the forced one, which moves this object.
using System;
using UnityEngine;

namespace VRTK
{
    public struct ControllerInteractionEventArgs
    {
    }

    public struct DestinationMarkerEventArgs
    {
        public Transform target;
    }

    public delegate void DestinationMarkerEventHandler(object sender, DestinationMarkerEventArgs e);

    public class VRTK_ControllerEvents : MonoBehaviour
    {
        public bool triggerTouched;
        public bool gripPressed;
        public bool gripTouched;
        public bool touchpadPressed;
        public bool touchpadTouched;
        public bool buttonTwoPressed;
        public bool buttonTwoTouched;

        public Vector2 GetTouchpadAxis()
        {
            return Vector2.zero;
        }

        public float GetTriggerAxis()
        {
            return 0f;
        }

        public float GetGripAxis()
        {
            return 0f;
        }
    }

    public class VRTK_ControllerTooltips : MonoBehaviour
    {
        public VRTK_ControllerEvents controllerEvents;

        protected virtual Transform GetTransform(Transform setTransform, SDK_BaseController.ControllerElements findElement)
        {
            return setTransform;
        }
    }

    public class VRTK_Pointer : MonoBehaviour
    {
        bool _pointerActive;

        public virtual void Toggle(bool state)
        {
            _pointerActive = state;
        }

        /// <summary>
        /// Selects what the pointer points at; with no device tracking it, it points at nothing.
        /// </summary>
        public virtual void TriggerAction()
        {
        }
    }

    public class VRTK_StraightPointerRenderer : MonoBehaviour
    {
        public float maximumLength = 100f;
    }

    public class VRTK_BasicTeleport : MonoBehaviour
    {
        /// <summary>
        /// Moves the play area to the destination; there is no headset whose offset it could make up for.
        /// </summary>
        public virtual void ForceTeleportCompensateForHeadset(Vector3 destinationPosition, Quaternion? destinationRotation = null)
        {
            transform.position = destinationPosition;
            if (destinationRotation.HasValue)
            {
                transform.rotation = destinationRotation.Value;
            }
        }
    }

    public class VRTK_DestinationMarker : MonoBehaviour
    {
        public bool enableTeleport = true;

        /// <summary>
        /// Raised when a pointer sets this marker as the destination; no pointer does here.
        /// </summary>
        public event DestinationMarkerEventHandler DestinationMarkerSet;
    }

    public class VRTK_DestinationPoint : VRTK_DestinationMarker
    {
        public static VRTK_DestinationPoint currentDestinationPoint;

        public GameObject hoverCursorObject;

        protected virtual void EnablePoint()
        {
        }

        protected virtual void DisablePoint()
        {
        }

        protected virtual void ResetPoint()
        {
            if (enableTeleport)
            {
                EnablePoint();
            }
            else
            {
                DisablePoint();
            }
        }
    }

    public static class VRTK_Logger
    {
        public enum CommonMessageKeys
        {
            REQUIRED_COMPONENT_MISSING_FROM_GAMEOBJECT,
        }

        public static string GetCommonMessage(CommonMessageKeys messageKey, params object[] parameters)
        {
            switch (messageKey)
            {
                case CommonMessageKeys.REQUIRED_COMPONENT_MISSING_FROM_GAMEOBJECT:
                    return string.Format("{0} requires the {1} component to be available on {2} GameObject{3}.", parameters);
                default:
                    return messageKey.ToString();
            }
        }

        public static void Error(string message)
        {
            Debug.LogError(message);
        }
    }

    public class VRTK_PlayerObject : MonoBehaviour
    {
        public enum ObjectTypes
        {
            Null,
            Highlighter,
        }

        public ObjectTypes objectType;

        public static void SetPlayerObject(GameObject obj, ObjectTypes objType)
        {
            var playerObject = obj.GetComponent<VRTK_PlayerObject>();
            if (playerObject == null)
            {
                playerObject = obj.AddComponent<VRTK_PlayerObject>();
            }
            playerObject.objectType = objType;
        }
    }

    public static class VRTK_SharedMethods
    {
        /// <summary>
        /// Adds a component of the source's type to the destination; the engine has no way to copy its
        /// serialized values here, so the copy keeps its defaults.
        /// </summary>
        public static Component CloneComponent(Component source, GameObject destination, bool copyProperties = false)
        {
            var copy = destination.GetComponent(source.GetType());
            return copy != null ? copy : destination.AddComponent(source.GetType());
        }
    }
}
