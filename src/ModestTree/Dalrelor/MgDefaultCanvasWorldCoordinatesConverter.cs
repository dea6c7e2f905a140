/*
 * Converts points between a canvas's own 2D coordinates and world space in two steps. Canvas units
 * are first scaled into world-sized lengths, by the canvas scaleFactor outside world-space mode or
 * by its localScale in world-space mode, and are then placed on the plane spanned by the canvas's
 * world corners. That plane's origin and unit axes are cached and rebuilt lazily when the canvas
 * moves or rotates. A resize is picked up only when OnRectTransformDimensionsChange marks the
 * cache dirty.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgDefaultCanvasWorldCoordinatesConverter : IMgCanvasWorldCoordinatesConverter
    {
        readonly Canvas _canvas;

        /// <summary>
        /// Starts dirty so the first axis or conversion request builds the cache.
        /// </summary>
        bool _cachedCanvasInfoDirty = true;
        /// <summary>
        /// Used only to normalise the edge vectors into unit axes.
        /// </summary>
        float _canvasWidth;
        float _canvasHeight;
        Vector3 _canvasXDir;
        Vector3 _canvasYDir;
        Vector3 _canvasOrigin;
        /// <summary>
        /// Last transform pose seen by LazyUpdateCache; a difference from the live transform forces
        /// a rebuild.
        /// </summary>
        Vector3 _savedPosition;
        Quaternion _savedRotation;

        public MgDefaultCanvasWorldCoordinatesConverter(Canvas canvas)
        {
            _canvas = canvas;
        }

        public Vector3 CanvasXAxis
        {
            get
            {
                LazyUpdateCache();
                return _canvasXDir;
            }
        }

        public Vector3 CanvasYAxis
        {
            get
            {
                LazyUpdateCache();
                return _canvasYDir;
            }
        }

        /// <summary>
        /// A resize does not change position or rotation, so without this flag the cached corners
        /// would stay stale.
        /// </summary>
        public void OnRectTransformDimensionsChange()
        {
            _cachedCanvasInfoDirty = true;
        }

        void LazyUpdateCache()
        {
            // Checked on every call, so a moved or rotated canvas is rebuilt even when the flag is
            // clear.
            if (_canvas.transform.position != _savedPosition
                || _canvas.transform.rotation != _savedRotation)
            {
                _cachedCanvasInfoDirty = true;
            }

            if (!_cachedCanvasInfoDirty)
            {
                return;
            }

            _cachedCanvasInfoDirty = false;

            _savedPosition = _canvas.transform.position;
            _savedRotation = _canvas.transform.rotation;

            // Figure out the plane that the canvas lays on
            // To get the x and y axis, we do the following:
            // Get the location of the 4 corners
            var wsCorners = new Vector3[4];
            // Unity fills the corners in order bottom-left, top-left, top-right, bottom-right.
            _canvas.GetComponent<RectTransform>().GetWorldCorners(wsCorners);

            // The first element is the bottom left
            _canvasOrigin = wsCorners[0];

            // Bottom edge, from bottom-left to bottom-right, gives the canvas x direction.
            var xDir = (wsCorners[3] - _canvasOrigin);
            _canvasWidth = xDir.magnitude;

            // Left edge, from bottom-left to top-left, gives the canvas y direction.
            var yDir = (wsCorners[1] - _canvasOrigin);
            _canvasHeight = yDir.magnitude;

            // Dividing by the lengths makes unit axes. For example, a bottom edge of (4,0,0) gives
            // a width of 4 and an x axis of (1,0,0).
            _canvasXDir = xDir / _canvasWidth;
            _canvasYDir = yDir / _canvasHeight;
        }

        public Vector2 WorldPositionToCanvasPosition(Vector3 worldPos)
        {
            return CanvasWorldPositionToCanvasPosition(WorldPositionToCanvasWorldPosition(worldPos));
        }

        public Vector3 CanvasPositionToWorldPosition(Vector2 canvasPosition)
        {
            return CanvasWorldPositionToWorldPosition(CanvasPositionToCanvasWorldPosition(canvasPosition));
        }

        Vector2 CanvasPositionToCanvasWorldPosition(Vector2 canvasPosition)
        {
            if (_canvas.renderMode == RenderMode.WorldSpace)
            {
                var localScale = _canvas.transform.localScale;
                return new Vector2(canvasPosition.x * localScale.x, canvasPosition.y * localScale.y);
            }

            // Outside world-space mode one scale applies to both axes. For example, a scaleFactor
            // of 2 turns (100,50) into (200,100).
            return canvasPosition * _canvas.scaleFactor;
        }

        Vector3 CanvasWorldPositionToWorldPosition(Vector2 canvasWorldPosition)
        {
            // If our canvas is rotated or in world space, we need to account for that here
            LazyUpdateCache();

            // Walks from the bottom-left corner along each unit axis. For example, an origin of
            // (0,0,0) with axes x=(1,0,0), y=(0,1,0) maps (200,100) to (200,100,0).
            return _canvasOrigin + _canvasXDir * canvasWorldPosition.x + _canvasYDir * canvasWorldPosition.y;
        }

        Vector2 WorldPositionToCanvasWorldPosition(Vector3 worldPos)
        {
            LazyUpdateCache();

            // This function is basically the inverse of CanvasWorldPositionToWorldPosition
            var relativeWorldPos = worldPos - _canvasOrigin;

            // The corners form a rectangle, so the unit axes are perpendicular and a dot product
            // recovers the distance along each one. Any offset off the canvas plane is dropped.
            var x = Vector3.Dot(relativeWorldPos, _canvasXDir);
            var y = Vector3.Dot(relativeWorldPos, _canvasYDir);

            return new Vector2(x, y);
        }

        Vector2 CanvasWorldPositionToCanvasPosition(Vector2 canvasWorldPosition)
        {
            if (_canvas.renderMode == RenderMode.WorldSpace)
            {
                var localScale = _canvas.transform.localScale;
                // Divides by the same per-axis scale that CanvasPositionToCanvasWorldPosition
                // multiplies by, so the two conversions undo each other.
                return new Vector2(canvasWorldPosition.x / localScale.x, canvasWorldPosition.y / localScale.y);
            }

            return canvasWorldPosition / _canvas.scaleFactor;
        }
    }
}
