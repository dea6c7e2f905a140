using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    // ISubRaycasters are useful for custom types of raycasting that
    // Are called within a MgRaycastColliderHit
    // This allows to further filter results down beyond the initial
    // collider raycast
    //
    // An example of this is in RoundPanel.cs
    public interface ISubRaycaster
    {
        /// <summary>
        /// worldPos is nullable because a world position may be absent. Append hits to buffer;
        /// parentHit is the collider hit being refined.
        /// </summary>
        void Raycast(
            Vector2 viewportPos, Vector3? worldPos,
            MgRaycastCanvasContext canvasContext,
            MgRaycastCameraContext cameraContext,
            MgRaycastHit parentHit, List<MgRaycastHit> buffer);
    }
}
