/*
 * Contract for an object that raycasts on request into a list the caller supplies.
 */
using System.Collections.Generic;

using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgRaycaster
    {
        Camera eventCamera { get; }

        bool IsNeverRootRaycaster { get; }

        bool IsActive();

        /// <summary>
        /// Returns nothing, so hits reach the caller only through the raycastHits list passed in.
        /// </summary>
        void Raycast(
            MgRaycastContext raycastContext, List<MgRaycastHit> raycastHits);
    }
}
