/*
 * A pooled gizmo part that reacts to the mouse and reports left-button drags through two Rx
 * subjects. It tints every child Renderer with the active colour while hovered or dragged, and
 * with the normal colour otherwise. Mouse enter and mouse down skip events that an earlier
 * receiver has already used, and enter marks the event as used, so later receivers of that event
 * stay unhighlighted. The nested Pool gives each item a reference back to its pool, parents
 * spawned items under a fixed transform, and sets and clears the render layer. Despawn during a
 * drag first raises the drag-ended signal.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControl : MgMonoControl, IPoolable<int>
    {
        /// <summary>
        /// Set only in Pool.OnCreated, so Despawn works only on instances that a Pool created.
        /// </summary>
        Pool _pool;

        /// <summary>
        /// Fired once per left-button press and once per drag end (or per despawn during a drag),
        /// with no payload.
        /// </summary>
        readonly Subject<Unit> _dragStarted = new Subject<Unit>();
        readonly Subject<Unit> _dragEnded = new Subject<Unit>();

        Color _normalColor;
        Color _activeColor;
        Color _currentColor;

        bool _isDragging;
        bool _isMouseOver;

        /// <summary>
        /// SetDefaults starts both colours at white and both flags at false. OnDespawned calls it
        /// again, so a reused instance begins from the same state.
        /// </summary>
        public GizmoControl()
        {
            SetDefaults();
        }

        void SetDefaults()
        {
            _normalColor = Color.white;
            _activeColor = Color.white;
            _currentColor = Color.white;

            _isDragging = false;
            _isMouseOver = false;
        }

        public IObservableRx<Unit> GizmoDragStarted
        {
            get
            {
                return _dragStarted;
            }
        }

        public IObservableRx<Unit> GizmoDragEnded
        {
            get
            {
                return _dragEnded;
            }
        }

        /// <summary>
        /// The setter recolours only on a real change. GizmoControlSpawner sets ActiveColor and
        /// then NormalColor after every spawn.
        /// </summary>
        public Color NormalColor
        {
            get
            {
                return _normalColor;
            }
            set
            {
                if (_normalColor != value)
                {
                    _normalColor = value;
                    UpdateColor();
                }
            }
        }

        public Color ActiveColor
        {
            get
            {
                return _activeColor;
            }
            set
            {
                if (_activeColor != value)
                {
                    _activeColor = value;
                    UpdateColor();
                }
            }
        }

        /// <summary>
        /// Recomputed by UpdateColor from the two flags, so it is ActiveColor while hovered or
        /// dragged and NormalColor otherwise.
        /// </summary>
        public Color CurrentColor
        {
            get
            {
                return _currentColor;
            }
        }

        protected override void OnMgMouseEnter(MgMouseEnterArgs args)
        {
            if (args.IsUsed)
            {
                // Don't set _isMouseOver = true so that we don't have that weird visual issue where
                // two overlapping objects have color but it looks a bit weird because there is a strung line between them
                return;
            }

            // Using the event makes any later receiver of the same enter event take the early
            // return above.
            base.OnMgMouseEnter(args);
            args.Use();

            _isMouseOver = true;
            UpdateColor();
        }

        protected override void OnMgMouseExit(MgMouseExitArgs args)
        {
            base.OnMgMouseExit(args);

            // Clears hover even when the enter event was skipped; the flag was already false in
            // that case.
            _isMouseOver = false;
            UpdateColor();
        }

        protected override void OnMgMouseDown(MgMouseDownArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            base.OnMgMouseDown(args);

            // Only the left button starts a drag; other buttons get the base handling only.
            if (args.Button == MouseButtons.Left)
            {
                // For this one, Seems better to not use MgDragger
                args.UseForDrag(null, MgDragAcceptMethods.None);

                // The flag is set before UpdateColor so the active colour shows at once, and
                // before subscribers are told.
                _isDragging = true;
                UpdateColor();
                _dragStarted.OnNext(Unit.Default);
            }
        }

        protected override void OnMgDragSourceEnd(MgDragEndArgs args)
        {
            base.OnMgDragSourceEnd(args);

            // Ends the drag begun in OnMgMouseDown. The colour stays active if the mouse is still
            // over the control.
            _isDragging = false;
            UpdateColor();
            _dragEnded.OnNext(Unit.Default);
        }

        /// <summary>
        /// Example: dragging false and mouse over true gives ActiveColor; both false gives
        /// NormalColor. Every Renderer under this object, at any depth, gets the same colour.
        /// </summary>
        void UpdateColor()
        {
            _currentColor = (_isDragging || _isMouseOver) ? ActiveColor : NormalColor;

            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                r.material.color = _currentColor;
            }
        }

        public void Despawn()
        {
            // Clearing the flag here keeps the assert in OnDespawned true and still tells
            // listeners that the drag ended.
            if (_isDragging)
            {
                _isDragging = false;
                UpdateColor();
                _dragEnded.OnNext(Unit.Default);
            }

            _pool.Despawn(this);
        }

        public void OnSpawned(int renderLayer)
        {
            gameObject.SetLayerRecursively(renderLayer);
        }

        public void OnDespawned()
        {
            // Holds whenever the instance is returned through Despawn, which clears the flag
            // first.
            Assert.That(!_isDragging);

            // Layer 0 is Unity's Default layer.
            gameObject.SetLayerRecursively(0);

            SetDefaults();
        }

        public class Pool : GameObjectMemoryPool<int, GizmoControl>
        {
            readonly Transform _activeParent;

            public Pool(
                Transform activeParent)
            {
                _activeParent = activeParent;
            }

            protected override void OnCreated(GizmoControl item)
            {
                // The pool reference is stored before base.OnCreated runs, so the item knows its
                // pool from the moment it exists.
                item._pool = this;
                base.OnCreated(item);
            }

            protected override void OnSpawned(GizmoControl item)
            {
                // Passing false keeps the item's local position, rotation and scale values as they
                // are under the new parent.
                item.transform.SetParent(_activeParent, false);

                base.OnSpawned(item);
            }
        }
    }
}
