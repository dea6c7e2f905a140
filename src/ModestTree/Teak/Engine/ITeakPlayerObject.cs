/*
 * Declares a player object identified by a scene id and a name, backed by a Unity GameObject, with
 * enumerable children.
 */
namespace ModestTree.Teak.Engine
{
    using System.Collections.Generic;
    using UnityEngine;
    using ModestTree.Util;

    public interface ITeakPlayerObject
    {
        Pid SceneId { get; }
        string Name { get; }
        GameObject UnityView { get; }
        IEnumerable<ITeakPlayerObject> GetChildren();
    }
}
