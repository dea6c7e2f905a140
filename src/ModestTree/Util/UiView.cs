/*
 * Provides a base component for UI views plus lookups that find a view of a requested type on a
 * GameObject or, optionally, in its descendants. The public getters call a search that first
 * checks the root's own components through a shared static buffer. If that fails and recursion is
 * on, it walks the children depth-first. Only the outermost call throws when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class UiView : MonoBehaviour
    {
        public RectTransform RectTransform
        {
            get
            {
                // The cast throws InvalidCastException when the object has a plain Transform
                // rather than a RectTransform.
                return (RectTransform)transform;
            }
        }

        /// <summary>
        /// This buffer is shared by all calls. It is safe to reuse here because the single-object
        /// lookup finishes with it before any recursion starts.
        /// </summary>
        static readonly List<UiView> s_ViewsBuffer = new List<UiView>();

        public static T GetView<T>(GameObject root) where T : UiView
        {
            return FindView<T>(root, recursive: false, expected: true);
        }

        public static T GetViewInChildren<T>(GameObject root) where T : UiView
        {
            return FindView<T>(root, recursive: true, expected: true);
        }

        public T GetViewInChildren<T>() where T : UiView
        {
            return GetViewInChildren<T>(gameObject);
        }

        static T FindView<T>(GameObject root, bool recursive, bool expected) where T : UiView
        {
            var result = FindView<T>(root);

            if (result != null)
            {
                return result;
            }

            if (recursive)
            {
                // Search children
                for (int i = 0; i < root.transform.childCount; i++)
                {
                    // Passing expected: false makes nested calls return null instead of throwing.
                    // A whole child subtree is searched before the next sibling.
                    result = FindView<T>(root.transform.GetChild(i).gameObject, true, expected: false);

                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            if (expected)
            {
                throw new InvalidCastException("Prefab '" + root.name + "' is missing '" + typeof(T).Name + "' component.");
            }

            return null;
        }

        static T FindView<T>(GameObject root) where T : UiView
        {
            // avoid allocations with s_ViewsBuffer
            s_ViewsBuffer.Clear();
            root.GetComponents(s_ViewsBuffer);

            T view = null;
            // The first component, in GetComponents order, whose type is T or derives from T wins.
            // For example, T = UiView matches a MyView : UiView component.
            foreach (var match in s_ViewsBuffer)
            {
                // "derived from" allows us to search for a 'base' view (e.g. UiView) and get the concrete type
                if (typeof(T).IsAssignableFrom(match.GetType()))
                {
                    view = (T)match;
                    break;
                }
            }
            // Clearing again releases the component references the static list would otherwise
            // keep alive.
            s_ViewsBuffer.Clear();
            return view;
        }
    }
}
