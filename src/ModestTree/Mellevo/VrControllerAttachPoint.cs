/*
 * Names attachment spots on a VR controller, such as buttons, sticks, grips, canvases and
 * indicators. Members are numbered from zero in declaration order, so inserting one shifts every
 * later value.
 */
using UnityEngine;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public enum VrControllerAttachPoint
    {
        Icon,
        MainMenu,
        MainMenuCanvas,
        InstructionCanvas,
        InventoryItem,
        Indicator,
        Trigger,
        Trackpad,
        TrackpadToolWheel,
        Tip,
        Scroll_Wheel,
        Sys_Button,
        RGrip,
        LGrip,
        Led,
        HandGrip,
        Hand,
        Button,
        Body,
        Base,
        Joystick,
        JoystickToolWheel,
        Thumbstick,
        ThumbstickToolWheel,
        Menu_Button,
        ButtonA,
        ButtonB,
        ButtonX,
        ButtonY,
    }
}
