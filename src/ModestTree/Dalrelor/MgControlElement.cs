using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The engine side of a control: the component it lives on gives its name, enabled state,
    /// lifetime and RectTransform, and the controls on its object and on the objects above it
    /// take part in event bubbling. A control is a UI element: its object gets a RectTransform.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class MgControl : IMgElement
    {
        public RectTransform RectTransform => _impl.GetRectTransform(this);

        public GameObject GameObject => gameObject;

        /// <summary>
        /// Disposed together with the control.
        /// </summary>
        public void AddDisposable(System.IDisposable disposable)
        {
            _impl.AddDisposable(disposable);
        }

        public virtual string Name
        {
            get { return name; }
        }

        public virtual bool IsEnabled
        {
            get { return !IsDestroyed && enabled; }
            set { enabled = value; }
        }

        public new virtual bool IsDestroyed
        {
            get { return this == null; }
        }

        public virtual bool UseRaycastEvent
        {
            get;
            set;
        }

        public virtual bool IsFocusable
        {
            get { return _impl.IsFocusable; }
            set { _impl.IsFocusable = value; }
        }

        public virtual void GetEventBubbleControlsSelf(bool isRaycast, List<IMgControl> buffer)
        {
            if (IsEnabled)
                buffer.Add(this);
        }

        public virtual void GetEventBubbleControlsInSiblings(bool isRaycast, List<IMgControl> buffer)
        {
            foreach (var sibling in GetComponents<MgControl>())
            {
                if (sibling != this)
                    sibling.GetEventBubbleControlsSelf(isRaycast, buffer);
            }
        }

        public virtual void GetEventBubbleControlsInParents(bool isRaycast, List<IMgControl> buffer)
        {
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                foreach (var control in parent.GetComponents<MgControl>())
                    control.GetEventBubbleControlsSelf(isRaycast, buffer);
            }
        }

        public virtual void GraphicUpdateComplete()
        {
        }
    }
}
