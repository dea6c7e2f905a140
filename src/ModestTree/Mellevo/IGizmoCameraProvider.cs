/*
 * Try-pattern source of a gizmo camera and its render layer, both returned as out parameters.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IGizmoCameraProvider
    {
        bool TryGetGizmoCamera(out Camera camera, out int renderLayer);
    }
}
