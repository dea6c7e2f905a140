/*
 * Converts positions for one canvas between world space, canvas space and canvas space normalized
 * by the canvas size. World and canvas conversions go through an optional custom converter and
 * fall back to a default converter built from the canvas. FlattenRectTransform always uses the
 * default converter to reduce a possibly rotated RectTransform to its center, size and in-plane
 * angle. MgCanvas passes resizes on through OnRectTransformDimensionsChange, which only the
 * default converter receives.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgCanvasCoordinatesHelper
    {
        readonly Canvas _canvas;
        readonly IMgCanvasWorldCoordinatesConverter _worldCoordConverter;
        readonly MgDefaultCanvasWorldCoordinatesConverter _defaultWorldCoordConverter;

        public MgCanvasCoordinatesHelper(Canvas canvas, IMgCanvasWorldCoordinatesConverter worldCoordConverter)
        {
            _canvas = canvas;
            // Always created, because FlattenRectTransform uses it and it serves as the fallback
            // when no custom converter was given.
            _defaultWorldCoordConverter = new MgDefaultCanvasWorldCoordinatesConverter(canvas);
            _worldCoordConverter = worldCoordConverter;
        }

        IMgCanvasWorldCoordinatesConverter WorldCoordConverterOrDefault
        {
            get
            {
                return _worldCoordConverter ?? _defaultWorldCoordConverter;
            }
        }

        float GetRotationOnCanvasDegrees(RectTransform rectTransform)
        {
            // Removes the canvas's own rotation; the z Euler angle that remains is the rect's
            // rotation within the canvas plane, in the range 0 to 360.
            Quaternion relativeRotation = Quaternion.Inverse(_canvas.transform.rotation) * rectTransform.rotation;

            return relativeRotation.eulerAngles.z;
        }

        public FlatRectTransform FlattenRectTransform(RectTransform rectTransform)
        {
            float angleDegrees = GetRotationOnCanvasDegrees(rectTransform);

            var size = new Vector2(rectTransform.rect.width, rectTransform.rect.height);

            // The rect's position is its pivot point. Subtracting the rotated pivot offset reaches
            // the rect's origin corner, and adding the rotated half-size reaches the center.
            // Example: size 100x50, angle 0, pivot (0,0) at canvas (10,20) gives center (10,20) -
            // (0,0) + (50,25) = (60,45). With pivot (0.5,0.5) the two offsets cancel, so the
            // center is the pivot point. The angle is passed in radians.
            return new FlatRectTransform(
                _defaultWorldCoordConverter.WorldPositionToCanvasPosition(rectTransform.position)
                    - UnityExtensionMethods.Rotate(Vector2.Scale(rectTransform.pivot, size), angleDegrees)
                    + UnityExtensionMethods.Rotate(0.5f * size, angleDegrees),
                size.x, size.y,
                Mathf.Deg2Rad * angleDegrees);
        }

        // Work in canvas coordinates

        public Vector2 WorldPositionToCanvasPosition(Vector3 worldPos)
        {
            return WorldCoordConverterOrDefault.WorldPositionToCanvasPosition(worldPos);
        }

        public Vector3 CanvasPositionToWorldPosition(Vector2 canvasPosition)
        {
            return WorldCoordConverterOrDefault.CanvasPositionToWorldPosition(canvasPosition);
        }

        // Convert between world and canvas coordinates where the output canvas position is normalized
        // against the size of the canvas

        public Vector2 WorldPositionToNormalizedCanvasPosition(Vector3 worldPosition)
        {
            var canvasPosition = WorldCoordConverterOrDefault.WorldPositionToCanvasPosition(worldPosition);
            return CanvasPositionToNormalizedCanvasPosition(canvasPosition);
        }

        Vector2 GetCanvasSize()
        {
            var rect = _canvas.GetComponent<RectTransform>();
            return rect.rect.size;
        }

        public Vector2 CanvasPositionToNormalizedCanvasPosition(Vector2 canvasPosition)
        {
            // Divides by the canvas RectTransform size: on an 800x600 canvas, (400,150) becomes
            // (0.5,0.25). A zero-sized axis yields infinity or NaN, since float division does not
            // throw.
            var canvasSize = GetCanvasSize();

            return new Vector2()
            {
                x = canvasPosition.x / canvasSize.x,
                y = canvasPosition.y / canvasSize.y
            };
        }

        public Vector2 NormalizedCanvasPositionToCanvasPosition(Vector2 normalizedPos)
        {
            var canvasSize = GetCanvasSize();

            // Inverse of CanvasPositionToNormalizedCanvasPosition: on an 800x600 canvas,
            // (0.5,0.25) becomes (400,150).
            return new Vector2()
            {
                x = normalizedPos.x * canvasSize.x,
                y = normalizedPos.y * canvasSize.y
            };
        }

        public void OnRectTransformDimensionsChange()
        {
            // Only the default converter is notified; a custom converter gets no resize call from
            // here.
            _defaultWorldCoordConverter.OnRectTransformDimensionsChange();
        }
    }
}
