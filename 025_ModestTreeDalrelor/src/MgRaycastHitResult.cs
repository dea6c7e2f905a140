using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// What a raycaster found for a hit: the engine's raycast result, the context it was cast in
    /// (pointer position local to the hit object) and the component that was hit.
    /// </summary>
    public partial class MgRaycastHit
    {
        public RaycastResult RaycastResult { get; set; }

        public MgRaycastContext Context { get; set; }

        public Component HitComponent { get; set; }

        public GameObject gameObject => RaycastResult.gameObject;
    }
}
