/*
 * Exposes a stick's start and current touch positions, its root panel and the canvas that bounds
 * it.
 */
using ModestTree.Dalrelor;
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IMobileJoyStick
    {
        Nullable<Vector2> StartTouchPosition { get; set; }
        Nullable<Vector2> TouchPosition { get; set; }
        IMgControl RootPanel { get; }
        Canvas Bounds { get; }
    }
}
