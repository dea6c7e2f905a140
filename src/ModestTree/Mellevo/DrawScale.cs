/*
 * Draws and drives a scale gizmo: three lines along the axes of the gizmo's center rotation, each
 * ending in a drag handle. OnGizmoChangeBegin measures how far the pointer lies from the center
 * along the grabbed handle's axis, and stores the current scale divided by that distance. Each
 * OnGizmoChangeTick measures the distance again and multiplies, so the scale follows the pointer
 * in proportion. With IsLocked, all three components scale together and the other handles are
 * highlighted during the drag; otherwise only the grabbed axis changes. Results are written back
 * into the GizmoManager's current context.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class DrawScale
        : DrawGizmoBase<Vector3>
    {
        enum Axis
        {
            X, Y, Z
        }

        /// <summary>
        /// When true, dragging any handle scales all three components by the same factor.
        /// </summary>
        public bool IsLocked { get; set; }


        GizmoHandle _xAxisHandle, _yAxisHandle, _zAxisHandle;
        
        /// <summary>
        /// Scale divided by the pointer's axis distance at drag start, per component; multiplying
        /// it by a later distance gives the new scale.
        /// </summary>
        Vector3 _startScaleRatio;



        public DrawScale(
            GizmoManager gizmoManager,
            GizmoHandleManager gizmoHandleManager) : base(gizmoManager, gizmoHandleManager)
        {
        }

        /// <summary>
        /// Creates the three handles; Draw positions them, so this must run first.
        /// </summary>
        public override void ShowGizmo()
        {
            _xAxisHandle = CreateGizmoHandle("X Axis - Scale", GizmoStyle.ScaleStyle, GizmoSettings.XAxisColor);
            _yAxisHandle = CreateGizmoHandle("Y Axis - Scale", GizmoStyle.ScaleStyle, GizmoSettings.YAxisColor);
            _zAxisHandle = CreateGizmoHandle("Z Axis - Scale", GizmoStyle.ScaleStyle, GizmoSettings.ZAxisColor);
        }

        protected override void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
        {
            base.OnGizmoChangeBegin(sender, viewportPosition);

            if (sender.IsActive)
            {
                Vector3 center = _gizmoManager.CenterPosition;
                Quaternion q = _gizmoManager.CenterRotation;
                float distance;
                
                // Unprojects the pointer at the grabbed handle's depth from the camera, then keeps
                // only its offset along that handle's axis in the center rotation's frame. The
                // magnitude drops the sign, so either side of the center gives a positive
                // distance.
                if (sender == _xAxisHandle)
                {
                    float handleDistance = Vector3.Distance(
                    _currentCamera.transform.position, _xAxisHandle.transform.position);

                    distance = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, handleDistance)) - center, q * Vector3.right).magnitude;
                }
                else if (sender == _yAxisHandle)
                {
                    float handleDistance = Vector3.Distance(
                    _currentCamera.transform.position, _yAxisHandle.transform.position);

                    distance = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, handleDistance)) - center, q * Vector3.up).magnitude;
                }
                else
                {
                    float handleDistance = Vector3.Distance(
                    _currentCamera.transform.position, _zAxisHandle.transform.position);

                    distance = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, handleDistance)) - center, q * Vector3.forward).magnitude;
                }

                // Example: scale (2, 2, 2) at distance 4 gives a ratio of (0.5, 0.5, 0.5).
                _startScaleRatio = _gizmoManager.CurrentContext.Value.Scale / distance;

                // A locked drag highlights the two other handles to show they change too;
                // OnGizmoChangeEnd clears these highlights.
                if(IsLocked)
                {
                    if (sender != _xAxisHandle) _xAxisHandle.SetHighlight(true);
                    if (sender != _yAxisHandle) _yAxisHandle.SetHighlight(true);
                    if (sender != _zAxisHandle) _zAxisHandle.SetHighlight(true);
                }
            }
        }

        protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
            if (sender.IsActive)
            {
                Vector3 center = _gizmoManager.CenterPosition;
                Quaternion q = _gizmoManager.CenterRotation;
                float distance;
                Vector3 currentScale;

                // Same measurement as in OnGizmoChangeBegin, so the stored ratio and the new
                // distance are in matching terms.
                if (sender == _xAxisHandle)
                {
                    float handleDistance = Vector3.Distance(
                    _currentCamera.transform.position, _xAxisHandle.transform.position);

                    distance = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, handleDistance)) - center, q * Vector3.right).magnitude;
                }
                else if (sender == _yAxisHandle)
                {
                    float handleDistance = Vector3.Distance(
                    _currentCamera.transform.position, _yAxisHandle.transform.position);

                    distance = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, handleDistance)) - center, q * Vector3.up).magnitude;
                }
                else
                {
                    float handleDistance = Vector3.Distance(
                    _currentCamera.transform.position, _zAxisHandle.transform.position);

                    distance = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, handleDistance)) - center, q * Vector3.forward).magnitude;
                }

                currentScale = _startScaleRatio * distance;

                // Unlocked, only the grabbed component follows the ratio, and the other two keep
                // the context's current values. With the ratio above, dragging X to distance 6
                // gives (3, 2, 2); locked, it gives (3, 3, 3).
                if(!IsLocked)
                {
                    Vector3 changedScale = _gizmoManager.CurrentContext.Value.Scale;

                    if (sender == _xAxisHandle)
                    {
                        currentScale = new Vector3(_startScaleRatio.x * distance, changedScale.y, changedScale.z);
                    }
                    else if (sender == _yAxisHandle)
                    {
                        currentScale = new Vector3(changedScale.x, _startScaleRatio.y * distance, changedScale.z);
                    }
                    else
                    {
                        currentScale = new Vector3(changedScale.x, changedScale.y, _startScaleRatio.z * distance);
                    }
                }
                else
                {
                    currentScale = _startScaleRatio * distance;
                }

                // Assigning the edited model back to the context publishes the new scale.
                GizmoModel model = _gizmoManager.CurrentContext.Value;
                model.Scale = currentScale;
                _gizmoManager.CurrentContext.Value = model;
            }
        }

        protected override void OnGizmoChangeEnd(GizmoHandle sender, Vector2 viewportPosition)
        {
            // For a locked drag, removes the highlights set at drag start.
            if (IsLocked)
            {
                if (sender != _xAxisHandle) _xAxisHandle.SetHighlight(false);
                if (sender != _yAxisHandle) _yAxisHandle.SetHighlight(false);
                if (sender != _zAxisHandle) _zAxisHandle.SetHighlight(false);
            }
            
            base.OnGizmoChangeEnd(sender, viewportPosition);
        }

        /// <summary>
        /// Draws the lines first, then the handles at their ends, then the trail.
        /// </summary>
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
            float desiredLength = _gizmoManager.GetDesiredLength(_currentCamera);

            // Each line runs from the center along one rotated axis for the desired length. It is
            // colored with its handle's current color, so highlights also show on the lines.
            List<Vector3> vertices = new List<Vector3>()
            {
                centerPosition, centerPosition + centerRotation * Vector3.right * desiredLength
            };
            GizmoUtil.DrawLines(vertices, _xAxisHandle.CurrentColor);
            vertices.Clear();

            vertices.Add(centerPosition); vertices.Add(centerPosition + centerRotation * Vector3.up * desiredLength);
            GizmoUtil.DrawLines(vertices, _yAxisHandle.CurrentColor);
            vertices.Clear();

            vertices.Add(centerPosition); vertices.Add(centerPosition + centerRotation * Vector3.forward * desiredLength);
            GizmoUtil.DrawLines(vertices, _zAxisHandle.CurrentColor);
            vertices.Clear();
        }

        void DrawGizmoHandle()
        {
            Vector3 centerPosition = _gizmoManager.CenterPosition;
            Quaternion centerRotation = _gizmoManager.CenterRotation;
            float desiredLength = _gizmoManager.GetDesiredLength(_currentCamera);
            float desiredScale = _gizmoManager.GetDesiredScale(_currentCamera);

            // Each handle sits at its line's end, points along its axis, and takes its up vector
            // from the camera-to-handle direction.
            _xAxisHandle.transform.position = centerPosition + centerRotation * Vector3.right * desiredLength ;
            _xAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, _xAxisHandle.transform.position - _currentCamera.transform.position);
            _xAxisHandle.transform.localScale = Vector3.one * desiredScale;

            _yAxisHandle.transform.position = centerPosition + centerRotation * Vector3.up * desiredLength;
            _yAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, _yAxisHandle.transform.position - _currentCamera.transform.position);
            _yAxisHandle.transform.localScale = Vector3.one * desiredScale;

            _zAxisHandle.transform.position = centerPosition + centerRotation * Vector3.forward * desiredLength;
            _zAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, _zAxisHandle.transform.position - _currentCamera.transform.position);
            _zAxisHandle.transform.localScale = Vector3.one * desiredScale;
        }

        void DrawGizmoTrail()
        {
        }

        /// <summary>
        /// Zenject factory whose Create takes a Camera.
        /// </summary>
        public class Factory : PlaceholderFactory<Camera, DrawScale>
        {
        }
    }
}
