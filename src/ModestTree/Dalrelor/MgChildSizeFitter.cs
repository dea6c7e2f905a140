/*
 * Resizes its own RectTransform to enclose its child rect transforms, with an expand mode chosen
 * separately for each axis. Anything that can change the result calls SetDirty, which queues the
 * transform with MgCanvasUpdateRegistry: the property setters, its own size changing, children
 * being added or removed, a child's dimensions changing through the watcher subscription, and
 * newly ignored children. The registry then calls Rebuild once per phase. Prelayout refreshes the
 * cached child list, the horizontal phase sets the width, and the vertical phase sets the height,
 * each clamped between the configured min and max.
 */
using System.Collections.Generic;
using UnityEngine;
using UniRx;

namespace ModestTree.Dalrelor
{
	[RequireComponent(typeof(RectTransform))]
	[ExecuteInEditMode]
	public class MgChildSizeFitter : MgMonoBehaviourEvents, IMgChildLayoutWatcher, IMgCanvasElement
	{
		/// <summary>
		/// The extra names are aliases that each equal Left (1) or Right (2), so Rebuild treats
		/// them exactly like those two.
		/// </summary>
		public enum HorizontalExpandModes
		{
			None = 0,
			Left = 1,
			Right = 2,
			ExpandLeft = Left,
			ExpandRight = Right,
			FitToChildren = Right,
			PreferredSize = Right
		}

		/// <summary>
		/// These aliases also collapse onto Up (1) or Down (2), and Rebuild switches only on those
		/// values.
		/// </summary>
		public enum VerticalExpandModes
		{
			None = 0,
			Up = 1,
			Down = 2,
			ExpandUp = Up,
			ExpandDown = Down,
			FitToChildren = Down,
			PreferredSize = Down,
			// Fits the children downwards and never goes below the minimum height.
			MinSize = Down,
			HoldMin = Down
		}

		[SerializeField]
		private VerticalExpandModes _verticalExpandMode;

		[SerializeField]
		private HorizontalExpandModes _horizontalExpandMode;

		[SerializeField]
		private float _minWidth;

		/// <summary>
		/// Defaults to float.MaxValue, so the width has no upper bound until one is set.
		/// </summary>
		[SerializeField]
		private float _maxWidth = 3.40282347E+38f;

		[SerializeField]
		private float _minHeight;

		[SerializeField]
		private float _maxHeight = 3.40282347E+38f;

		[SerializeField]
		private float _paddingHorizontal;

		[SerializeField]
		private float _paddingVertical;

		/// <summary>
		/// Children measured by the Resize methods. The list is refilled only in Prelayout, and
		/// only while some expand mode is on.
		/// </summary>
		private readonly List<RectTransform> _rectChildren = new List<RectTransform>();

		private readonly DisposeGroup _subscriptions = new DisposeGroup();

		/// <summary>
		/// Children excluded from measuring; the code here only ever adds to this set.
		/// </summary>
		private readonly HashSet<RectTransform> _ignoredChildren = new HashSet<RectTransform>();

		public RectTransform RectTransform
		{
			get
			{
				return (RectTransform)base.transform;
			}
		}

		public float PaddingHorizontal
		{
			get
			{
				return _paddingHorizontal;
			}
			// A new padding is stored only while horizontal expansion is on; when the mode is
			// None, the assignment is dropped.
			set
			{
				if (value != _paddingHorizontal && IsHorizontalExpandEnabled())
				{
					_paddingHorizontal = value;
					SetDirty();
				}
			}
		}

		public float MinWidth
		{
			get
			{
				return _minWidth;
			}
			set
			{
				if (_minWidth != value)
				{
					_minWidth = value;
					SetDirty();
				}
			}
		}

		public float MaxWidth
		{
			get
			{
				return _maxWidth;
			}
			set
			{
				if (_maxWidth != value)
				{
					_maxWidth = value;
					SetDirty();
				}
			}
		}

		public float MinHeight
		{
			get
			{
				return _minHeight;
			}
			set
			{
				if (_minHeight != value)
				{
					_minHeight = value;
					SetDirty();
				}
			}
		}

