using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Whether a modifier key is held, on either side of the keyboard.
    /// </summary>
    public static class UnityUtil
    {
        public static bool IsControlKeyDown
        {
            get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); }
        }

        public static bool IsShiftKeyDown
        {
            get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
        }

        public static bool IsAltKeyDown
        {
            get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); }
        }

        /// <summary>
        /// The components of root and of every child under it, a child's before its parent's, so
        /// the deepest come first. Without includeInactive an inactive child and its subtree are
        /// skipped.
        /// </summary>
        public static IEnumerable<Component> GetComponentsInChildrenBottomUp(GameObject root, bool includeInactive)
        {
            for (int i = 0; i < root.transform.childCount; i++)
            {
                var child = root.transform.GetChild(i).gameObject;
                if (!includeInactive && !child.activeSelf)
                {
                    continue;
                }

                foreach (var component in GetComponentsInChildrenBottomUp(child, includeInactive))
                {
                    yield return component;
                }
            }

            foreach (var component in root.GetComponents<Component>())
            {
                yield return component;
            }
        }
    }
}
