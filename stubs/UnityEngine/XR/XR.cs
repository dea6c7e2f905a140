// Stand-in of the engine's XR modules and packages (UnityEngine.XR, XR management, OpenXR, the XR
// interaction toolkit, the XR origin and composition layers): no headset or controller is
// present; components keep the values set on them and events fire only when raised.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static string loadedDeviceName { get; private set; } = "";
        public static string[] supportedDevices => new string[0];
        public static bool isDeviceActive => false;

        /// <summary>No device is installed: nothing gets loaded.</summary>
        public static void LoadDeviceByName(string deviceName) { }
        public static void LoadDeviceByName(string[] prioritizedDeviceNameList) { }
    }

    public static class XRDevice
    {
        public static string model => "";
        public static float refreshRate => 0f;
    }
}

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject { }

    /// <summary>Has no loader: initialisation completes with no active loader.</summary>
    public sealed class XRManagerSettings : ScriptableObject
    {
        public bool isInitializationComplete { get; private set; }
        public XRLoader activeLoader => null;
        public List<XRLoader> loaders { get; } = new List<XRLoader>();

        public void InitializeLoaderSync() { isInitializationComplete = true; }

        /// <summary>
        /// Returns an already completed Task here; in the package, InitializeLoader is a coroutine
        /// (an IEnumerator) meant to be run with StartCoroutine.
        /// </summary>
        public Task InitializeLoader()
        {
            isInitializationComplete = true;
            return Task.CompletedTask;
        }

        public void DeinitializeLoader() { isInitializationComplete = false; }
        public void StartSubsystems() { }
        public void StopSubsystems() { }
    }

    public sealed class XRGeneralSettings : ScriptableObject
    {
        public static XRGeneralSettings Instance { get; } = new XRGeneralSettings();

        public XRManagerSettings Manager { get; set; } = new XRManagerSettings();
    }
}

namespace UnityEngine.XR.OpenXR
{
    public sealed class OpenXRSettings : ScriptableObject
    {
        public enum RenderMode { MultiPass, SinglePassInstanced }

        public static OpenXRSettings Instance { get; } = new OpenXRSettings();

        public RenderMode renderMode { get; set; } = RenderMode.SinglePassInstanced;
    }
}

namespace UnityEngine.XR.OpenXR.Features.Interactions
{
    public static class HPReverbG2ControllerProfile { public class ReverbG2Controller : InputDevice { } }
    public static class OculusTouchControllerProfile { public class OculusTouchController : InputDevice { } }
    public static class HTCViveControllerProfile { public class ViveController : InputDevice { } }
    public static class ValveIndexControllerProfile { public class ValveIndexController : InputDevice { } }
    public static class KHRSimpleControllerProfile { public class KHRSimpleController : InputDevice { } }
}

