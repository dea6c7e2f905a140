/*
 * Lays out the active children of a transform in a single row, each given a fixed width and height
 * from its MgLayoutDefinition or from the defaults. Children are visited in order from the left
 * edge, or in reverse order from the right edge, and a running offset moves past each one. It is
 * rerun when the component is enabled and when the children change.
 */
using System.Linq;
using ModestTree;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
	[ExecuteInEditMode]
	[DisallowMultipleComponent]
	public class MgSimpleHorizontalLayoutHandler : UIBehaviour
	{
		public enum LayoutKind
		{
			HorizontalStartLeft,
			HorizontalStartRight,
		}

		[Tooltip("Unused in code, changing this causes rebuild in Editor.")]
		public bool Rebuild;

		public Vector2Int DefaultSize = new Vector2Int(100, 20);
		public Vector2Int DefaultPadding = new Vector2Int(10, 10);
		public int StartPadding = 10;

		public LayoutKind _layoutKind = LayoutKind.HorizontalStartLeft;

		protected override void OnEnable()
		{
			UpdateChildLayout();
		}

		protected void OnTransformChildrenChanged()
		{
			UpdateChildLayout();
		}

		public void UpdateChildLayout()
		{
			int currentOffsetX = StartPadding;
			// In the right-start mode the last child comes first and sits nearest the right edge.
			var targets = this._layoutKind == LayoutKind.HorizontalStartLeft ? transform.GetChildren() : transform.GetChildren().Reverse();
			foreach (RectTransform child in targets)
			{
				// Inactive children are skipped and do not advance the offset.
				if (!child.gameObject.activeSelf)
					continue;

				int paddingX = DefaultPadding.x;
				int sizeX = DefaultSize.x;
				int sizeY = DefaultSize.y;

				MgLayoutDefinition def;
				if (child.TryGetComponent(out def))
				{
					paddingX = def.PaddingHorizontal.x;
					sizeX = def.Size.x;
					sizeY = def.Size.y;
				}

				var horzAnchor = HorzAnchor.Left;
				var horzEdge = HorzEdge.Left;
				if (this._layoutKind != LayoutKind.HorizontalStartLeft)
				{
					horzAnchor = HorzAnchor.Right;
					horzEdge = HorzEdge.Right;
				}
				child.SetRect(horzAnchor, horzEdge, currentOffsetX + paddingX, sizeX);
				child.SetRect(VertAnchor.Top, VertEdge.Middle, 0.0f, sizeY);

				// The PaddingHorizontal y value is a gap after the child. With the defaults (10,
				// 10), size 100 and StartPadding 10, the first child sits at 20 and the offset
				// becomes 130, so the second child sits at 140.
				int paddingY = DefaultPadding.y;
				if (def != null)
				{
					paddingY = def.PaddingHorizontal.y;
				}
				currentOffsetX += paddingX + paddingY + sizeX;
			}
		}
	}
}
