/*
 * Converts a RectTransform's world corners into the canvas transform's local space. Returns the
 * rectangle spanned from the bottom-left to the top-right corner, reusing two fixed corner buffers
 * across calls.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
	internal class MgRectangularVertexClipper
	{
		private readonly Vector3[] _worldCorners = new Vector3[4];

		private readonly Vector3[] _canvasCorners = new Vector3[4];

		public Rect GetCanvasRect(RectTransform t, Canvas c)
		{
			t.GetWorldCorners(_worldCorners);
			Transform canvasTransform = c.GetComponent<Transform>();
			for (int i = 0; i < 4; i++)
			{
				_canvasCorners[i] = canvasTransform.InverseTransformPoint(_worldCorners[i]);
			}
			return new Rect(_canvasCorners[0].x, _canvasCorners[0].y, _canvasCorners[2].x - _canvasCorners[0].x, _canvasCorners[2].y - _canvasCorners[0].y);
		}
	}
}
