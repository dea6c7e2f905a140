/*
 * Draws polylines as UGUI meshes and finds the topmost line under a point. MgLineBatch hands out
 * Line objects and spreads them across child LineGraphic objects, and it creates a new graphic
 * once every existing one's vertex estimate has reached the cap. Each Line keeps its points twice.
 * A managed array is what LineGraphic turns into mitred triangle strips in OnPopulateMesh, and a
 * persistent NativeArray with a bounding box is what the Burst class tests during picking. The
 * Line setters keep the batch and graphic lists in sync and mark graphics dirty, and Dispose must
 * run to free the native memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ModestTree.Profiling;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

namespace ModestTree.Dalrelor
{
    // This class accepts two dimensional primitive data from the user and puts it
    // into Line instances belonging to LineGraphic instances in UGui land.
    // All y coordinates are up being positive instead of down. This keeps it within
    // a parallel coordinate system with our canvas which is also like that.
    [UnityEngine.RequireComponent(typeof(UnityEngine.RectTransform))]
    public class MgLineBatch : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// This is the requested width in the batch's own units. Each graphic rescales it by its
        /// lossy Y scale and floors it at 0.01 before building its mesh.
        /// </summary>
        public float LineThickness { get; set; } = 1;
        /// <summary>
        /// With Min set, a lossy scale below 1 divides the thickness; with Max set, a scale above 1
        /// does the same. In either case the width on screen stays at LineThickness.
        /// </summary>
        public bool PreserveLineThicknessMin { get; set; } = true;
        public bool PreserveLineThicknessMax { get; set; } = true;

        private static readonly ZoneHandle _zonePickLine = new ZoneHandle("MgLineBatch.PickLine");

        private UnityEngine.RectTransform _rectTransform;
        /// <summary>
        /// Child graphics in creation order; PickLine walks them backwards.
        /// </summary>
        private readonly List<LineGraphic> _lineGraphics = new List<LineGraphic>();
        /// <summary>
        /// Every live Line of this batch, maintained by the Line.OwningBatch setter; OnDestroy
        /// drains it.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>();

        internal List<Line> InternalLines { get { return _lines; } }

        public UnityEngine.RectTransform RectTransform
        {
            // Looked up once and then cached.
            get { return _rectTransform ?? (_rectTransform = GetComponent<UnityEngine.RectTransform>()); }
        }

        /// <summary>
        /// The object initializer sets OwningBatch first, which registers the line in _lines, and
        /// then OwningGraphic, which adds it to the chosen graphic and dirties that graphic. The
        /// new line has no points yet, so it adds nothing to any vertex estimate until SetPoints
        /// runs.
        /// </summary>
        public Line AddLine(object tag)
        {
            return new Line(tag) { OwningBatch = this, OwningGraphic = GetOrAddLineGraphic() };
        }

        /// <summary>
        /// queryPos is compared directly with line points, so it must be in the same coordinates
        /// the points were given in. Graphics are searched newest first, and each searches its
        /// lines newest first, so the last-added line within reach wins. The result is null when no
        /// line is within reach.
        /// </summary>
        public Line PickLine(UnityEngine.Vector2 queryPos)
        {
            using (_zonePickLine.Auto())
            {
                for (int iGraphic = (this._lineGraphics.Count - 1); iGraphic >= 0; --iGraphic)
                {
                    Line hitLine;
                    if (this._lineGraphics[iGraphic].IsRaycastLocationValid(queryPos, out hitLine))
                    {
                        return hitLine;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the first graphic still under the vertex cap. Only when every graphic is full,
        /// or none exist yet, does it create a new child object, so graphics fill in order.
        /// </summary>
        private LineGraphic GetOrAddLineGraphic()
        {
            foreach (var graphic in this._lineGraphics)
            {
                if (!graphic.IsFull())
                {
                    return graphic;
                }
            }

            UnityEngine.Transform parent = this.gameObject.transform;
            int graphicIndex = this._lineGraphics.Count;
            // The new object is named after the batch object plus a two-digit index, for example
            // Plot.LineGraphic03 for the fourth graphic. DontSave keeps these generated objects
            // out of saved scenes.
            var graphicObject = new UnityEngine.GameObject(
                string.Format("{0}.LineGraphic{1:00}", parent.gameObject.name, graphicIndex),
                typeof(LineGraphic))
            {
                hideFlags = UnityEngine.HideFlags.DontSave
            };

            LineGraphic newGraphic = graphicObject.GetComponent<LineGraphic>();
            // Initialize asserts that the graphic has no owner yet. It must run before the first
            // mesh build, which reads the owner's thickness settings.
            newGraphic.Initialize(this);
            // OnPopulateMesh colors each vertex with its own line's Color, so this graphic color
            // does not tint the lines. raycastTarget is off so UGUI raycasting skips these
            // graphics, and hit testing goes through PickLine instead.
            newGraphic.color = UnityEngine.Color.clear;
            newGraphic.raycastTarget = false;

            UnityEngine.RectTransform graphicTransform = graphicObject.GetComponent<UnityEngine.RectTransform>();
            // Passing false keeps the new object's local transform values instead of preserving
            // its world placement.
            graphicTransform.SetParent(parent, false);
            RectTransformExtensions.FillToParent(graphicTransform);

            this._lineGraphics.Add(newGraphic);
            return newGraphic;
        }

        /// <summary>
        /// Each Dispose sets OwningBatch to null, which removes the line from _lines, so every pass
        /// shrinks the list by one. Each pass also frees that line's native point array.
        /// </summary>
        protected virtual void OnDestroy()
        {
            while (this._lines.Count > 0)
            {
                this._lines[0].Dispose();
            }
        }

        [UnityEngine.RequireComponent(typeof(UnityEngine.CanvasRenderer))]
        public class LineGraphic : UnityEngine.UI.MaskableGraphic
        {
            private const float MinLineThicknessInPixels = 0.01f;
            /// <summary>
            /// This is the cap checked by IsFull against an estimate of six vertices per point. A
            /// graphic whose lines hold 8334 points in total estimates 50004 vertices and counts as
            /// full.
            /// </summary>
            private const int c_MaxVertexCount = 50000;
            private static ZoneHandle _zoneOnPopulateMesh = new ZoneHandle("MgLineBatchGraphic.OnPopulateMesh");
            private MgLineBatch _owner;
            /// <summary>
            /// Thickness from the last mesh build, reused by raycasts so the hit width follows the
            /// drawn width. It stays zero until the first OnPopulateMesh.
            /// </summary>
            private float _renderLineThickness;
            private readonly List<Line> _lines = new List<Line>();

            internal List<Line> InternalLines { get { return _lines; } }

            public void Initialize(MgLineBatch owner)
            {
                ModestTree.Assert.IsNull(_owner);
                _owner = owner;
            }

            /// <summary>
            /// Rebuilds the mesh from scratch on every call. It clears vh, recomputes the thickness
            /// from the current lossy scale, and then appends the geometry of every line in list
            /// order.
            /// </summary>
            protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
            {
                using (_zoneOnPopulateMesh.Auto())
                {
                    vh.Clear();
                    _renderLineThickness = GetRenderLineThickness();
                    foreach (var l in _lines)
                    {
                        // Lines with fewer than two points add no geometry.
                        GenerateLineGeometry(vh, l.Points, _renderLineThickness, l.Color);
                    }
                }
            }

            /// <summary>
            /// Extra slack added to half the render thickness. For example, a thickness of 4 gives
            /// a pick reach of 2 + 2 = 4 units.
            /// </summary>
            private const float s_RaycastEpsilon = 2f;

            /*
             * We're using Unity's class hierarchy to place our line graphics, but we have our own
             * system for hit testing a line list so we completely circumvent their painter's algo.
             * This means that we should roll a new raycast routine that does properly ordered
             * raycasts from possibly multiple graphic instances in the batch.
             */
            public bool IsRaycastLocationValid(UnityEngine.Vector2 queryPos, out MgLineBatch.Line hitLine)
            {
                float distanceEpsilon = (_renderLineThickness / 2) + s_RaycastEpsilon;
                // Newest line first, matching PickLine's newest-first order over graphics.
                for (int iLine = (this._lines.Count - 1); iLine >= 0; --iLine)
                {
                    float2 queryPos2 = (float2)queryPos;
                    if (Burst.IsRaycastLocationValid(queryPos2, distanceEpsilon, _lines[iLine].BurstData))
                    {
                        hitLine = this._lines[iLine];
                        return true;
                    }
                }
                hitLine = null;
                return false;
            }

            public bool IsFull()
            {
                int vertCount = this.EstimateVertexCount();
                if (vertCount >= c_MaxVertexCount)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Counts six vertices per point, while a plain joint adds two vertices and a cut joint
            /// four. The estimate therefore stays above the real vertex count for every line with
            /// points.
            /// </summary>
            private int EstimateVertexCount()
            {
                int estimateVertexCount = 0;
                foreach (var line in this._lines)
                {
                    estimateVertexCount += 6 * line.Points.Length;
                }

                return estimateVertexCount;
            }

            // If we set a thickness in e.g. screen pixel coords, depending on e.g. the owner canvas scaling, graphics may be huge
            // or invisible, so allow us to try to guard against extremes.
            private float GetRenderLineThickness()
            {
                ModestTree.Assert.IsNotNull(_owner);

                float thickness = _owner.LineThickness;
                bool isMinClamped = _owner.PreserveLineThicknessMin;
                bool isMaxClamped = _owner.PreserveLineThicknessMax;
                if (isMinClamped || isMaxClamped)
                {
                    // Only the Y component of lossyScale is used. For example, LineThickness 2 at
                    // scale 0.5 with Min set becomes 4, and at scale 4 with Max set becomes 0.5;
                    // each draws about 2 units on screen.
                    float scale = UnityEngine.Mathf.Abs(this.rectTransform.lossyScale.y);
                    if (isMinClamped && scale < 1)
                    {
                        thickness = thickness / scale;
                    }

                    if (isMaxClamped && scale > 1)
                    {
                        thickness = thickness / scale;
                    }
                }

                // The floor applies after any rescale, so lines never collapse to zero width.
                if (thickness < LineGraphic.MinLineThicknessInPixels)
                {
                    thickness = LineGraphic.MinLineThicknessInPixels;
                }

                return thickness;
            }

            /// <summary>
            /// Emits two vertices per point, offset both ways along the joint's miter, and joins
            /// each pair to the previous pair with two triangles. Joints whose miter would be
            /// longer than miterLimit half-widths are cut instead. Fewer than two points produce
            /// nothing.
            /// </summary>
            private static void GenerateLineGeometry(
                UnityEngine.UI.VertexHelper vh,
                IList<UnityEngine.Vector2> points,
                float thickness,
                UnityEngine.Color color,
                float miterLimit = 2f)
            {
                if (points == null || points.Count < 2)
                {
                    return;
                }

                float halfThickness = thickness / 2f;

                UnityEngine.Vector2 cur;
                UnityEngine.Vector2 next;
                UnityEngine.Vector3 v1;
                UnityEngine.Vector3 v2;

                for (int iPoint = 0; iPoint < points.Count; iPoint++)
                {
                    // compute unit vector line direction
                    if (iPoint == 0)
                    {
                        // End points touch only one segment, so both directions are the same and
                        // the miter is the plain segment normal.
                        cur = (points[1] - points[0]).normalized;
                        next = cur;
                    }
                    else if (iPoint == points.Count - 1)
                    {
                        cur = (points[iPoint] - points[iPoint - 1]).normalized;
                        next = cur;
                    }
                    else
                    {
                        cur = (points[iPoint] - points[iPoint - 1]).normalized;
                        next = (points[iPoint + 1] - points[iPoint]).normalized;
                    }

                    // find line normals to unit vector
                    UnityEngine.Vector2 curNormal = new UnityEngine.Vector2(-cur.y, cur.x);
                    // (-y, x) turns a direction 90 degrees counter-clockwise, giving its left-hand
                    // normal.
                    UnityEngine.Vector2 nextNormal = new UnityEngine.Vector2(-next.y, next.x);

                    // get miter vector
                    UnityEngine.Vector2 miter = (curNormal + nextNormal).normalized;
                    float dot = UnityEngine.Vector2.Dot(miter, curNormal);
                    // The miter must reach halfThickness along each segment's normal, so its
                    // length is halfThickness divided by the cosine between the miter and the
                    // normal. For example, a 90-degree turn gives a dot of about 0.707 and a
                    // length of about 1.41 half-widths. The 0.01 floor keeps near-reversals from
                    // dividing by zero.
                    float miterLength = halfThickness / UnityEngine.Mathf.Max(dot, LineGraphic.MinLineThicknessInPixels);
                    float maxMiterLength = halfThickness * miterLimit;

                    // if miter length is above miter limit, cut the vert
                    if (UnityEngine.Mathf.Abs(miterLength) > maxMiterLength && iPoint != 0 && iPoint != points.Count - 1)
                    {
                        v1 = points[iPoint] + curNormal * halfThickness;
                        v2 = points[iPoint] - curNormal * halfThickness;
                        UnityEngine.Vector2 v3 = points[iPoint] + nextNormal * halfThickness;
                        UnityEngine.Vector2 v4 = points[iPoint] - nextNormal * halfThickness;

                        // lastCount is the index v1 will get. The previous point's pair sits at
                        // lastCount - 2 and lastCount - 1, and that pair always exists because end
                        // points never reach this branch.
                        int lastCount = vh.currentVertCount;

                        vh.AddVert(v1, color, UnityEngine.Vector2.zero);
                        vh.AddVert(v2, color, UnityEngine.Vector2.zero);
                        vh.AddVert(v3, color, UnityEngine.Vector2.zero);
                        vh.AddVert(v4, color, UnityEngine.Vector2.zero);

                        // The first and third triangles join the previous pair to v1 and v2, and
                        // the middle one fills part of the corner. v3 and v4 become the last pair,
                        // so the next point's quad starts from the outgoing segment's normals.
                        vh.AddTriangle(lastCount - 2, lastCount, lastCount - 1);
                        vh.AddTriangle(lastCount, lastCount + 2, lastCount + 1);
                        vh.AddTriangle(lastCount, lastCount + 1, lastCount - 1);
                    }
                    else
                    {
                        // On a straight run, dot is 1, so v1 and v2 sit exactly halfThickness on
                        // either side of the point.
                        v1 = points[iPoint] + miter * miterLength;
                        v2 = points[iPoint] - miter * miterLength;

                        vh.AddVert(v1, color, UnityEngine.Vector2.zero);
                        vh.AddVert(v2, color, UnityEngine.Vector2.zero);

                        if(iPoint > 0)
                        {
                            // After this pair is added, count - 4 and count - 3 are the previous
                            // point's pair, and count - 2 and count - 1 are this point's. The two
                            // triangles form the segment's quad.
                            int lastCount = vh.currentVertCount;

                            vh.AddTriangle(lastCount - 4, lastCount - 2, lastCount - 3);
                            vh.AddTriangle(lastCount - 2, lastCount - 1, lastCount - 3);
                        }
                    }
                }
            }

            private static bool IsRaycastLocationValid(
                UnityEngine.Vector2 localPos,
                float distanceEpsilon,
                UnityEngine.Vector2[] points)
            {
                UnityEngine.Vector2 lineP0, lineP1;
                for (int iPoint = 1; iPoint < points.Length; ++iPoint)
                {
                    lineP0 = points[iPoint - 1];
                    lineP1 = points[iPoint];
                    float distSquared = CalcDistanceSquared(lineP0, lineP1, localPos);
                    if (distSquared < distanceEpsilon)
                    {
                        return true;
                    }
                }
                return false;
            }

            // http://geomalgorithms.com/a02-_lines.html
            private static float CalcDistanceSquared(UnityEngine.Vector2 L0, UnityEngine.Vector2 L1, UnityEngine.Vector2 P)
            {
                float differenceMagSquared = (L1 - L0).sqrMagnitude;
                if (differenceMagSquared < 0.001f)
                {
                    // The line has either zero or tiny length, so return the distance to the "line".
                    return (P - L0).sqrMagnitude;
                }
                else
                {
                    // The line has measurable length, so return the distance to the line segment.
                    UnityEngine.Vector2 vec = (P - L0);
                    UnityEngine.Vector2 segVec = (L1 - L0);
                    float t = UnityEngine.Vector2.Dot(vec, segVec) / differenceMagSquared;
                    if (t < 0f || t      > 1f)
                    {
                        // outside our segment
                        return float.MaxValue;
                    }
                    UnityEngine.Vector2 projection = L0 + t * (L1 - L0);
                    return UnityEngine.Vector2.SqrMagnitude(P - projection);
                }
            }
        } // LineGraphic


        /// <summary>
        /// A polyline handle with a caller-supplied tag, which PickLine returns on a hit. Its
        /// points live in a managed array for meshing and in a persistent NativeArray for Burst hit
        /// tests, so the line must be disposed to free the native memory.
        /// </summary>
        public class Line : IDisposable
        {
            public object Tag  { get { return this._tag; } }
            private readonly object _tag;

            private Burst.Line _burstData;
            /// <summary>
            /// Zero points share this empty array, so Points is never null.
            /// </summary>
            private UnityEngine.Vector2[] _points = s_EmptyPoints;
            private UnityEngine.Color _color = UnityEngine.Color.white;

            /// <summary>
            /// Returned by reference so the Burst hit test reads the struct in place.
            /// </summary>
            internal ref Burst.Line BurstData { get { return ref _burstData; } }
            /// <summary>
            /// The getter returns the internal array itself. Writing into that array changes
            /// neither the bounding box nor the native copy, so point changes go through the setter
            /// or SetPoints.
            /// </summary>
            public UnityEngine.Vector2[] Points
            {
                get { return this._points; }
                set { this.SetPoints(value); }
            }

            public UnityEngine.Color Color
            {
                get { return this._color; }
                set { this.SetColor(value); }
            }

            private MgLineBatch _owningBatch;
            /// <summary>
            /// Leaving the old batch removes the line from that batch's list before it joins the
            /// new one, so a line is in at most one batch list. Setting null just detaches it.
            /// </summary>
            public MgLineBatch OwningBatch
            {
                get { return this._owningBatch; }
                set
                {
                    if (this._owningBatch != value)
                    {
                        if (this._owningBatch != null)
                        {
                            this._owningBatch.InternalLines.Remove(this);
                            this._owningBatch = null;
                        }

                        if (value != null)
                        {
                            this._owningBatch = value;
                            this._owningBatch.InternalLines.Add(this);
                        }
                    }
                }
            }

            private LineGraphic _owningGraphic;
            /// <summary>
            /// A move dirties both the old and the new graphic, so each rebuilds its mesh without
            /// or with this line.
            /// </summary>
            public LineGraphic OwningGraphic
            {
                get { return this._owningGraphic; }
                set
                {
                    if (this._owningGraphic != value)
                    {
                        if (this._owningGraphic != null)
                        {
                            this._owningGraphic.InternalLines.Remove(this);
                            this._owningGraphic.SetVerticesDirty();
                            this._owningGraphic = null;
                        }

                        if (value != null)
                        {
                            this._owningGraphic = value;
                            this._owningGraphic.InternalLines.Add(this);
                            this._owningGraphic.SetVerticesDirty();
                        }
                    }
                }
            }

            public Line(object tag) { _tag = tag; }

            /// <summary>
            /// Frees the native array first, then detaches from the graphic and the batch. The
            /// batch's OnDestroy loop depends on this detach to empty its list.
            /// </summary>
            public void Dispose()
            {
                this.ClearPoints();

                this.OwningGraphic = null;
                this.OwningBatch = null;
            }

            /// <summary>
            /// Only an actual change dirties the graphic, so setting an equal color causes no mesh
            /// rebuild.
            /// </summary>
            public void SetColor(UnityEngine.Color value)
            {
                if (this._color != value)
                {
                    this._color = value;
                    UnityEngine.UI.Graphic graphic = this.OwningGraphic;
                    graphic?.SetVerticesDirty();
                }
            }

            /// <summary>
            /// A null list counts as zero points. Storage is reallocated only when the count
            /// changes, so updates of the same length overwrite both arrays in place without a new
            /// native allocation.
            /// </summary>
            public void SetPoints(IList<UnityEngine.Vector2> points)
            {
                int count = points == null ? 0 : points.Count;

                // If we need to change the count, remove the old, add the new, and mark our vertices dirty.
                if(_points.Length != count)
                {
                    // The old arrays are dropped first, disposing the old NativeArray. With a new
                    // count of zero, the line keeps the empty array and a default BurstData.
                    this.ClearPoints();
                    if (count > 0)
                    {
                        _points = new UnityEngine.Vector2[count];
                        _burstData.points = new NativeArray<float2>(count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                    }
                }

                // Read the points into the array now that it is variable length
                if (count > 0)
                {
                    // The box is seeded with extremes; float.MinValue is the most negative float,
                    // so any point raises the max. For example, points (0,0) and (3,-1) give x
                    // from 0 to 3 and y from -1 to 0.
                    _burstData.minX = float.MaxValue;
                    _burstData.minY = float.MaxValue;
                    _burstData.maxX = float.MinValue;
                    _burstData.maxY = float.MinValue;

                    for (int iPoint = 0; iPoint < count; ++iPoint)
                    {
                        var point = points[iPoint];
                        this._points[iPoint] = point;

                        this._burstData.minX = UnityEngine.Mathf.Min(this._burstData.minX, point.x);
                        this._burstData.minY = UnityEngine.Mathf.Min(this._burstData.minY, point.y);
                        this._burstData.maxX = UnityEngine.Mathf.Max(this._burstData.maxX, point.x);
                        this._burstData.maxY = UnityEngine.Mathf.Max(this._burstData.maxY, point.y);

                        this._burstData.points[iPoint] = point;
                    }
                }

                // Mark the owning graphic as dirty regardless of point count change
                var owner = this.OwningGraphic;
                // The owning graphic is dirtied even when only positions changed and the count
                // stayed the same.
                owner?.SetVerticesDirty();
            }

            private static readonly UnityEngine.Vector2[] s_EmptyPoints = Array.Empty<UnityEngine.Vector2>();

            /// <summary>
            /// Resetting _burstData to default also zeroes the bounding box. The native array
            /// length is then zero, so the Burst test returns false at once.
            /// </summary>
            private void ClearPoints()
            {
                this._points = s_EmptyPoints;
                this._burstData.points.Dispose();
                this._burstData = default;
            }
        } // Line
    } // MgLineBatch

    /// <summary>
    /// Hit-test math on Unity.Mathematics types, compiled by Burst. It reads the native copy of
    /// each line's points and the bounds that Line.SetPoints fills.
    /// </summary>
    [BurstCompile]
    internal static class Burst
    {
        /// <summary>
        /// The native side of one line: its points and its axis-aligned bounds, both written by
        /// Line.SetPoints.
        /// </summary>
        public struct Line
        {
            public NativeArray<float2> points;

            public float minX;
            public float minY;
            public float maxX;
            public float maxY;
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsRaycastLocationValid(in float2 localPos, float distanceEpsilon, in Line line)
        {
            // A cheap reject comes first: outside the bounds grown by distanceEpsilon on each
            // side, no segment can be within reach. For example, x bounds of 0 to 3 with an
            // epsilon of 4 let x from -4 to 7 through.
            if (line.points.Length == 0)
            {
                return false;
            }

            if (localPos.x < (line.minX - distanceEpsilon)
                || localPos.x > (line.maxX + distanceEpsilon)
                || localPos.y < (line.minY - distanceEpsilon)
                || localPos.y > (line.maxY + distanceEpsilon))
            {
                return false;
            }

            return IsRaycastLocationValid(localPos, distanceEpsilon, line.points);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsRaycastLocationValid(in float2 localPos, float distanceEpsilon, in NativeArray<float2> points)
        {
            // Squared once so each segment compares squared distances without a square root. For
            // example, an epsilon of 4 accepts squared distances under 16.
            float distSquared = distanceEpsilon * distanceEpsilon;
            // Each pass tests the segment from the previous point to this one. A single point has
            // no segments and never hits.
            for (int iPoint = 1; iPoint < points.Length; ++iPoint)
            {
                float2 lineP0 = points[iPoint - 1];
                float2 lineP1 = points[iPoint];
                float tempSquared = CalcDistanceSquared(lineP0, lineP1, localPos);
                if (tempSquared < distSquared)
                {
                    return true;
                }
            }
            return false;
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static float MagnitudeSquared(in float2 P) { return P.x * P.x + P.y * P.y; }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static float DotProduct(in float2 V0, in float2 V1) { return V0.x * V1.x + V0.y * V1.y; }

        // http://geomalgorithms.com/a02-_lines.html
        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static float CalcDistanceSquared(in float2 L0, in float2 L1, in float2 P)
        {
            // (L1 - L0)
            float2 differenceVec = L1 - L0;
            float differenceMagSquared = MagnitudeSquared(differenceVec);
            // Segments shorter than about 0.03 units (squared length under 0.001) are measured as
            // the single point L0.
            if (differenceMagSquared < 0.001f)
            {
                // The line has either zero or tiny length, so return the distance to the "line".
                differenceVec = P - L0; // (P - L0);
                return MagnitudeSquared(differenceVec);
            }
            else
            {
                // The line has measurable length, so return the distance to the line segment.

                // vec = (P - L0)
                differenceVec = P - L0;

                // segVec = (L1 - L0)
                float2 segVec = L1 - L0;

                // t = dot(vec,segVec) / differenceMagSquared;
                float t = DotProduct(differenceVec, segVec) / differenceMagSquared;
                if (t < 0f || t > 1f)
                {
                    // outside our segment
                    return float.MaxValue;
                }

                // projection = L0 + t * (L1 - L0)
                float2 projection = L0 + t * (L1 - L0);

                // p - projection
                float2 differenceVec2 = P - projection;
                return MagnitudeSquared(differenceVec2);
            }
        }

    } // Burst
}
