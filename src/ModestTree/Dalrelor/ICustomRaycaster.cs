/*
 * Declares a raycast hook taking a screen position and a caller-owned list of MgRaycastHit
 * results.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface ICustomRaycaster
    {
        void Raycast(Vector2 screenPos, List<MgRaycastHit> buffer);
    }
}
