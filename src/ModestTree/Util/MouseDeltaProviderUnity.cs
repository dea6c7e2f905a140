/*
 * Reads the per-frame mouse movement from the Unity input axes "Mouse X" and "Mouse Y".
 */
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    public class MouseDeltaProviderUnity : IMouseDeltaProvider
    {
        public Vector2 GetMouseDelta()
        {
            return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        }

        /// <summary>
        /// Zenject factory for creating providers on demand.
        /// </summary>
        public class Factory : PlaceholderFactory<MouseDeltaProviderUnity>
        {
        }
    }

}
