/*
 * DrawMode picks between adding points while input is pressed or drawing a shape, and ActionSource
 * tags where an action came from, with None as an option.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public enum DrawMode
    {
        AddPointsWhilePressed,
        Shape
    }

    public enum ActionSource
    {
        None,
        SceneObject,
        HitpointLayer,
        StateTool
    }
}
