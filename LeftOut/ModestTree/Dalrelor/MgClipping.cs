/*
 * Computes the clipping rectangle for a stack of rect masks by intersecting each mask's
 * canvas-space rectangle. An empty list, or an intersection with no area, reports validRect false
 * and returns a default Rect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public static class MgClipping
	{
		public static Rect FindCullAndClipWorldRect(List<MgRectMask2D> rectMaskParents, out bool validRect)
		{
			if (rectMaskParents.Count == 0)
			{
				validRect = false;
				return default(Rect);
			}
			Rect canvasRect = rectMaskParents[0].canvasRect;
			for (int i = 0; i < rectMaskParents.Count; i++)
			{
				canvasRect = RectIntersect(canvasRect, rectMaskParents[i].canvasRect);
			}
			// Masks that do not overlap come back from RectIntersect as a zero rect, and masks
			// that only touch give zero width or height, so both cases end here.
			if (canvasRect.width <= 0f || canvasRect.height <= 0f)
			{
				validRect = false;
				return default(Rect);
			}
			Vector3 min = new Vector3(canvasRect.x, canvasRect.y, 0f);
			Vector3 max = new Vector3(canvasRect.x + canvasRect.width, canvasRect.y + canvasRect.height, 0f);
			validRect = true;
			return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
		}

		private static Rect RectIntersect(Rect a, Rect b)
		{
			float xMin = Mathf.Max(a.x, b.x);
			float xMax = Mathf.Min(a.x + a.width, b.x + b.width);
			float yMin = Mathf.Max(a.y, b.y);
			float yMax = Mathf.Min(a.y + a.height, b.y + b.height);
			if (xMax >= xMin && yMax >= yMin)
			{
				return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
			}
			return new Rect(0f, 0f, 0f, 0f);
		}
	}
}
