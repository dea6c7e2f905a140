using System;
using ModestTree.Dalrelor.Internal;
using UnityEngine;
using Object=UnityEngine.Object;

namespace ModestTree.Dalrelor
{
    public static class MgExtensions
    {
        /// <summary>
        /// Prefers controls over elements, and the component itself over a sibling on its game
        /// object; for example, a plain Collider whose game object holds an IMgElementBase yields
        /// that element, while a null component yields null.
        /// </summary>
        public static Component TryGetEventTarget(this Component component)
        {
            if (component == null)
                return null;

            // Depending on the situation, MgPointerEventData sources can either be
            // IMgControl or IMgElement or Unity Components.

            // Pointer events happen on transform.gameObject, but due to limitations
            // of Unity's standard Input API control implementations are commonly attached to
            // a child gameObject.
            return component as IMgControlBase as Component
                ?? component.gameObject.TryGetControl() as Component
                    ?? component as IMgElementBase as Component
                        ?? component.gameObject.TryGetElement() as Component
                            ?? component;
        }

        /// <summary>
        /// Used by TryGetEventTarget to find a control on the same game object; the result is null
        /// when the lookup finds none.
        /// </summary>
        public static IMgControlBase TryGetControl(this GameObject gameObject)
        {
            Assert.IsNotNull(gameObject);
            return gameObject.TryGetFirstComp<IMgControlBase>();
        }

        public static IMgElementBase TryGetElement(this GameObject gameObject)
        {
            Assert.IsNotNull(gameObject);
            return gameObject.TryGetFirstComp<IMgElementBase>();
        }

        public static T[] GetComponentsInChildren<T>(this IMgControlBase source)
        {
            // The cast below requires the control to be a Unity Component.
            Assert.IsType<Component>(source);
            return ((Component)source).GetComponentsInChildren<T>();
        }

        public static bool HasUnityTag(this Component source, string tag)
        {
            Assert.IsNotNull(source);
            Assert.IsNotEmpty(tag);

            return source.CompareTag(tag);
        }

        public static GameObject GetDragSource(this IPointerEventData eventData)
        {
            var result = eventData.pointerDrag;
            // Unity's overloaded comparison treats destroyed objects as null, so this returns a
            // true C# null for them and callers can rely on ?? and ?. checks.
            return result != null ? result : null;
        }

        public static GameObject GetDragTarget(this IPointerEventData eventData)
        {
            var result = eventData.pointerCurrentRaycast.gameObject;
            // Same destroyed-object handling as GetDragSource.
            return result != null ? result : null;
        }
    }
}
