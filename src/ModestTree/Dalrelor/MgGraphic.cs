using ModestTree.Dalrelor.Internal;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Plain Graphic that draws nothing extra and carries the shared control implementation, so it
    /// can serve as an IMgControl.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class MgGraphic : Graphic, IMgGraphic, IMgControlBase
    {
        [SerializeField]
        MgControlImpl _impl;

        public MgGraphic()
        {
            // Runs in the constructor, before Unity deserializes, so a serialized _impl replaces
            // this instance.
            _impl = new MgControlImpl(this);
        }

        public RectTransform RectTransform
        {
            get
            {
                return _impl.RectTransform;
            }
        }

        /// <summary>
        /// Whether the graphic catches pointer rays (a blocker sets it), as a raycast target.
        /// </summary>
        public bool UseRaycastEvent
        {
            get => raycastTarget;
            set => raycastTarget = value;
        }

        public IMgControlEvents Events
        {
            get
            {
                return _impl.Events;
            }
        }

        /// <summary>
        /// Whether a ray at the canvas position hits this graphic: it must be a raycast target and
        /// every raycast filter on its object must let the position through.
        /// </summary>
        public bool IsValidRaycast(Vector2 canvasPosition)
        {
            if (!raycastTarget)
                return false;
            foreach (var filter in GetComponents<IRaycastFilterer>())
            {
                if (!filter.IsRaycastLocationValid(canvasPosition))
                    return false;
            }
            return true;
        }

        public Color Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        /// <summary>
        /// Canvas is null until the graphic sits under a Canvas in the hierarchy.
        /// </summary>
        public Canvas Canvas
        {
            get
            {
                return base.canvas;
            }
        }

        MgMonoControl _monoControl;

        /// <summary>
        /// The control that the input manager raises this graphic's mouse and drag events on, and
        /// that keeps its tags: an MgMonoControl on the same object, added on first ask.
        /// </summary>
        public MgMonoControl MonoControl
            => _monoControl != null ? _monoControl : (_monoControl = gameObject.GetOrAddComp<MgMonoControl>());

        public static implicit operator MgMonoControl(MgGraphic graphic) => graphic != null ? graphic.MonoControl : null;

        public MgCanvas MgCanvas => GetComponentInParent<MgCanvas>();

        public UniRx.IObservableRx<MgMouseDownArgs> MouseDownStream => MonoControl.MouseDownStream;
        public UniRx.IObservableRx<MgMouseEnterArgs> MouseEnterStream => MonoControl.MouseEnterStream;
        public UniRx.IObservableRx<MgMouseExitArgs> MouseExitStream => MonoControl.MouseExitStream;
        public UniRx.IObservableRx<MgDragTickArgs> DragSourceTickStream => MonoControl.DragSourceTickStream;
        public UniRx.IObservableRx<MgDragEndArgs> DragSourceEndStream => MonoControl.DragSourceEndStream;

        MgControlImpl IMgControlBase.Impl
        {
            get
            {
                return _impl;
            }
        }

        /// <summary>
        /// Releases the subscriptions held by the implementation after the base Graphic has torn
        /// down.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            _impl.FlushDisposables();
        }

        /// <summary>
        /// Explicit members map the lowercase Unity names on the interface to the Unity object
        /// itself.
        /// </summary>
        string IMgElementBase.name
        {
            get
            {
                return base.name;
            }
            set
            {
                base.name = value;
            }
        }

        GameObject IMgElementBase.gameObject
        {
            get
            {
                return base.gameObject;
            }
        }

        Transform IMgElementBase.transform
        {
            get
            {
                return base.transform;
            }
        }

        bool IMgElementBase.enabled
        {
            get
            {
                return base.enabled;
            }
            set
            {
                base.enabled = value;
            }
        }
    }
}