		public float MaxHeight
		{
			get
			{
				return _maxHeight;
			}
			set
			{
				if (_maxHeight != value)
				{
					_maxHeight = value;
					SetDirty();
				}
			}
		}

		public int LayoutPriority
		{
			get
			{
				return 0;
			}
		}

		public float PaddingVertical
		{
			get
			{
				return _paddingVertical;
			}
			set
			{
				if (value != _paddingVertical && IsVerticalExpandEnabled())
				{
					_paddingVertical = value;
					SetDirty();
				}
			}
		}

		public VerticalExpandModes VerticalExpandMode
		{
			get
			{
				return _verticalExpandMode;
			}
			set
			{
				if (_verticalExpandMode != value)
				{
					_verticalExpandMode = value;
					SetDirty();
				}
			}
		}

		public HorizontalExpandModes HorizontalExpandMode
		{
			get
			{
				return _horizontalExpandMode;
			}
			set
			{
				if (_horizontalExpandMode != value)
				{
					_horizontalExpandMode = value;
					SetDirty();
				}
			}
		}

		Transform IMgCanvasElement.transform
		{
			get
			{
				return base.transform;
			}
		}

		/// <summary>
		/// Drops the child watcher subscription so that OnEnable can subscribe again. Registers the
		/// transform directly instead of through SetDirty, which checks IsActive first.
		/// </summary>
		protected override void OnDisable()
		{
			_subscriptions.Flush();
			MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(base.transform);
			base.OnDisable();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetDirty();
			// Relies on OnDisable having flushed the previous subscription, so enabling twice
			// without a disable in between would fail this check.
			Assert.That(_subscriptions.IsEmpty);
			base.gameObject.GetOrAddComp<MgChildRectTransformDimensionsWatcher>().ChildRectTransformDimensionsChangeStream.Subscribe(OnChildTransformChanged).AddTo(_subscriptions);
		}

		/// <summary>
		/// Adding a child that is already ignored changes nothing and does not mark the layout
		/// dirty.
		/// </summary>
		public void AddIgnoredChild(RectTransform child)
		{
			if (_ignoredChildren.Add(child))
			{
				SetDirty();
			}
		}

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
			SetDirty();
		}

		private void OnChildTransformChanged()
		{
			SetDirty();
		}

		/// <summary>
		/// Called by the update registry once per phase. Both layout phases read the cache that
		/// Prelayout built, so the phase order matters.
		/// </summary>
		public void Rebuild(MgCanvasUpdate executing)
		{
			switch (executing)
			{
			case MgCanvasUpdate.Prelayout:
				if (base.IsActive && (IsHorizontalExpandEnabled() || IsVerticalExpandEnabled()))
				{
					UpdateChildrenCache();
				}
				break;
			case MgCanvasUpdate.LayoutRightLeftHorizontal:
				if (base.IsActive)
				{
					switch (_horizontalExpandMode)
					{
					case HorizontalExpandModes.None:
						break;
					case HorizontalExpandModes.Left:
						ResizeLeftToChildBounds();
						break;
					case HorizontalExpandModes.Right:
						ResizeRightToChildBounds();
						break;
					// Reachable only with a serialized or cast mode value other than 0, 1 or 2.
					default:
						throw Assert.CreateException();
					}
				}
				break;
			case MgCanvasUpdate.LayoutBottomUpVertical:
				if (base.IsActive)
				{
					switch (_verticalExpandMode)
					{
					case VerticalExpandModes.None:
						break;
					case VerticalExpandModes.Up:
						ResizeTopToChildBounds();
						break;
					case VerticalExpandModes.Down:
						ResizeBottomToChildBounds();
						break;
					default:
						throw Assert.CreateException();
					}
				}
				break;
			}
		}

		/// <summary>
		/// Measures children anchored to the right edge, whose left extents are negative offsets
		/// from that edge, and grows the rect leftwards. For example, anchoredPosition.x -50,
		/// rect.xMin -30 and padding 10 give -90, so the width is 90 before clamping. With at least
		/// one such child the width is at least the padding; with none it is 0.
		/// </summary>
		private void ResizeLeftToChildBounds()
		{
			float minX = 0f;
			for (int i = 0; i < _rectChildren.Count; i++)
			{
				RectTransform rectTransform = _rectChildren[i];
				if (rectTransform.anchorMax.x == 1f && rectTransform.anchorMin.x == 1f)
				{
					minX = Mathf.Min(minX, -_paddingHorizontal, rectTransform.anchoredPosition.x + rectTransform.rect.xMin - _paddingHorizontal);
				}
			}
			SetWidth(0f - minX);
		}

