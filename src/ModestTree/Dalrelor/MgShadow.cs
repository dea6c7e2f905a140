/*
 * Drop shadow mesh effect: it duplicates every vertex, turns the first copy into a tinted shadow
 * offset by effectDistance, and keeps the originals after it so they draw on top. Setting any of
 * the three serialized settings marks the graphic's vertices dirty, and the next rebuild calls
 * ModifyMesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Effects/Shadow", 14)]
    public class MgShadow : MgBaseMeshEffect
    {
        [SerializeField]
        private Color _effectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField]
        private Vector2 _effectDistance = new Vector2(1f, -1f);
        [SerializeField]
        private bool _useGraphicAlpha = true;

        protected MgShadow()
        {}

        public Color effectColor
        {
            get { return _effectColor; }
            set
            {
                _effectColor = value;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }
            }
        }

        public Vector2 effectDistance
        {
            get { return _effectDistance; }
            set
            {
                // Each axis is clamped to [-600, 600]; for example (700, -1000) becomes (600,
                // -600). An unchanged value returns early without dirtying the graphic.
                if (value.x > 600)
                    value.x = 600;
                if (value.x < -600)
                    value.x = -600;

                if (value.y > 600)
                    value.y = 600;
                if (value.y < -600)
                    value.y = -600;

                if (_effectDistance == value)
                    return;

                _effectDistance = value;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }
            }
        }

        public bool useGraphicAlpha
        {
            get { return _useGraphicAlpha; }
            set
            {
                _useGraphicAlpha = value;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// For each index in [start, end), the untouched vertex is appended to the end and its slot
        /// is overwritten with the shifted, recolored shadow vertex, so the list grows by end -
        /// start.
        /// </summary>
        protected void ApplyShadowZeroAlloc(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            UIVertex vt;

            var neededCapacity = verts.Count * 2;
            if (verts.Capacity < neededCapacity)
                verts.Capacity = neededCapacity;

            for (int i = start; i < end; ++i)
            {
                vt = verts[i];
                verts.Add(vt);

                Vector3 v = vt.position;
                v.x += x;
                v.y += y;
                vt.position = v;
                var newColor = color;
                if (_useGraphicAlpha)
                    newColor.a = (byte)((newColor.a * verts[i].color.a) / 255);
                vt.color = newColor;
                verts[i] = vt;
            }
        }

        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            var neededCapacity = verts.Count * 2;
            if (verts.Capacity < neededCapacity)
                verts.Capacity = neededCapacity;

            ApplyShadowZeroAlloc(verts, color, start, end, x, y);
        }

        public override void ModifyMesh(MgVertexHelper vh)
        {
            if (!IsActive)
                return;

            // The list is borrowed from the pool and is released only after the helper has copied
            // it back.
            var verts = MgListPool<UIVertex>.Get();
            vh.GetUIVertexStream(verts);

            ApplyShadow(verts, effectColor, 0, verts.Count, effectDistance.x, effectDistance.y);

            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
            MgListPool<UIVertex>.Release(verts);
        }
    }
}
