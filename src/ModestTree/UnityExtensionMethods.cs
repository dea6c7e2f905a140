/*
 * Extension helpers for Unity transforms, game objects, vectors and render textures. Hierarchy
 * walks are recursive and lazy: GetDescendants goes depth-first, GetParents goes upward to the
 * root, and the path builders join names with slashes from the root side down to the given
 * transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using Debug = ModestTree.Log;

namespace ModestTree
{
    public static class UnityExtensionMethods
    {
        /// <summary>
        /// Transform.position returns a copy, so the axis is changed on a local and assigned back;
        /// this and the Y and Z setters work in world space.
        /// </summary>
        public static void SetX(this Transform transform, float x)
        {
            var pos = transform.position;
            pos.x = x;
            transform.position = pos;
        }

        public static void SetY(this Transform transform, float y)
        {
            var pos = transform.position;
            pos.y = y;
            transform.position = pos;
        }

        public static void SetZ(this Transform transform, float z)
        {
            var pos = transform.position;
            pos.z = z;
            transform.position = pos;
        }

        /// <summary>
        /// Yields direct children in sibling order, reading childCount again on each step.
        /// </summary>
        public static IEnumerable<Transform> GetChildren(this Transform transform)
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                yield return transform.GetChild(i);
            }
        }

        /// <summary>
        /// Depth-first pre-order that excludes the transform itself: A with children B (holding C)
        /// and D yields B, C, D.
        /// </summary>
        public static IEnumerable<Transform> GetDescendants(this Transform transform)
        {
            foreach (var child in transform.GetChildren())
            {
                yield return child;
                foreach (var c in child.GetDescendants())
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// GetComponentsInChildren without arguments includes the object itself but skips inactive
        /// children, so those keep their layer, unlike SetLayerRecursively.
        /// </summary>
        public static void SetHierarchyLayer(this GameObject gameObject, int layer)
        {
            foreach (var child in gameObject.GetComponentsInChildren<Transform>())
            {
                child.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Starts from the first renderer's bounds and grows to take in each later one; with no
        /// renderers it returns a zero-size box at the object's position.
        /// </summary>
        public static Bounds GetHierarchyBounds(this GameObject gameObject)
        {
            var bounds = new Bounds(gameObject.transform.position, Vector3.zero);
            bool hasBounds = false;

            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>())
            {
                if (hasBounds)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                else
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
            }

            return bounds;
        }

        /// <summary>
        /// GetParentsAndSelf runs from the transform up to the root, so it is reversed to put the
        /// root first, as in Root/Arm/Hand, with no leading slash unlike GetTransformPath.
        /// </summary>
        public static string GetFullTransformPath(this Transform transform)
        {
            return String.Join("/", transform.GetParentsAndSelf().Reverse()
                .Select(x => x.name).ToArray());
        }

        public static IEnumerable<Transform> GetParentsAndSelf(this Transform transform)
        {
            yield return transform;

            foreach (var transformParens in transform.GetParents())
            {
                yield return transformParens;
            }
        }

        /// <summary>
        /// Yields the parent, then that parent's ancestors, ending at the root; a root transform
        /// yields nothing.
        /// </summary>
        public static IEnumerable<Transform> GetParents(this Transform transform)
        {
            if (transform.parent == null)
            {
                yield break;
            }

            yield return transform.parent;

            foreach (var transformParens in transform.parent.GetParents())
            {
                yield return transformParens;
            }
        }

        /// <summary>
        /// Same order as the enumerable overload, appended to the caller's buffer without clearing
        /// it first.
        /// </summary>
        public static void GetParents(this Transform transform, List<Transform> buffer)
        {
            if (transform.parent == null)
            {
                return;
            }

            buffer.Add(transform.parent);
            transform.parent.GetParents(buffer);
        }

        public static CameraMonoBehaviourEvents CameraEvents(this Camera camera)
        {
            return camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>(); 
        }

        /// <summary>
        /// ReadPixels copies from the currently active render target, not from renderTexture
        /// itself, so renderTexture must be active before this call.
        /// </summary>
        public static Texture2D ConvertToTexture2D(this RenderTexture renderTexture)
        {
            var texture = new Texture2D(renderTexture.width, renderTexture.height);
            var rect = new Rect(0, 0, renderTexture.width, renderTexture.height);
            texture.ReadPixels(rect, 0, 0);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Each call creates a new Texture2D; the sprite covers the whole texture with its pivot at
        /// the centre.
        /// </summary>
        public static Sprite ConvertToSprite(this RenderTexture renderTexture)
        {
            return Sprite.Create(
                renderTexture.ConvertToTexture2D(),
                new Rect(0, 0, renderTexture.width, renderTexture.height),
                new Vector2(0.5f, 0.5f));
        }

        public static Vector3 ToVector3(this Vector2 vec)
        {
            return new Vector3(vec.x, vec.y, 0);
        }

        public static Vector2 ToVector2(this Vector3 vec)
        {
            return new Vector2(vec.x, vec.y);
        }

        /// <summary>
        /// Each component divided by the scale's: undoes Vector3.Scale, e.g. a world position
        /// back into the unscaled model's space.
        /// </summary>
        public static Vector3 InverseScaleBy(this Vector3 vec, Vector3 scale)
        {
            return new Vector3(vec.x / scale.x, vec.y / scale.y, vec.z / scale.z);
        }

        /// <summary>
        /// Component-wise reciprocal, e.g. (2, 4, 0.5) gives (0.5, 0.25, 2); a zero component gives
        /// infinity under float division.
        /// </summary>
        public static Vector3 OneOver(this Vector3 vec)
        {
            return new Vector3(1f / vec.x, 1f / vec.y, 1f / vec.z);
        }

        /// <summary>
        /// Counter-clockwise rotation for positive degrees: (1, 0) rotated by 90 gives about (0,
        /// 1). The original components are kept in tx and ty because v.x is overwritten before v.y
        /// is computed.
        /// </summary>
        public static Vector2 Rotate(this Vector2 v, float degrees) {
            var sin = Mathf.Sin(degrees * Mathf.Deg2Rad);
            var cos = Mathf.Cos(degrees * Mathf.Deg2Rad);
            var tx = v.x;
            var ty = v.y;
            v.x = (cos * tx) - (sin * ty);
            v.y = (sin * tx) + (cos * ty);
            return v;
        }

        /// <summary>
        /// Builds the root-first path recursively with a leading slash, e.g. /Root/Arm/Hand.
        /// </summary>
        public static string GetTransformPath(this Transform current)
        {
            if (current.parent == null)
            {
                return "/" + current.name;
            }

            return current.parent.GetTransformPath() + "/" + current.name;
        }

        /// <summary>
        /// Path from just below parent down to transform, leaving out parent's name. For Hand under
        /// Arm under Root with parent Root, s starts as Hand, Arm is prepended to give Arm/Hand,
        /// then Root matches and that is returned; a transform relative to itself gives just its
        /// name, and a parent that is not an ancestor throws.
        /// </summary>
        public static string GetPathRelativeToParent(this Transform transform, Transform parent)
        {
            var s = new StringBuilder();
            s.Append(transform.name);

            if (parent == transform)
            {
                return s.ToString();
            }

            var current = transform.parent;

            while (current != null)
            {
                if (current == parent)
                {
                    return s.ToString();
                }

                s.Prepend("/");
                s.Prepend(current.name);

                current = current.parent;
            }

            throw Assert.CreateException("Parent {0} not found in heirarchy for {1}", parent.name, transform.name);
        }

        /// <summary>
        /// Enumerating a Transform lists its direct children whether active or not, and each one is
        /// recursed into.
        /// </summary>
        public static void SetLayerRecursively(this GameObject theGameObject, int theLayer)
        {
            theGameObject.layer = theLayer;
            foreach (Transform child in theGameObject.transform)
            {
                child.gameObject.SetLayerRecursively(theLayer);
            }
        }

        /// <summary>
        /// The largest scale at which size still fits inside the envelope on both axes, e.g. 0.5
        /// for a 400 x 200 image in a 200 x 300 space.
        /// </summary>
        public static float GetBestFitEnvelopeScale(Vector2 envelope, Vector2 size)
        {
            return Mathf.Min(envelope.x / size.x, envelope.y / size.y);
        }
    }
}