		private void SetHeight(float height)
		{
			RectTransform.sizeDelta = new Vector2(RectTransform.sizeDelta.x, Mathf.Clamp(height, _minHeight, _maxHeight));
		}

		private void SetWidth(float width)
		{
			RectTransform.sizeDelta = new Vector2(Mathf.Clamp(width, _minWidth, _maxWidth), RectTransform.sizeDelta.y);
		}

		/// <summary>
		/// Mirrors the left case for children anchored to the left edge. For example,
		/// anchoredPosition.x 20, rect.xMax 40 and padding 5 give a width of 65.
		/// </summary>
		private void ResizeRightToChildBounds()
		{
			float maxX = 0f;
			for (int i = 0; i < _rectChildren.Count; i++)
			{
				RectTransform rectTransform = _rectChildren[i];
				if (rectTransform.anchorMax.x == 0f && rectTransform.anchorMin.x == 0f)
				{
					maxX = Mathf.Max(maxX, _paddingHorizontal, rectTransform.anchoredPosition.x + rectTransform.rect.xMax + _paddingHorizontal);
				}
			}
			SetWidth(maxX);
		}

		/// <summary>
		/// Uses children anchored to the bottom edge and takes their highest top edge plus padding
		/// as the height.
		/// </summary>
		private void ResizeTopToChildBounds()
		{
			float maxY = 0f;
			for (int i = 0; i < _rectChildren.Count; i++)
			{
				RectTransform rectTransform = _rectChildren[i];
				if (rectTransform.anchorMax.y == 0f && rectTransform.anchorMin.y == 0f)
				{
					maxY = Mathf.Max(maxY, _paddingVertical, rectTransform.anchoredPosition.y + rectTransform.rect.yMax + _paddingVertical);
				}
			}
			SetHeight(maxY);
		}

		/// <summary>
		/// Uses children anchored to the top edge, whose bottoms are negative offsets, and negates
		/// the lowest one to get the height.
		/// </summary>
		private void ResizeBottomToChildBounds()
		{
			float minY = 0f;
			for (int i = 0; i < _rectChildren.Count; i++)
			{
				RectTransform rectTransform = _rectChildren[i];
				if (rectTransform.anchorMax.y == 1f && rectTransform.anchorMin.y == 1f)
				{
					minY = Mathf.Min(minY, -_paddingVertical, rectTransform.anchoredPosition.y + rectTransform.rect.yMin - _paddingVertical);
				}
			}
			SetHeight(0f - minY);
		}

		/// <summary>
		/// Does nothing while inactive; OnEnable calls it again, so pending changes are picked up
		/// then.
		/// </summary>
		private void SetDirty()
		{
			if (base.IsActive)
			{
				MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(base.transform);
			}
		}

		/// <summary>
		/// Skips ignored children, children without a RectTransform, and children inactive in the
		/// hierarchy, and keeps sibling order.
		/// </summary>
		private void UpdateChildrenCache()
		{
			_rectChildren.Clear();
			for (int i = 0; i < RectTransform.childCount; i++)
			{
				RectTransform rectTransform = RectTransform.GetChild(i) as RectTransform;
				if (!_ignoredChildren.Contains(rectTransform) && rectTransform != null && rectTransform.gameObject.activeInHierarchy)
				{
					_rectChildren.Add(rectTransform);
				}
			}
		}

		protected virtual void OnTransformChildrenChanged()
		{
			SetDirty();
		}

		public void GraphicUpdateComplete()
		{
		}

		public void LayoutComplete()
		{
		}

		private bool IsVerticalExpandEnabled()
		{
			return _verticalExpandMode != VerticalExpandModes.None;
		}

		private bool IsHorizontalExpandEnabled()
		{
			return _horizontalExpandMode != HorizontalExpandModes.None;
		}
	}
}