namespace Unity.XR.CoreUtils
{
    public class XROrigin : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Camera Camera { get; set; }
        public UnityEngine.GameObject Origin { get; set; }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    public struct InteractionLayerMask
    {
        static readonly List<string> s_Names = new List<string> { "Default" };

        int m_Bits;

        public int value { get => m_Bits; set => m_Bits = value; }

        public static implicit operator int(InteractionLayerMask mask) => mask.m_Bits;
        public static implicit operator InteractionLayerMask(int bits) => new InteractionLayerMask { m_Bits = bits };

        /// <summary>Layer names get bits in the order they are first asked for.</summary>
        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var name in layerNames)
            {
                // An unknown name gets the next free bit here, where the toolkit skips names that
                // are not set up as interaction layers. With only "Default" known (bit 0, mask 1),
                // GetMask("Default", "Hands") adds "Hands" at index 1 and returns 1 | 2 = 3.
                var index = s_Names.IndexOf(name);
                if (index < 0)
                {
                    s_Names.Add(name);
                    index = s_Names.Count - 1;
                }
                mask |= 1 << index;
            }
            return mask;
        }
    }

    public class HoverEnterEventArgs { }
    public class HoverExitEventArgs { }

    [Serializable] public sealed class HoverEnterEvent : UnityEvent<HoverEnterEventArgs> { }
    [Serializable] public sealed class HoverExitEvent : UnityEvent<HoverExitEventArgs> { }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public class XRInputButtonReader
    {
        public InputActionReference inputActionReferencePerformed { get; set; } = new InputActionReference();
    }

    public class XRRayInteractor : MonoBehaviour
    {
        public XRInputButtonReader selectInput { get; set; } = new XRInputButtonReader();
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public abstract class XRBaseInteractable : MonoBehaviour
    {
        public List<Collider> colliders { get; } = new List<Collider>();
        public InteractionLayerMask interactionLayers { get; set; } = -1;
        public HoverEnterEvent hoverEntered { get; set; } = new HoverEnterEvent();
        public HoverExitEvent hoverExited { get; set; } = new HoverExitEvent();
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation
{
    public enum MatchOrientation { WorldSpaceUp, TargetUp, TargetUpAndForward, None }

    public struct TeleportRequest
    {
        public Vector3 destinationPosition;
        public Quaternion destinationRotation;
        public MatchOrientation matchOrientation;
    }

    public class TeleportingEventArgs { }

    [Serializable] public sealed class TeleportingEvent : UnityEvent<TeleportingEventArgs> { }

    /// <summary>Moves the XR origin to the queued destination at once.</summary>
    public class TeleportationProvider : MonoBehaviour
    {
        public Unity.XR.CoreUtils.XROrigin origin { get; set; }

        public bool QueueTeleportRequest(TeleportRequest teleportRequest)
        {
            var target = origin != null ? origin.transform : transform;
            target.position = teleportRequest.destinationPosition;
            // Any mode but None copies the whole destination rotation here; the toolkit's
            // WorldSpaceUp and TargetUp turn only the origin's up direction, and the toolkit
            // applies the move in the provider's update, not inside this call.
            if (teleportRequest.matchOrientation != MatchOrientation.None)
                target.rotation = teleportRequest.destinationRotation;
            return true;
        }
    }

    public abstract class BaseTeleportationInteractable : Interactables.XRBaseInteractable
    {
        public MatchOrientation matchOrientation { get; set; } = MatchOrientation.WorldSpaceUp;
        public bool matchDirectionalInput { get; set; }
        /// <summary>
        /// Nothing raises this event here; in the toolkit it fires when a teleport is made through
        /// the interactable.
        /// </summary>
        public TeleportingEvent teleporting { get; set; } = new TeleportingEvent();
    }

    public class TeleportationArea : BaseTeleportationInteractable { }

    public class TeleportationAnchor : BaseTeleportationInteractable
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning
{
    public class SnapTurnProvider : MonoBehaviour
    {
        public bool enableTurnLeftRight { get; set; } = true;
        public bool enableTurnAround { get; set; } = true;
    }
}

namespace Unity.XR.CompositionLayers
{
    public abstract class LayerData { }

    /// <summary>Keeps its layer data; no compositor draws it.</summary>
    public class CompositionLayer : UnityEngine.MonoBehaviour
    {
        public LayerData LayerData { get; private set; }

        public void ChangeLayerDataType(Type layerDataType)
        {
            LayerData = (LayerData)Activator.CreateInstance(layerDataType);
        }
    }
}

namespace Unity.XR.CompositionLayers.Layers
{
    public class EquirectMeshLayerData : LayerData { }

    public class CylinderLayerData : LayerData
    {
        public float AspectRatio { get; set; } = 1f;
        public float CentralAngleInDegrees { get; set; } = 90f;
        public float Radius { get; set; } = 1f;
    }
}

namespace Unity.XR.CompositionLayers.Extensions
{
    public class TexturesExtension : UnityEngine.MonoBehaviour
    {
        public enum TargetEyeEnum { Both, Individual }

        public TargetEyeEnum TargetEye { get; set; }
        public UnityEngine.Texture LeftTexture { get; set; }
    }
}
