/*
 * Converts between 2D canvas positions and 3D world positions in both directions.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgCanvasWorldCoordinatesConverter
    {
        Vector3 CanvasPositionToWorldPosition(Vector2 canvasPosition);
        Vector2 WorldPositionToCanvasPosition(Vector3 worldPos);
    }
}
