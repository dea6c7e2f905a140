using UnityEngine;

namespace ModestTree
{
    /// <summary>
    /// Sizes of a given aspect fitted to an outer size: letterbox is the largest that fits
    /// inside it, envelope the smallest that covers it.
    /// </summary>
    public static class BestFitExtensions
    {
        public static float GetBestFitLetterboxScale(this Vector2 outerSize, Vector2 aspectSize)
        {
            return Mathf.Min(outerSize.x / aspectSize.x, outerSize.y / aspectSize.y);
        }

        public static Vector2 GetBestFitLetterboxSize(this Vector2 outerSize, Vector2 aspectSize)
        {
            return aspectSize * outerSize.GetBestFitLetterboxScale(aspectSize);
        }

        public static Vector2 GetBestFitEnvelopeSize(this Vector2 outerSize, Vector2 aspectSize)
        {
            return aspectSize * Mathf.Max(outerSize.x / aspectSize.x, outerSize.y / aspectSize.y);
        }

        /// <summary>
        /// The names of the transform and its parents from the root down, joined by '/'.
        /// </summary>
        public static string GetPathToTransform(this Transform transform)
        {
            var path = transform.name;
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }
    }
}
