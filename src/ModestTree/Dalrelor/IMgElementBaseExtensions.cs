/*
 * Extension helpers for IMgElementBase. They expose the tags and tooltip held by the element's
 * Impl, and report active and destroyed state for both Unity and plain C# implementations. They
 * also pass component lookups to the element's gameObject. The state checks try UIBehaviour first,
 * then Behaviour, then any UnityEngine.Object. That order lets Unity's overloaded null comparison
 * catch destroyed objects that are not C# null.
 */
using System;
using ModestTree.Dalrelor.Internal;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    public static class IMgElementBaseExtensions
    {
        public static MgTags GetTags(this IMgElementBase source)
        {
            return source.Impl.Tags;
        }

        public static string GetTooltip(this IMgElementBase source)
        {
            return source.Impl.Tooltip;
        }

        public static void SetTooltip(this IMgElementBase source, string value)
        {
            source.Impl.Tooltip = value;
        }

        public static bool IsActive(this IMgElementBase source)
        {
            if (source == null)
            {
                return false;
            }
            // UIBehaviour derives from Behaviour, which derives from UnityEngine.Object, so the
            // most specific test has to come first or the later branches would shadow it.
            if (source is UIBehaviour ui)
            {
                return ui.IsActive();
            }
            if (source is Behaviour behaviour)
            {
                return behaviour.isActiveAndEnabled;
            }
            // A Unity object that is not a Behaviour counts as active while it is not destroyed;
            // Unity's == reports a destroyed object as equal to null.
            if (source is UnityEngine.Object unityObj)
            {
                return unityObj != null;
            }
            // A non-Unity implementation has no enabled state, so any non-null one is treated as
            // active.
            return true;
        }

        public static bool IsDestroyed(this IMgElementBase source)
        {
            if (source is UIBehaviour ui)
            {
                return ui.IsDestroyed();
            }
            if (source is UnityEngine.Object unityObj)
            {
                return unityObj == null;
            }
            // For non-Unity implementations only a C# null reference counts as destroyed.
            return source == null;
        }

        /// <summary>
        /// These lookups dereference source.gameObject directly, so source must be non-null; they
        /// return whatever the GameObject call returns.
        /// </summary>
        public static T GetComponentInParent<T>(this IMgElementBase source)
        {
            return source.gameObject.GetComponentInParent<T>();
        }

        public static T GetComponentInChildren<T>(this IMgElementBase source, bool includeInactive = false)
        {
            return source.gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public static T GetComponent<T>(this IMgElementBase source)
        {
            return source.gameObject.GetComponent<T>();
        }

        /// <summary>
        /// GetOrAddComp, GetComp and HasComp pass through to the GameObject extensions of the same
        /// names and accept only Component types.
        /// </summary>
        public static T GetOrAddComp<T>(this IMgElementBase source) where T : Component
        {
            return source.gameObject.GetOrAddComp<T>();
        }

        public static T GetComp<T>(this IMgElementBase source) where T : Component
        {
            return source.gameObject.GetComp<T>();
        }

        public static bool HasComp<T>(this IMgElementBase source) where T : Component
        {
            return source.gameObject.HasComp<T>();
        }
    }
}
