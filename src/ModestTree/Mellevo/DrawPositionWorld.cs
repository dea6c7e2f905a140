/*
 * Moves a target with a translation gizmo whose axes stay aligned with the world, whatever the
 * target's rotation. ShowGizmo must run first, because it creates the six handles that every other
 * method dereferences. During a drag, OnGizmoChangeBegin records the start point. Each
 * OnGizmoChangeTick turns the mouse movement since the last tick into a world-space offset and
 * adds it to the position in the gizmo manager's current context. Each Draw renders the axis
 * lines, re-places the handles around the manager's center and, while dragging, draws a strip from
 * the start point to the target's current viewport position.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class DrawPositionWorld : DrawGizmoBase<Vector3>
    {
        // Handles
        GizmoHandle _xAxisHandle;
        GizmoHandle _yAxisHandle;
        GizmoHandle _zAxisHandle;
        /// <summary>
        /// The pan handles move the target within the plane perpendicular to their axis, so
        /// _xPanHandle moves it along Y and Z.
        /// </summary>
        GizmoHandle _xPanHandle;
        GizmoHandle _yPanHandle;
        GizmoHandle _zPanHandle;

        /// <summary>
        /// Viewport position of the target when the current drag began; it is the fixed end of the
        /// trail strip.
        /// </summary>
        Vector3 _startPosition;

        public DrawPositionWorld(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        public override void ShowGizmo()
        {
            _xAxisHandle = CreateGizmoHandle("X Axis World - Position", GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
            _yAxisHandle = CreateGizmoHandle("Y Axis World - Position", GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
            _zAxisHandle = CreateGizmoHandle("Z Axis World - Position", GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);

            _xPanHandle = CreateGizmoHandle("X Pan World - Position", GizmoStyle.PanStyle, GizmoSettings.XAxisColor);
            _yPanHandle = CreateGizmoHandle("Y Pan World - Position", GizmoStyle.PanStyle, GizmoSettings.YAxisColor);
            _zPanHandle = CreateGizmoHandle("Z Pan World - Position", GizmoStyle.PanStyle, GizmoSettings.ZAxisColor);
        }

        protected override void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
        {
            base.OnGizmoChangeBegin(sender, viewportPosition);

            if (sender.IsActive)
            {
                // Used only for the trail; the movement itself is computed incrementally from
                // _lastViewportPosition in each tick.
                _startPosition = _gizmoManager.GetTargetViewportPosition(_currentCamera);
            }
        }

        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            if (sender.IsActive)
            {
                Vector3 move = Vector3.zero;
                if (sender == _xAxisHandle || sender == _yAxisHandle || sender == _zAxisHandle)
                {
                    Vector3 axis;
                    if (sender == _xAxisHandle)
                        axis = Vector3.right;
                    else if (sender == _yAxisHandle)
                        axis = Vector3.up;
                    else
                        axis = Vector3.forward;

                    // Define a plane that moves with the handle
                    // Where the handle can only move along the axis it is above
                    float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
                    // Both the previous and the current mouse positions are unprojected at the
                    // same depth, the camera's distance to the handle, so their difference is the
                    // drag in world units at the handle. Projecting onto the axis keeps only the
                    // component along it: a drag of (0.3, 0.2, 0.1) on the X handle moves the
                    // target by (0.3, 0, 0).
                    Vector3 lastViewportPosition1 = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
                    move = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, distance)) - lastViewportPosition1, axis);
                }
                else
                {
                    Vector3 axis;
                    if (sender == _xPanHandle)
                        axis = Vector3.right;
                    else if (sender == _yPanHandle)
                        axis = Vector3.up;
                    else
                        axis = Vector3.forward;

                    // Define a plane that moves with the handle
                    // Where the handle can only move on the axes they are not above
                    float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
                    Vector3 lastViewportPosition1 = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
                    // ProjectOnPlane removes the component along the pan axis, so the same drag of
                    // (0.3, 0.2, 0.1) on the Y pan handle moves the target by (0.3, 0, 0.1).
                    move = Vector3.ProjectOnPlane(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, distance)) - lastViewportPosition1, axis);
                }

                Vector3 targetPosition = _gizmoManager.CurrentContext.Value.Position + move;

                // The model is read out, changed and assigned back through Value, so the context
                // receives the updated position.
                GizmoModel gizmoModel = _gizmoManager.CurrentContext.Value;
                gizmoModel.Position = targetPosition;
                _gizmoManager.CurrentContext.Value = gizmoModel;

                // Advancing the reference point makes each tick apply only the movement since the
                // previous tick; without it, the whole drag so far would be added again on every
                // tick.
                _lastViewportPosition = viewportPosition;
            }
        }

        protected override void Draw()
        {
            DrawGizmo();

            DrawGizmoHandle();

            DrawGizmoTrail();
        }

        void DrawGizmo()
        {
            Vector3 centerPosition = _gizmoManager.CenterPosition;
            Quaternion centerRotation = _gizmoManager.CenterRotation;
            float length = _gizmoManager.GetDesiredLength(_currentCamera);

            // The list holds one pair of points per segment and is cleared between the three
            // lines. Each line takes its handle's current color.
            List<Vector3> lines = new List<Vector3>
            {
                centerPosition, centerPosition + Vector3.right * length
            };

            GizmoUtil.DrawLines(lines, _xAxisHandle.CurrentColor);
            lines.Clear();
            lines.Add(centerPosition);
            lines.Add(centerPosition + Vector3.up * length);

            GizmoUtil.DrawLines(lines, _yAxisHandle.CurrentColor);
            lines.Clear();
            lines.Add(centerPosition);
            lines.Add(centerPosition + Vector3.forward * length);

            GizmoUtil.DrawLines(lines, _zAxisHandle.CurrentColor);
            lines.Clear();
        }

        void DrawGizmoHandle()
        {
            Vector3 centerPosition = _gizmoManager.CenterPosition;
            Quaternion centerRotation = _gizmoManager.CenterRotation;
            float length = _gizmoManager.GetDesiredLength(_currentCamera);
            float scale = _gizmoManager.GetDesiredScale(_currentCamera);

            // Each axis handle sits at the tip of its line and faces along the axis, with its up
            // vector pointing from the camera toward the handle.
            _xAxisHandle.transform.position = centerPosition + Vector3.right * length;
            _xAxisHandle.transform.rotation = Quaternion.LookRotation(Vector3.right, _xAxisHandle.transform.position - _currentCamera.transform.position);
            _xAxisHandle.transform.localScale = Vector3.one * scale;

            _yAxisHandle.transform.position = centerPosition + Vector3.up * length;
            _yAxisHandle.transform.rotation = Quaternion.LookRotation(Vector3.up, _yAxisHandle.transform.position - _currentCamera.transform.position);
            _yAxisHandle.transform.localScale = Vector3.one * scale;

            _zAxisHandle.transform.position = centerPosition + Vector3.forward * length;
            _zAxisHandle.transform.rotation = Quaternion.LookRotation(Vector3.forward, _zAxisHandle.transform.position - _currentCamera.transform.position);
            _zAxisHandle.transform.localScale = Vector3.one * scale;

            // Pan handles sit halfway along the two axes they move on: with a length of 2, the X
            // pan handle is at center + (0, 1, 1). Their orientation is fixed and does not follow
            // the camera.
            _xPanHandle.transform.position = centerPosition + (Vector3.up + Vector3.forward) * length / 2f;
            _xPanHandle.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.right);
            _xPanHandle.transform.localScale = Vector3.one * scale;

            _yPanHandle.transform.position = centerPosition + (Vector3.right + Vector3.forward) * length / 2f;
            _yPanHandle.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            _yPanHandle.transform.localScale = Vector3.one * scale;

            _zPanHandle.transform.position = centerPosition + (Vector3.right + Vector3.up) * length / 2f;
            _zPanHandle.transform.rotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);
            _zPanHandle.transform.localScale = Vector3.one * scale;
        }

        void DrawGizmoTrail()
        {
            // Draw the trail line
            if (_xAxisHandle.IsGizmoChanging || _yAxisHandle.IsGizmoChanging || _zAxisHandle.IsGizmoChanging
                || _xPanHandle.IsGizmoChanging || _yPanHandle.IsGizmoChanging || _zPanHandle.IsGizmoChanging)
            {
                // Drawn only while some handle is dragging, in viewport space, from _startPosition
                // to the target's current viewport position.
                Vector3 targetPosition = _gizmoManager.GetTargetViewportPosition(_currentCamera);

                Vector3 difference = targetPosition - _startPosition;

                // Turning the drag direction (x, y) into (y, -x) gives its perpendicular, scaled
                // to a half-width of 0.005. A drag of (0.2, 0) gives a shift of (0, -0.005), a
                // strip 0.01 tall. With no movement, normalized yields zero and the quad collapses
                // to a line.
                Vector2 horizontalShift = 0.005f * (new Vector2(difference.y, -difference.x).normalized);

                GizmoUtil.DrawGizmoTrail(
                    new List<Vector2>
                        {
                            _startPosition.ToVector2() + horizontalShift, // Top left
                            _startPosition.ToVector2() - horizontalShift, // Bottom left
                            targetPosition.ToVector2() - horizontalShift, // Bottom right
                            targetPosition.ToVector2() + horizontalShift  // Top right
                        }
                    , _gizmoManager.GizmoTrailMaterial);
            }
        }

        /// <summary>
        /// Zenject factory whose Create takes a Camera argument.
        /// </summary>
        public class Factory : PlaceholderFactory<Camera, DrawPositionWorld>
        {
        }
    }


}
