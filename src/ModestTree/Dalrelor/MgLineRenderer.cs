/*
 * Draws a polyline as UI geometry by turning the stored points into a strip of triangles with
 * mitered joins, falling back to bevel joins at sharp turns. The setters for points, color and
 * thickness mark vertices dirty so that OnPopulateMesh rebuilds the mesh. The raycast filter tests
 * a pointer against the same points, accepting it only within half the thickness plus a fixed
 * tolerance of some segment.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    // Simple and lightweight replacement for unity LineRenderer using MaskableGraphic
    [RequireComponent(typeof(CanvasRenderer))]
    public class MgLineRenderer : MaskableGraphic, ICanvasRaycastFilter
    {
        /// <summary>
        /// Extra hit tolerance in local units, added to half the line thickness when testing
        /// pointer hits.
        /// </summary>
        static float s_RaycastEpsilon = 2.0f;

        static readonly Vector2[] s_EmptyPoints = new Vector2[] { };

        [SerializeField] private Vector2[] _points = s_EmptyPoints;
        [SerializeField] private float _lineThickness = 1;

        [SerializeField] private Color _lineColor = Color.white;

        [SerializeField] private bool _debugTris;
        const float MinLineThicknessInPixels = 0.01f;

        public Color LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                // The color is written both into the vertex colors and into an optional Renderer
                // property block, so both material and vertices are marked dirty.
                if (_lineColor != value)
                {
                    _lineColor = value;
                    SetMaterialDirty();
                    SetVerticesDirty();
                }
            }
        }
        public float LineThickness
        {
            get
            {
                return _lineThickness;
            }
            set
            {
                if (_lineThickness != value)
                {
                    _lineThickness = value;
                    SetVerticesDirty();
                }
            }
        }

        public void SetPoints(IList<Vector2> points)
        {
            int count = points.Count;

            // The array is reallocated only when the count changes. Otherwise the points are
            // copied into the existing array.
            if (_points.Length != count)
            {
                _points = new Vector2[count];
            }

            for (int i = 0; i < count; i++)
            {
                _points[i] = points[i];
            }

            SetVerticesDirty();
        }

        protected override void UpdateMaterial()
        {
            base.UpdateMaterial();

            // Update material's color using MeshRenderer property block
            if (TryGetComponent<Renderer>(out var meshRenderer))
            {
                var propertyBlock = new MaterialPropertyBlock();
                propertyBlock.SetColor("_Color", _lineColor);
                meshRenderer.SetPropertyBlock(propertyBlock);
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            float thickness = _lineThickness;

            // Zero or negative thickness is raised to 0.01 so the strip keeps a nonzero width.
            if (thickness < MinLineThicknessInPixels)
            {
                thickness = MinLineThicknessInPixels;
            }

            GenerateLineGeometry(vh, _points, thickness, _lineColor);
        }

        protected virtual bool IsRaycastLocationValid(Vector2 mousePos, Camera eventCamera)
        {
            Vector2 pos;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)this.transform, mousePos, eventCamera, out pos))
            {
                return false;
            }

            // With thickness 4 the limit is 2 + 2 = 4 units, compared as 16 so no square root is
            // needed per segment.
            float maxDistance = (_lineThickness / 2.0f) + s_RaycastEpsilon;
            float maxDistanceSquared = maxDistance * maxDistance;
            return IsRaycastLocationValid(pos, maxDistanceSquared, _points);
        }

        void GenerateLineGeometry(
            VertexHelper vh, IList<Vector2> points, float thickness, Color color, float miterLimit = 2f)
        {
            // Based on miter technique

            if (points == null || points.Count < 2)
            {
                return;
            }

            // Each point emits two vertices on either side of the line along the averaged normal,
            // or four at a bevel join. Endpoints use their single segment's direction as both
            // incoming and outgoing, giving a flat end.
            float halfThickness = thickness / 2f;

            for (int i = 0; i < points.Count; i++)
            {
                Vector2 INcurrent, INnext;

                if (i == 0)
                {
                    INcurrent = (points[1] - points[0]).normalized;
                    INnext = INcurrent;
                }
                else if (i == points.Count - 1)
                {
                    INcurrent = (points[i] - points[i - 1]).normalized;
                    INnext = INcurrent;
                }
                else
                {
                    INcurrent = (points[i] - points[i - 1]).normalized;
                    INnext = (points[i + 1] - points[i]).normalized;
                }

                // Nc and Nn are the left normals of the incoming and outgoing segments, and AVG
                // bisects them. dp is the cosine of half the turn, so miterLength = halfThickness
                // / dp. With a half thickness of 1, a straight run gives 1 and a right-angle turn
                // gives about 1.414.
                var Nc = new Vector2(-INcurrent.y, INcurrent.x);
                var Nn = new Vector2(-INnext.y, INnext.x);
                var AVG = (Nc + Nn).normalized;

                var dp = Vector2.Dot(AVG, Nc);
                var miterLength = halfThickness / Mathf.Max(dp, MinLineThicknessInPixels);

                var miterDistanceFromBase = halfThickness * miterLimit;

                //if its a sharp angle then go with bevel corners
                //It also is not the first or last point in the line
                //since they don't have any points to 'join with'
                if (Mathf.Abs(miterLength) > miterDistanceFromBase && i != 0 && i != points.Count - 1)
                {
                    var d1 = points[i] + Nc * halfThickness;
                    var d2 = points[i] - Nc * halfThickness;
                    var d3 = points[i] + Nn * halfThickness;
                    var d4 = points[i] - Nn * halfThickness;

                    var vertexIndex = vh.currentVertCount;

                    vh.AddVert(d1, color, Vector2.zero);
                    vh.AddVert(d2, color, Vector2.zero);
                    vh.AddVert(d3, color, Vector2.zero);
                    vh.AddVert(d4, color, Vector2.zero);

                    // The first and third triangles close the quad from the previous pair
                    // (vertexIndex - 2 and - 1) to d1 and d2, and the second fills the wedge d1,
                    // d3, d2. The next point then links to d3 and d4, the last two vertices added.
                    vh.AddTriangle(vertexIndex - 2, vertexIndex, vertexIndex - 1);
                    vh.AddTriangle(vertexIndex, vertexIndex + 2, vertexIndex + 1);
                    vh.AddTriangle(vertexIndex, vertexIndex + 1, vertexIndex - 1);
                }
                else
                {
                    var d1 = points[i] + (AVG * miterLength);
                    var d2 = points[i] - (AVG * miterLength);

                    vh.AddVert(d1, color, Vector2.zero);
                    vh.AddVert(d2, color, Vector2.zero);

                    // From the second point on, the last four vertices are the previous pair and
                    // this pair, joined into a quad by two triangles. The first point only adds
                    // its pair.
                    if (i > 0)
                    {
                        var vertexIndex = vh.currentVertCount;
                        vh.AddTriangle(vertexIndex - 4, vertexIndex - 2, vertexIndex - 3);
                        vh.AddTriangle(vertexIndex - 2, vertexIndex - 1, vertexIndex - 3);
                    }
                }
            }
        }

        static bool IsRaycastLocationValid(Vector2 localPos, float distanceEpsilon, Vector2[] points)
        {
            // With fewer than two points there is no segment to test, so the location is rejected.
            for (var i = 1; i < points.Length; i++)
            {
                var p1 = points[i - 1];
                var p2 = points[i];

                if (CalcDistanceSquared(p1, p2, localPos) < distanceEpsilon)
                {
                    return true;
                }
            }

            return false;
        }

        static float CalcDistanceSquared(Vector2 L0, Vector2 L1, Vector2 P)
        {
            // Range value of S
            //S == 0, P is equal to L0
            //0 <= S <= 1, P is located somewhere on the line between points L0 and L1
            //S == 1, P is equal to L1
            //S < 0, Behind L0.
            //S > 1, Beyond L1.

            Vector2 V = L1 - L0;
            float lineLengthSquared = V.sqrMagnitude;

            if (lineLengthSquared < 0.001f)
            {
                // Avoid division by zero
                return (P - L0).sqrMagnitude;
            }

            Vector2 W = P - L0;

            // c2 is the projection parameter S described above. Projections outside 0 to 1 return
            // float.MaxValue, so only perpendicular distance within the segment's span can produce
            // a hit.
            float c2 = Vector2.Dot(W, V) / lineLengthSquared;

            if (c2 < 0 || c2 > 1)
            {
                return float.MaxValue;
            }

            Vector2 Pb = L0 + c2 * (L1 - L0);

            return Vector2.SqrMagnitude(P - Pb);
        }

        bool ICanvasRaycastFilter.IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return IsRaycastLocationValid(sp, eventCamera);
        }
    }
}
