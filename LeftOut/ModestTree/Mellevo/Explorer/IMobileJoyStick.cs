/*
 * Contract exposing an on-screen joystick's optional start and current touch positions, its root
 * panel and its bounding canvas.
 */
using ModestTree;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public interface IMobileJoyStick
    {
        Vector2? StartTouchPosition { get; set; }
        Vector2? TouchPosition { get; set; }
        MgMonoControl RootPanel { get; }
        MgCanvas Bounds { get; }
    }
}
