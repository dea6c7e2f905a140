using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class GameObjectUtil
    {
        /// <summary>
        /// The rendered size of the object and its children: the centre of their joint bounds in the
        /// object's local space, and half their size. Both stay as they were when nothing renders.
        /// </summary>
        public static void MeasureRenderExtents(GameObject gameObject, ref Vector3 centerOffset, ref Vector3 halfExtents)
        {
            var renderers = gameObject.GetComponentsInChildren<Renderer>();

            if (renderers.Length == 0)
            {
                return;
            }

            var bounds = renderers[0].bounds;

            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            centerOffset = gameObject.transform.InverseTransformPoint(bounds.center);
            halfExtents = bounds.extents;
        }
    }
}
