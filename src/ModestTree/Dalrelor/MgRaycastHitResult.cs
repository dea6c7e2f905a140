using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// What a raycaster found for a hit: the engine's raycast result, the context it was cast in
    /// (the pointer where it was hit, on the screen of the raycast) and the component that was hit.
    /// </summary>
    public partial class MgRaycastHit
    {
        public RaycastResult RaycastResult { get; set; }

        public MgRaycastContext Context { get; set; }

        Component _hitComponent;

        // For a hit of the input manager's own raycasters, the control it found; on a viewport's
        // raycast blocker, the viewport; none for a control with no game object.
        public Component HitComponent
        {
            get => _hitComponent != null ? _hitComponent : Control is Component control && control.gameObject != null ? control.TryGetComp<MgViewport>() ?? control : null;
            set => _hitComponent = value;
        }

        public GameObject gameObject => RaycastResult.gameObject != null ? RaycastResult.gameObject : HitComponent?.gameObject;

        /// <summary>
        /// A hit that the engine's own raycast found on a component, outside the Mgui raycasters.
        /// </summary>
        public static MgRaycastHit FromRaycastResult(RaycastResult result, Component hitComponent)
        {
            return new MgRaycastHit { RaycastResult = result, HitComponent = hitComponent };
        }
    }
}
