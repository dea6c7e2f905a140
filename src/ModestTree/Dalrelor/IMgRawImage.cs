/*
 * A graphic that draws a settable texture using settable Uv0 and Uv1 coordinates.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgRawImage : IMgGraphic
    {
        Vector2 Uv0 { get; set; }
        Vector2 Uv1 { get; set; }
        Texture Texture { get; set; }
    }
}
