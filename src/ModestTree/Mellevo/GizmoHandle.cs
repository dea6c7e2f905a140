/*
 * A pointer-driven handle that turns a left-button drag on itself into three Vector2 streams:
 * begin, tick and end. Begin and tick carry the viewport position of the raycast hit from its own
 * GizmoCamera. It also switches its renderers between NormalColor and ActiveColor on hover and
 * during a drag. _isGizmoChanging is set on mouse down and cleared at drag end, and it gates the
 * tick stream. Drawers subscribe to the streams and turn the positions into model edits.
 */
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class GizmoHandle : MgMonoControl
    {
        /// <summary>
        /// True from a mouse down that found a hit on GizmoCamera until the drag ends.
        /// </summary>
        protected bool _isGizmoChanging;
        private readonly Subject<Vector2> _gizmoChangeBeginSubject = new Subject<Vector2>();
        private readonly Subject<Vector2> _gizmoChangeTickSubject = new Subject<Vector2>();
        private readonly Subject<Vector2> _gizmoChangeEndSubject = new Subject<Vector2>();

        public IObservableRx<Vector2> GizmoChangeBeginStream { get { return _gizmoChangeBeginSubject; } }
        public IObservableRx<Vector2> GizmoChangeTickStream { get { return _gizmoChangeTickSubject; } }
        public IObservableRx<Vector2> GizmoChangeEndStream { get { return _gizmoChangeEndSubject; } }

        public Color NormalColor { get; set; }
        public Color ActiveColor { get; set; }
        public Color CurrentColor { get; private set; }
        public GizmoStyle GizmoStyle { get; set; }
        public Camera GizmoCamera { get; set; }

        public bool IsGizmoChanging { get { return _isGizmoChanging; } }

        /// <summary>
        /// Resetting to NormalColor on enable means a handle taken from the pool does not keep its
        /// active colour.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            SetHighlight(false);
        }

        protected override void OnMgMouseEnter(MgMouseEnterArgs args)
        {
            // Only the first receiver of an unused enter event highlights; calling Use makes later
            // receivers see IsUsed.
            if (args.IsUsed)
            {
                return;
            }

            args.Use();
            SetHighlight(true);
        }

        protected override void OnMgMouseExit(MgMouseExitArgs args)
        {
            SetHighlight(false);
        }

        protected override void OnMgMouseDown(MgMouseDownArgs args)
        {
            if (args.Button != Zenject.MouseButtons.Left)
            {
                return;
            }

            // Only hits from this handle's own camera count, so in a multi-viewport setup a hit
            // through another viewport does not start a drag here.
            var hit = args.AllRaycastHits.Where(x => x.Camera == GizmoCamera).FirstOrDefault();
            if (hit == null)
            {
                return;
            }

            args.UseForDrag(null);
            SetHighlight(true);
            _gizmoChangeBeginSubject.OnNext(hit.CameraViewportPosition.Value);

            // The flag is set only after begin has been emitted, so no tick can come before begin.
            _isGizmoChanging = true;
        }

        protected override void OnMgDragSourceTick(MgDragTickArgs args)
        {
            if (_isGizmoChanging == false)
            {
                return;
            }

            // Ticks with no hit on GizmoCamera are dropped, which leaves the drawer's anchor at
            // the last hit.
            var hit = args.AllRaycastHits.Where(x => x.Camera == GizmoCamera).FirstOrDefault();
            if (hit != null)
            {
                _gizmoChangeTickSubject.OnNext(hit.CameraViewportPosition.Value);
            }
        }

        protected override void OnMgDragSourceEnd(MgDragEndArgs args)
        {
            SetHighlight(false);
            // The end position comes from the top hit without filtering by camera, and falls back
            // to zero when that hit has no viewport position.
            _gizmoChangeEndSubject.OnNext(args.TopRaycastHit.CameraViewportPosition ?? Vector2.zero);

            _isGizmoChanging = false;
        }

        public void SetHighlight(bool isHighlight)
        {
            if (isHighlight)
            {
                SetGizmoColor(ActiveColor);
            }
            else
            {
                SetGizmoColor(NormalColor);
            }
        }

        protected void SetGizmoColor(Color color)
        {
            CurrentColor = color;

            // Renderer.material gives each renderer its own material instance, so recolouring one
            // handle leaves others that share the prefab's material unchanged.
            foreach (Renderer render in this.GetComponentsInChildren<Renderer>())
            {
                render.material.color = color;
            }
        }
    }
}
