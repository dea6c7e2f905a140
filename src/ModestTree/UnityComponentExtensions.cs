using System;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree
{
    public static class UnityComponentExtensions
    {
        /// <summary>
        /// The object's component of the type; added first when it has none.
        /// </summary>
        public static T GetOrAddComp<T>(this GameObject gameObject) where T : Component
        {
            var component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }

        public static T GetOrAddComp<T>(this Component component) where T : Component
        {
            return component.gameObject.GetOrAddComp<T>();
        }

        /// <summary>
        /// The object's component of the type (a class or an interface), or null when it has none.
        /// </summary>
        public static T TryGetComp<T>(this GameObject gameObject) where T : class
        {
            return gameObject.TryGetComponent<T>(out var component) ? component : null;
        }

        public static T TryGetComp<T>(this Component component) where T : class
        {
            return component.gameObject.TryGetComp<T>();
        }

        /// <summary>
        /// The object's component of the type, which must be there.
        /// </summary>
        public static T GetComp<T>(this GameObject gameObject) where T : class
        {
            var component = gameObject.TryGetComp<T>();
            Assert.IsNotNull(component, "Expected a component of type '{0}' on '{1}'", typeof(T).Name, gameObject.name);
            return component;
        }

        public static T GetComp<T>(this Component component) where T : class
        {
            return component.gameObject.GetComp<T>();
        }

        public static bool HasComp<T>(this GameObject gameObject) where T : class
        {
            return gameObject.TryGetComp<T>() != null;
        }

        public static bool HasComp<T>(this Component component) where T : class
        {
            return component.gameObject.HasComp<T>();
        }

        /// <summary>
        /// The first of the object's components of the type, or null when it has none.
        /// </summary>
        public static T TryGetFirstComp<T>(this GameObject gameObject) where T : class
        {
            return gameObject.TryGetComp<T>();
        }

        /// <summary>
        /// The first of the object's components of the type (a class or an interface), or null.
        /// </summary>
        public static Component TryGetFirstComp(this GameObject gameObject, Type type)
        {
            return gameObject.GetComponent(type);
        }

        /// <summary>
        /// Stretches the rect over its whole parent: anchors at the corners, no offsets.
        /// </summary>
        public static void FillToParent(this RectTransform rectTransform)
        {
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Stretches the rect over its parent's width only; its vertical anchors, height and
        /// position stay as they are.
        /// </summary>
        public static void FillToParentHorizontal(this RectTransform rectTransform)
        {
            rectTransform.anchorMin = new Vector2(0, rectTransform.anchorMin.y);
            rectTransform.anchorMax = new Vector2(1, rectTransform.anchorMax.y);
            rectTransform.offsetMin = new Vector2(0, rectTransform.offsetMin.y);
            rectTransform.offsetMax = new Vector2(0, rectTransform.offsetMax.y);
        }

        public static void GetHorizontalAlignment(this TextAnchor anchor, out bool isLeft, out bool isCenter, out bool isRight)
        {
            isLeft = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.LowerLeft;
            isRight = anchor == TextAnchor.UpperRight || anchor == TextAnchor.MiddleRight || anchor == TextAnchor.LowerRight;
            isCenter = !isLeft && !isRight;
        }

        public static void GetVerticalAlignment(this TextAnchor anchor, out bool isTop, out bool isMiddle, out bool isBottom)
        {
            isTop = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter || anchor == TextAnchor.UpperRight;
            isBottom = anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerRight;
            isMiddle = !isTop && !isBottom;
        }

        /// <summary>
        /// Shows or hides the graphic's game object.
        /// </summary>
        public static void SetActive(this Graphic graphic, bool active)
        {
            graphic.gameObject.SetActive(active);
        }

        /// <summary>
        /// Gives the object and every object below it the tag.
        /// </summary>
        public static void SetTagRecursively(this GameObject gameObject, string tag)
        {
            gameObject.tag = tag;
            for (int i = 0; i < gameObject.transform.childCount; i++)
            {
                gameObject.transform.GetChild(i).gameObject.SetTagRecursively(tag);
            }
        }

        /// <summary>
        /// World position of a point of the rect given in 0..1 of its width and height from its
        /// lower left corner.
        /// </summary>
        public static Vector3 GetWorldPositionFromNormalizedRectPosition(this RectTransform transform, float x, float y)
        {
            var rect = transform.rect;
            return transform.TransformPoint(new Vector3(rect.xMin + rect.width * x, rect.yMin + rect.height * y, 0f));
        }
    }
}
