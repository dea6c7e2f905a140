/*
 * Read-only local position, rotation and scale, with no setters for callers.
 */
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public interface IExplorerTransform
    {
        Vector3 LocalPosition { get; }
        Quaternion LocalRotation { get; }
        Vector3 LocalScale { get; }
    }
}
