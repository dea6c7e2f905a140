using System.Collections.Generic;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A Selectable that is an Mgui control: it carries the control state (tags, events,
    /// subscriptions), the cursor shown while hovered and extra graphics tinted with the target
    /// graphic.
    /// </summary>
    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgSelectable : Unity.Selectable, IMgSelectable
    {
        MgControlImpl _impl;

        [SerializeField]
        List<Graphic> _extraTargetGraphics = new List<Graphic>();

        public CursorManager.CursorTypes HoverCursor { get; set; } = CursorManager.CursorTypes.Default;

        public IList<Graphic> extraTargetGraphics => _extraTargetGraphics;

        MgControlImpl Impl => _impl ?? (_impl = new MgControlImpl(this));

        public IMgControlEvents Events => Impl.Events;

        public RectTransform RectTransform => Impl.RectTransform;

        MgControlImpl IMgControlBase.Impl => Impl;

        MgElementImpl IMgElementBase.Impl => Impl;

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            Impl.DoColorTintTransitionForTargetGraphics((MgSelectionState)state, instant);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _impl?.FlushDisposables();
        }

        string IMgElementBase.name
        {
            get => name;
            set => name = value;
        }

        GameObject IMgElementBase.gameObject => gameObject;

        Transform IMgElementBase.transform => transform;

        bool IMgElementBase.enabled
        {
            get => enabled;
            set => enabled = value;
        }
    }
}
