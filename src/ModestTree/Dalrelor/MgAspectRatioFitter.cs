/*
 * Keeps a RectTransform at a fixed width-to-height ratio inside its parent, either fitting wholly
 * inside the parent or covering it, and aligned to a chosen edge or the center. Every path
 * (enabling, a dimension change, property setters, ForceUpdateRect, and one deferred pass on the
 * first Update after Start) ends in UpdateRect. UpdateRect reads the parent's rect, clamps it to
 * the max limits, fits a ratio rectangle to it, applies the min limits, and queues a layout
 * rebuild.
 */
using System;
using ModestTree;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
	[RequireComponent(typeof(RectTransform))]
	[DisallowMultipleComponent]
	public class MgAspectRatioFitter : UIBehaviour
	{
		public enum AspectRatioHAlign
		{
			Left,
			Center,
			Right,
		}

		public enum AspectRatioVAlign
		{
			Top,
			Center,
			Bottom,
		}

		public enum AspectRatioMode
		{
			LetterboxParent,
			EnvelopeParent,
		}

		/// <summary>
		/// Width divided by height; 2 means twice as wide as tall.
		/// </summary>
		[SerializeField]
		private float _aspectRatio = 1.0f;

		[SerializeField]
		private HorzEdge _hAlign = HorzEdge.Center;

		[SerializeField]
		private VertEdge _vAlign = VertEdge.Center;

		/// <summary>
		/// The min and max limits are read only by UpdateRect, and their setters do not refit, so a
		/// change shows at the next refit (for example ForceUpdateRect). Negative values count as
		/// 0, and 0 means no limit.
		/// </summary>
		[SerializeField]
		private int _minWidth;

		[SerializeField]
		private int _minHeight;

		[SerializeField]
		private int _maxWidth;

		[SerializeField]
		private int _maxHeight;

		[SerializeField]
		private AspectRatioMode _aspectMode = AspectRatioMode.LetterboxParent;

		private bool _delayedUpdateRect = false;

		public RectTransform RectTransform
		{
			get
			{
				return (RectTransform)transform;
			}
		}

		public int MinWidth { get { return _minWidth; } set { _minWidth = value; } }

		public int MinHeight { get { return _minHeight; } set { _minHeight = value; } }

		public int MaxWidth { get { return _maxWidth; } set { _maxWidth = value; } }

		public int MaxHeight { get { return _maxHeight; } set { _maxHeight = value; } }

		public float AspectRatio { get { return _aspectRatio; } set { _aspectRatio = value; UpdateRect(); } }

		public AspectRatioMode AspectMode { get { return _aspectMode; } set { _aspectMode = value; UpdateRect(); } }

		/// <summary>
		/// Write-only; maps the public alignment onto the stored HorzEdge, and any out-of-range
		/// value falls back to Center.
		/// </summary>
		public AspectRatioHAlign AspectHAlign
		{
			set
			{
				switch(value)
				{
					case AspectRatioHAlign.Left:
						_hAlign = HorzEdge.Left;
						break;
					case AspectRatioHAlign.Right:
						_hAlign = HorzEdge.Right;
						break;
					case AspectRatioHAlign.Center:
					default:
						_hAlign = HorzEdge.Center;
						break;
				}
				UpdateRect();
			}
		}

		public AspectRatioVAlign AspectVAlign
		{
			set
			{
				switch (value)
				{
					case AspectRatioVAlign.Top:
						_vAlign = VertEdge.Top;
						break;
					case AspectRatioVAlign.Bottom:
						_vAlign = VertEdge.Bottom;
						break;
					case AspectRatioVAlign.Center:
					default:
						_vAlign = VertEdge.Center;
						break;
				}
				UpdateRect();
			}
		}

		protected virtual void Update()
		{
			if (_delayedUpdateRect)
			{
				this._delayedUpdateRect = false;
				this.UpdateRect();
			}
		}

		/// <summary>
		/// Sets a flag so that Update runs UpdateRect once more on its first frame, after the
		/// OnEnable pass.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			this._delayedUpdateRect = true;
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			UpdateRect();
		}

		protected override void OnRectTransformDimensionsChange()
		{
			UpdateRect();
		}

		public void ForceUpdateRect()
		{
			UpdateRect();
		}

		private void UpdateRect()
		{
			if (!IsActive())
				return;

			// Adopt a parent-relative concept of pixels rather than inheriting the parent's scale
			Vector2 outerSize = GetParentSize();

			// The input rect is correctly proportional, but we may want to use a lower resolution, so establish a reference aspect rectangle:
			Vector2 aspectSpace = new Vector2(1, 1 / _aspectRatio);

			// Ensure min/max variables are valid:
			int minWidth = System.Math.Max(0, _minWidth);
			int minHeight = System.Math.Max(0, _minHeight);
			int maxWidth = System.Math.Max(0, _maxWidth);
			int maxHeight = System.Math.Max(0, _maxHeight);

			// Clamp max size:
			if (maxWidth > 0 && outerSize.x > maxWidth)
				outerSize.x = maxWidth;
			if (maxHeight > 0 && outerSize.y > maxHeight)
				outerSize.y = maxHeight;

			// Fit our ratio space to the parent:
			Vector2 newSize = new Vector2();
			switch (_aspectMode)
			{
				case AspectRatioMode.LetterboxParent:
					newSize = outerSize.GetBestFitLetterboxSize(aspectSpace);
					break;
				case AspectRatioMode.EnvelopeParent:
					newSize = outerSize.GetBestFitEnvelopeSize(aspectSpace);
					break;
			}

			// Apply parent-relative minimum sizes
			RectTransform.SetRect(HorzAnchor.Center, _hAlign, 0.0f, Mathf.Max(newSize.x, minWidth));
			RectTransform.SetRect(VertAnchor.Middle, _vAlign, 0.0f, Mathf.Max(newSize.y, minHeight));

			MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
		}

		/// <summary>
		/// With no RectTransform parent the fit is made against a zero size.
		/// </summary>
		Vector2 GetParentSize()
		{
			RectTransform parent = RectTransform.parent as RectTransform;
			if (!parent)
				return Vector2.zero;
			return parent.rect.size;
		}
	}
}
