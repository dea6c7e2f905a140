using System;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    internal static class MgMisc
    {
        public static void Destroy(UnityEngine.Object obj)
        {
            if (obj != null)
            {
                if (Application.isPlaying)
                {
                    // Destroy only takes effect at the end of the frame. Detaching first takes the
                    // object out of its parent's children at once.
                    if (obj is GameObject)
                    {
                        // Do this to avoid destroy weirdness with auto sized layout
                        // groups
                        (obj as GameObject).transform.parent = null;
                    }
                    UnityEngine.Object.Destroy(obj);
                }
                else
                {
                    // Destroy is not allowed outside play mode, so edit-time objects are removed
                    // immediately.
                    UnityEngine.Object.DestroyImmediate(obj);
                }
            }
        }

        public static void DestroyImmediate(UnityEngine.Object obj)
        {
            if (obj != null)
            {
                // Use isEditor instead of !isPlaying since if we use
                // DestroyImmediate while playing that can cause bad side
                // effects - particularly for things created through
                // ScriptableObject.CreateInstance
                if (Application.isEditor)
                {
                    UnityEngine.Object.DestroyImmediate(obj);
                }
                else
                {
                    // In a player build the object stays until the end of the frame.
                    UnityEngine.Object.Destroy(obj);
                }
            }
        }
    }
}
