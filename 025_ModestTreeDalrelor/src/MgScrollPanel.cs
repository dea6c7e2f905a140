using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A scroll rect whose content shows through a separate viewport child.
    /// </summary>
    public class MgScrollPanel : MgScrollRect
    {
        MgControlImpl _impl;

        MgControlImpl Impl => _impl ?? (_impl = new MgControlImpl(this));

        public RectTransform RectTransform => Impl.RectTransform;

        public bool IsFocusable
        {
            get => Impl.IsFocusable;
            set => Impl.IsFocusable = value;
        }
    }
}
