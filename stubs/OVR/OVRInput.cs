// Stand-in of the Oculus integration add-on's OVRInput (global namespace): no Oculus controller is
// connected, so axes read zero and vibration is ignored.
using UnityEngine;

public static class OVRInput
{
    public enum Controller
    {
        None = 0,
        LTouch = 0x00000001,
        RTouch = 0x00000002,
    }

    public enum Axis2D
    {
        None = 0,
        PrimaryThumbstick = 0x01,
    }

    public static Vector2 Get(Axis2D virtualMask, Controller controllerMask)
    {
        return Vector2.zero;
    }

    public static void SetControllerVibration(float frequency, float amplitude, Controller controllerMask)
    {
    }
}
