/*
 * Elements a canvas rebuilds per update phase, with completion callbacks, destroyed state and
 * layout priority.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgCanvasElement
    {
        void Rebuild(MgCanvasUpdate executing);

        Transform transform { get; }

        void LayoutComplete();
        void GraphicUpdateComplete();

        bool IsDestroyed { get; }

        int LayoutPriority { get; }
    }
}
