// Stand-in of the game engine's RectTransform: a Transform with anchors, pivot and size; its rect is
// worked out from the parent's rect like the engine's layout does.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        public enum Axis
        {
            Horizontal,
            Vertical
        }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _anchoredPosition;
        Vector2 _lastSize = new Vector2(100f, 100f);
        bool _sendingDimensionsChange;



        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Refresh(); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Refresh(); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { _sizeDelta = value; Refresh(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Refresh(); } }

        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set { _anchoredPosition = value; Refresh(); }
        }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, localPosition.z);
            set
            {
                _anchoredPosition = value;
                Refresh();
                var p = localPosition;
                SetLocalPositionRaw(new Vector3(p.x, p.y, value.z));
            }
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                var offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
                Refresh();
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                var offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
                Refresh();
            }
        }

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        // The local position follows from the anchored position and the parent's rect.
        void Refresh()
        {
            var pr = ParentRect;
            var anchorReference = new Vector2(
                pr.x + pr.width * Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x),
                pr.y + pr.height * Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
            SetLocalPositionRaw(new Vector3(anchorReference.x + _anchoredPosition.x, anchorReference.y + _anchoredPosition.y, localPosition.z));
            var size = rect.size;
            // A handler that resizes its own rect is not sent the message again while it runs.
            if (_lastSize != size && !_sendingDimensionsChange)
            {
                _sendingDimensionsChange = true;
                try { gameObject.SendEngineMessage("OnRectTransformDimensionsChange"); }
                finally { _sendingDimensionsChange = false; }
            }
            _lastSize = rect.size;
            foreach (var child in Children)
                if (child is RectTransform r) r.Refresh();
        }

        internal override void OnParentChanged(bool worldPositionStays)
        {
            if (worldPositionStays) LocalPositionChanged();
            else Refresh();
        }

        internal override void LocalPositionChanged()
        {
            var pr = ParentRect;
            var p = localPosition;
            _anchoredPosition = new Vector2(
                p.x - (pr.x + pr.width * Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x)),
                p.y - (pr.y + pr.height * Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y)));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var i = (int)axis;
            var d = _sizeDelta;
            d[i] = size - ParentRect.size[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = d;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            var axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            var end = edge == Edge.Top || edge == Edge.Right;
            var anchor = end ? 1f : 0f;
            var min = _anchorMin; var max = _anchorMax; var d = _sizeDelta; var a = _anchoredPosition;
            min[axis] = anchor;
            max[axis] = anchor;
            d[axis] = size;
            a[axis] = end ? -inset - size * (1f - _pivot[axis]) : inset + size * _pivot[axis];
            _anchorMin = min; _anchorMax = max; _sizeDelta = d; _anchoredPosition = a;
            Refresh();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // An array that is null or holds fewer than four elements throws here, while Unity
            // logs an error and returns without filling it.
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            var m = localToWorldMatrix;
            for (var i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint(fourCornersArray[i]);
        }

    }

    /// <summary>Without a camera a screen point is taken as a world point (an overlay canvas).</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // With a camera, Unity casts a ray through the screen point onto the rectangle's plane
            // and returns false when they do not meet, while this stub converts the point at zero
            // depth and always returns true.
            var world = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f)) : (Vector3)screenPoint;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
    }
}
