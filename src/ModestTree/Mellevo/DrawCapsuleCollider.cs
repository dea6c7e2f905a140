/*
 * Draws an editable wireframe capsule for a capsule collider model and turns drags on five handles
 * into changes of its centre, height and radius. Draw and OnGizmoChangeTick share the model stored
 * in _gizmoManager.CurrentContext.Value: one reads it, the other writes it back. ShowGizmo creates
 * the handles. Draw converts the model's local radius and height into world lengths, draws the
 * outline and places the handles on it. OnGizmoChangeTick projects each pointer move into the
 * manager's local space and along the axis that belongs to the dragged handle. Direction values 0,
 * 1 and 2 select X, Y or Z as the long axis; any other value draws nothing and ignores drags.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Handle the Capsule Collider options to draw
    /// </summary>
    public class DrawCapsuleCollider : DrawCollider<CapsuleCollider>
    {
        /// <summary>
        /// These handles stay null until ShowGizmo assigns them. OnGizmoChangeTick identifies the
        /// dragged handle by comparing against these references, and DrawGizmoHandle moves them
        /// every draw. Top and bottom sit on the two tips of the long axis, the two middle handles
        /// sit on the surface along the two perpendicular axes, and the radius handle sits on the
        /// surface at 45 degrees between those two.
        /// </summary>
        private GizmoHandle _topGizmoHandle = null;
        private GizmoHandle _bottomGizmoHandle = null;
        private GizmoHandle _middleXGizmoHandle = null;
        private GizmoHandle _middleYGizmoHandle = null;
        private GizmoHandle _radiousGizmoHandle = null;

        public DrawCapsuleCollider(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
          : base(gizmoManager, gizmoHandleManager)
        {
        }

        /// <summary>
        /// Creates all five handles through CreateGizmoHandle, each with its own label and axis
        /// colour. Calling it again replaces the stored references with new handles.
        /// </summary>
        public override void ShowGizmo()
        {
            _topGizmoHandle = CreateGizmoHandle($"Top Gizmo - Capsule Collider", GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
            _bottomGizmoHandle = CreateGizmoHandle($"Bottom Gizmo - Capsule Collider", GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
            _middleXGizmoHandle = CreateGizmoHandle($"Middle X Axis Gizmo - Capsule Collider", GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
            _middleYGizmoHandle = CreateGizmoHandle($"Middle Y Axis Gizmo - Capsule Collider", GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);
            _radiousGizmoHandle = CreateGizmoHandle($"Radious Gizmo - Capsule Collider", GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
        }

        /// <summary>
        /// Applies one increment of a drag. The pointer's previous viewport position and its
        /// current one are both lifted into world space at the dragged handle's depth. Their
        /// difference is converted to local space and reduced to one signed distance along the
        /// handle's axis. That distance then changes height, centre or radius, and the edited model
        /// is written back.
        /// </summary>
        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            // Ticks from an inactive handle change nothing, and _lastViewportPosition is not
            // updated for them either.
            if (sender.IsActive)
            {
                Vector3 terget = _gizmoManager.CenterPosition;
                Quaternion rotation = _gizmoManager.CenterRotation;
                GizmoModel collider = _gizmoManager.CurrentContext.Value;
                Vector3 capsuleColliderCenter = collider.Center;
                float capsuleColliderRadius = collider.Radius;
                float capsuleColliderHeight = collider.Height;

                // The camera-to-handle distance serves as the viewport depth for both points. At
                // that depth, a pointer move maps to a world move in the plane where the handle
                // currently sits.
                float depth = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
                // _lastViewportPosition is the pointer position from the previous applied tick.
                // Because of this, the delta computed below covers only the movement since that
                // tick, not the whole drag.
                Vector3 drawPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, depth));
                Vector3 currentPosition = _currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, depth));

                // The world delta is converted into the manager's local space because Center,
                // Height and Radius are stored in local units.
                Vector3 drawLocal = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(drawPosition);
                Vector3 currentLocal = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(currentPosition);

                // Defaults for Direction 0. axisX is the capsule's long axis, axisY is the side
                // axis for the middle X handle, and axisZ is the side axis for the middle Y
                // handle. DrawGizmoHandle places those handles along the same axes.
                Vector3 axisX = Vector3.right;
                Vector3 axisY = Vector3.up;
                Vector3 axisZ = Vector3.forward;
                // scaleYZ is not a scale. It is the diagonal between the two side axes and points
                // at the radius handle. Projecting onto it measures how far the pointer moved
                // toward or away from that handle.
                Vector3 scaleYZ = new Vector3(0, 1, 1);

                // Direction 1 and 2 rotate the axis set so that axisX is always the long axis. For
                // example, with Direction 1 the long axis is up, and the diagonal (1,0,1) lies in
                // the XZ plane.
                switch (collider.Direction)
                {
                    case 0:
                        break;
                    case 1:
                        axisX = Vector3.up;
                        axisY = Vector3.forward;
                        axisZ = Vector3.right;
                        scaleYZ = new Vector3(1, 0, 1);
                        break;
                    case 2:
                        axisX = Vector3.forward;
                        axisY = Vector3.right;
                        axisZ = Vector3.up;
                        scaleYZ = new Vector3(1, 1, 0);
                        break;
                    // An unknown Direction leaves the model and _lastViewportPosition unchanged.
                    default:
                        return;
                }

                //Modify the gizmo length and center position
                if (sender == _topGizmoHandle)
                {
                    // Project returns an unsigned length, so the angle test restores the sign. A
                    // drag that points away from axisX by more than 90 degrees becomes negative. A
                    // perpendicular drag projects to zero either way.
                    float depthAxisX = Vector3.Project(currentLocal - drawLocal, axisX).magnitude;
                    if (Vector3.Angle(currentLocal - drawLocal, axisX) > 90f)
                        depthAxisX = -depthAxisX;

                    // Height grows by the drag, and the centre moves half that distance the same
                    // way, so the bottom tip stays fixed. Example: height 2 and centre 0, dragged
                    // +0.4, give height 2.4 and centre 0.2. The bottom tip stays at 0.2 − 1.2 =
                    // −1.0. Height never goes below 0.
                    capsuleColliderHeight = Mathf.Max(0, capsuleColliderHeight + depthAxisX);
                    capsuleColliderCenter = capsuleColliderCenter + axisX * (depthAxisX / 2f);
                }
                else if (sender == _bottomGizmoHandle)
                {
                    // The same measure as the top handle, but along −axisX. Dragging the bottom
                    // handle outward therefore gives a positive value.
                    float depthAxis_X = Vector3.Project(currentLocal - drawLocal, -axisX).magnitude;
                    if (Vector3.Angle(currentLocal - drawLocal, -axisX) > 90f)
                        depthAxis_X = -depthAxis_X;

                    capsuleColliderHeight = Mathf.Max(0, capsuleColliderHeight + depthAxis_X);
                    // The centre moves toward −axisX by half the growth, which keeps the top tip
                    // fixed. Example: height 2 and centre 0, dragged outward by 0.4, give height
                    // 2.4 and centre −0.2, with the top tip still at 1.0.
                    capsuleColliderCenter = capsuleColliderCenter - axisX * (depthAxis_X / 2f);
                }
                else if (sender == _middleXGizmoHandle)
                {
                    // The signed drag along the first side axis. This handle only moves the centre
                    // and leaves height and radius as they are.
                    float depthAxisY = Vector3.Project(currentLocal - drawLocal, axisY).magnitude;
                    if (Vector3.Angle(currentLocal - drawLocal, axisY) > 90f)
                        depthAxisY = -depthAxisY;

                    // The centre moves by the full drag along this side axis, so the handle
                    // follows the pointer.
                    capsuleColliderCenter = capsuleColliderCenter + axisY * depthAxisY;

                }
                else if (sender == _middleYGizmoHandle)
                {
                    // The signed drag along the second side axis. As with the middle X handle, the
                    // centre moves by the full amount.
                    float depthAxisZ = Vector3.Project(currentLocal - drawLocal, axisZ).magnitude;
                    if (Vector3.Angle(currentLocal - drawLocal, axisZ) > 90f)
                        depthAxisZ = -depthAxisZ;

                    capsuleColliderCenter = capsuleColliderCenter + axisZ * depthAxisZ;
                }
                else
                {
                    // The final branch handles any other sender, which in practice is the radius
                    // handle. Its drag is measured along the unnormalised diagonal scaleYZ.
                    // Project normalises the direction, so the result is a distance along the
                    // diagonal.
                    float depthScaleYZ = Vector3.Project(currentLocal - drawLocal, scaleYZ).magnitude;
                    if (Vector3.Angle(currentLocal - drawLocal, scaleYZ) > 90f)
                        depthScaleYZ = -depthScaleYZ;

                    // The radius is clamped at 0.01 rather than 0, so a drag can never collapse it
                    // to nothing. Example: radius 0.05 dragged by −0.2 becomes 0.01.
                    capsuleColliderRadius = Mathf.Max(0.01f, capsuleColliderRadius + depthScaleYZ);
                }

                // All three values are written back in every branch, including the unchanged ones.
                // The model is then reassigned to CurrentContext.Value, which is where Draw reads
                // it.
                collider.Center = capsuleColliderCenter;
                collider.Radius = capsuleColliderRadius;
                collider.Height = capsuleColliderHeight;
                _gizmoManager.CurrentContext.Value = collider;
                // This position becomes the start point for the next tick's delta. Without it,
                // each tick would re-apply the whole movement since the previous stored position.
                _lastViewportPosition = viewportPosition;
            }
        }

        /// <summary>
        /// Redraws the outline and handles from the current model. Radius and height are converted
        /// into world lengths first, because the drawing applies only rotation and no scale.
        /// </summary>
        protected override void Draw()
        {
            GizmoModel collider = _gizmoManager.CurrentContext.Value;
            float radius = GetRadius(collider);
            // edge is half the length of the straight section between the two hemispheres.
            // Example: world radius 0.5 and height 3 give 1.5 − 0.5 = 1.0. GetHeight guarantees
            // height ≥ 2·radius, so edge is never negative.
            float edge = (GetHeight(collider, radius) / 2f) - radius;

            DrawGizmo(collider, radius, edge);
            DrawGizmoHandle(collider, radius, edge);
        }

        /// <summary>
        /// Measures the world length of Radius along each local axis by transforming the centre and
        /// the centre plus Radius along that axis. With a scaled matrix, these three lengths can
        /// differ.
        /// </summary>
        private float GetRadius(GizmoModel collider)
        {
            float radius = 0;
            Vector3 actualPosition = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);
            Vector3 tmpX = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.right * collider.Radius);
            Vector3 tmpY = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.up * collider.Radius);
            Vector3 tmpZ = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.forward * collider.Radius);
            float tmp_X = Vector3.Distance(tmpX, actualPosition);
            float tmp_Y = Vector3.Distance(tmpY, actualPosition);
            float tmp_Z = Vector3.Distance(tmpZ, actualPosition);

            // Only the two axes perpendicular to the long axis are compared, and the larger one
            // wins. Example: scale (1,2,3), Radius 0.5 and Direction 1 give X 0.5 and Z 1.5, so
            // the radius is 1.5.
            switch (collider.Direction)
            {
                case 0:
                    radius = Mathf.Max(tmp_Y, tmp_Z);
                    break;
                case 1:
                    radius = Mathf.Max(tmp_X, tmp_Z);
                    break;
                case 2:
                    radius = Mathf.Max(tmp_X, tmp_Y);
                    break;
                // An unknown Direction yields a radius of 0.
                default:
                    break;
            }
            return radius;
        }

        /// <summary>
        /// Measures the world length of Height along the long axis in the same way, using the full
        /// Height as the offset from the centre. Example: Height 3 with an X scale of 2 and
        /// Direction 0 gives 6.
        /// </summary>
        private float GetHeight(GizmoModel collider, float radius)
        {
            float height = 0;
            Vector3 actualPosition = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);
            switch (collider.Direction)
            {
                case 0:
                    Vector3 tmp_X = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.right * collider.Height);
                    // Taking the max with 2·radius keeps the capsule at least a sphere. Example:
                    // radius 1 and measured height 1.2 give a height of 2 and an edge of 0.
                    height = Mathf.Max(radius * 2, Vector3.Distance(tmp_X, actualPosition));
                    break;
                case 1:
                    Vector3 tmp_Y = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.up * collider.Height);
                    height = Mathf.Max(radius * 2, Vector3.Distance(tmp_Y, actualPosition));
                    break;
                case 2:
                    Vector3 tmp_Z = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center + Vector3.forward * collider.Height);
                    height = Mathf.Max(radius * 2, Vector3.Distance(tmp_Z, actualPosition));
                    break;
                default:
                    break;
            }
            return height;
        }

        /// <summary>
        /// Builds the outline as a list of point pairs in capsule space, with the long axis on X, Y
        /// or Z. It then rotates the points, moves them to the world centre and draws them in one
        /// call. Each Add pair is the start and end of one segment.
        /// </summary>
        private void DrawGizmo(GizmoModel collider, float radius, float edge)
        {
            System.Collections.Generic.List<Vector3> linePositions = new System.Collections.Generic.List<Vector3>();
            Vector3 startPos = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);
            switch (collider.Direction)
            {
                case 0:
                    // Four straight lines run along the cylinder from −edge to +edge. They sit at
                    // ±radius on each side axis.
                    linePositions.Add(new Vector3(edge, radius, 0));
                    linePositions.Add(new Vector3(-edge, radius, 0));
                    linePositions.Add(new Vector3(edge, -radius, 0));
                    linePositions.Add(new Vector3(-edge, -radius, 0));
                    linePositions.Add(new Vector3(edge, 0, 0 + radius));
                    linePositions.Add(new Vector3(-edge, 0, 0 + radius));
                    linePositions.Add(new Vector3(edge, 0, 0 - radius));
                    linePositions.Add(new Vector3(-edge, 0, 0 - radius));
                    // The first of two full circles, each made of SampleLinesCount segments, drawn
                    // at the −edge and +edge ends of the straight section. Sample i runs from
                    // angle i·2π/N to (i+1)·2π/N, so together the segments close the ring.
                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(-edge, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount)));
                        linePositions.Add(new Vector3(-edge, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(edge, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount)));
                        linePositions.Add(new Vector3(edge, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                    }

                    // Outlines the capsule in a plane that contains the long axis. The offset
                    // −Sign(i − N/2 + 0.5)·edge shifts the first half of the samples to +edge and
                    // the second half to −edge, turning one circle into two hemispherical caps.
                    // The +0.5 keeps the argument off zero. Example: with N = 16, samples 0–7 (sin
                    // ≥ 0) land on the +edge cap and samples 8–15 on the −edge cap.
                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, 0, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount)));
                        linePositions.Add(new Vector3(radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, 0, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                    }

                    // The same split-circle construction in the second plane that contains the
                    // long axis. It gives the cap outline seen from the other side.
                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), 0));
                        linePositions.Add(new Vector3(radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), 0));
                    }
                    break;
                // Long axis Y. The straight lines sit at ±radius on Z and X, the end circles lie
                // in XZ at y = ±edge, and the caps are outlined in the YZ and XY planes.
                case 1:
                    linePositions.Add(new Vector3(0, edge, radius));
                    linePositions.Add(new Vector3(0, -edge, radius));
                    linePositions.Add(new Vector3(0, edge, -radius));
                    linePositions.Add(new Vector3(0, -edge, -radius));
                    linePositions.Add(new Vector3(radius, edge, 0));
                    linePositions.Add(new Vector3(radius, -edge, 0));
                    linePositions.Add(new Vector3(-radius, edge, 0));
                    linePositions.Add(new Vector3(-radius, -edge, 0));
                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount), -edge, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount)));
                        linePositions.Add(new Vector3(radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount), -edge, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount), edge, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount)));
                        linePositions.Add(new Vector3(radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount), edge, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(0, radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount)));
                        linePositions.Add(new Vector3(0, radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount)));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, 0));
                        linePositions.Add(new Vector3(radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge, 0));
                    }
                    break;
                // Long axis Z. The straight lines sit at ±radius on X and Y, the end circles lie
                // in XY at z = ±edge, and the caps are outlined in the XZ and YZ planes.
                case 2:
                    linePositions.Add(new Vector3(radius, 0, edge));
                    linePositions.Add(new Vector3(radius, 0, -edge));
                    linePositions.Add(new Vector3(-radius, 0, edge));
                    linePositions.Add(new Vector3(-radius, 0, -edge));
                    linePositions.Add(new Vector3(0, radius, edge));
                    linePositions.Add(new Vector3(0, radius, -edge));
                    linePositions.Add(new Vector3(0, -radius, edge));
                    linePositions.Add(new Vector3(0, -radius, -edge));
                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount), -edge));
                        linePositions.Add(new Vector3(radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount), -edge));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount), edge));
                        linePositions.Add(new Vector3(radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount), edge));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), 0, radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge));
                        linePositions.Add(new Vector3(radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), 0, radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge));
                    }

                    for (int i = 0; i < SampleLinesCount; i++)
                    {
                        linePositions.Add(new Vector3(0, radius * Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge));
                        linePositions.Add(new Vector3(0, radius * Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount), radius * Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) - Mathf.Sign(i - (SampleLinesCount / 2) + 0.5f) * edge));
                    }
                    break;
                // An unknown Direction returns before anything is drawn.
                default:
                    return;
            }

            // Only CenterRotation is applied here, not the full matrix. Radius and edge are
            // already world lengths, so applying scale again would stretch the outline a second
            // time.
            for (int i = 0; i < linePositions.Count; i++)
            {
                linePositions[i] = startPos + _gizmoManager.CenterRotation * linePositions[i];
            }

            // The whole outline is drawn in one call, in the collider colour.
            GizmoUtil.DrawLines(linePositions, GizmoSettings.ColliderColor);
        }

        /// <summary>
        /// Places each handle in world space on the current outline and orients it with
        /// LookRotation so it faces outward. Each handle is scaled by the camera-dependent value
        /// from GetDesiredScale. Handles are not moved for an unknown Direction.
        /// </summary>
        private void DrawGizmoHandle(GizmoModel collider, float radius, float edge)
        {
            Vector3 actualPosition = _gizmoManager.LocalToWorldMatrix.MultiplyPoint(collider.Center);
            Quaternion actualRotation = _gizmoManager.CenterRotation;
            // The same scale is applied to all five handles.
            float desiredScale = _gizmoManager.GetDesiredScale(_currentCamera);

            switch (collider.Direction)
            {
                case 0:
                    // radius + edge is half the world height, so the top and bottom handles sit
                    // exactly on the capsule tips. Example: radius 0.5 and edge 1.0 put them 1.5
                    // from the centre.
                    _topGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.right * (radius + edge));
                    _topGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.right, actualRotation * Vector3.forward);
                    _topGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _bottomGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.left * (radius + edge));
                    _bottomGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.left, actualRotation * Vector3.back);
                    _bottomGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    // The middle X handle goes on the same axis that OnGizmoChangeTick uses as
                    // axisY, and the middle Y handle on axisZ. A drag along the handle's facing
                    // direction therefore moves the centre the same way.
                    _middleXGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.up * (radius));
                    _middleXGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.up, actualRotation * Vector3.right);
                    _middleXGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _middleYGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.forward * (radius));
                    _middleYGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.forward, actualRotation * Vector3.right);
                    _middleYGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    // (0,1,1) has length √2, so multiplying by radius·√0.5 puts the handle exactly
                    // at distance radius from the centre. It sits on the surface at 45 degrees, in
                    // the direction of scaleYZ.
                    _radiousGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (new Vector3(0, 1, 1) * radius * Mathf.Sqrt(0.5f));
                    _radiousGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * new Vector3(0, 1, 1), actualRotation * Vector3.right);
                    _radiousGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;
                    break;
                // Long axis Y. Tips lie along ±up, the middle handles lie along forward and right,
                // and the radius handle lies on the (1,0,1) diagonal.
                case 1:
                    _topGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.up * (radius + edge));
                    _topGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.up, actualRotation * Vector3.right);
                    _topGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _bottomGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.down * (radius + edge));
                    _bottomGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.down, actualRotation * Vector3.left);
                    _bottomGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _middleXGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.forward * (radius));
                    _middleXGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.forward, actualRotation * Vector3.up);
                    _middleXGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _middleYGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.right * (radius));
                    _middleYGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.right, actualRotation * Vector3.up);
                    _middleYGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _radiousGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (new Vector3(1, 0, 1) * radius * Mathf.Sqrt(0.5f));
                    _radiousGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * new Vector3(1, 0, 1), actualRotation * Vector3.up);
                    _radiousGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;
                    break;
                // Long axis Z. Tips lie along ±forward, the middle handles lie along right and up,
                // and the radius handle lies on the (1,1,0) diagonal.
                case 2:
                    _topGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.forward * (radius + edge));
                    _topGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.forward, actualRotation * Vector3.up);
                    _topGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _bottomGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.back * (radius + edge));
                    _bottomGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.back, actualRotation * Vector3.down);
                    _bottomGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _middleXGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.right * (radius));
                    _middleXGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.right, actualRotation * Vector3.forward);
                    _middleXGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _middleYGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (Vector3.up * (radius));
                    _middleYGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * Vector3.up, actualRotation * Vector3.forward);
                    _middleYGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

                    _radiousGizmoHandle.gameObject.transform.position = actualPosition + actualRotation * (new Vector3(1, 1, 0) * radius * Mathf.Sqrt(0.5f));
                    _radiousGizmoHandle.gameObject.transform.rotation = Quaternion.LookRotation(actualRotation * new Vector3(1, 1, 0), actualRotation * Vector3.forward);
                    _radiousGizmoHandle.gameObject.transform.localScale = Vector3.one * desiredScale;
                    break;
                // For an unknown Direction, the handles keep whatever transforms they had before.
                default:
                    break;
            }
        }

        /// <summary>
        /// A Zenject factory type that takes a Camera argument and produces a DrawCapsuleCollider.
        /// </summary>
        public class Factory : Zenject.PlaceholderFactory<Camera, DrawCapsuleCollider>
        {
        }
    }

}
