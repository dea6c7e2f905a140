/*
 * Declares what a mobile joystick exposes: nullable start and current touch positions, a root
 * control panel and a bounding canvas.
 */
using ModestTree.Dalrelor;
using ModestTree.UnityFrontEnd.Input;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Mellevo
{
    public interface IMobileJoyStick
    {
        Vector2? StartTouchPosition { get; set; }
        Vector2? TouchPosition { get; set; }

        IMgControl RootPanel { get; }
        Canvas Bounds { get; }
    }
}
