using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UniRx;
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
        MgMouseClickStream _mouseClicks;

        [SerializeField]
        List<Graphic> _extraTargetGraphics = new List<Graphic>();

        public CursorManager.CursorTypes HoverCursor { get; set; } = CursorManager.CursorTypes.Default;

        public IList<Graphic> extraTargetGraphics => _extraTargetGraphics;

        List<MgGraphic> _targetGraphics = new List<MgGraphic>();

        /// <summary>
        /// The graphics tinted with the control's state; the first is also the target graphic.
        /// </summary>
        public List<MgGraphic> targetGraphics
        {
            get => _targetGraphics;
            set
            {
                _targetGraphics = value;
                targetGraphic = value.Count > 0 ? value[0] : null;
                Impl.SetTargetGraphics(value);
            }
        }

        MgControlImpl Impl => _impl ?? (_impl = new MgControlImpl(this));

        public IMgControlEvents Events => Impl.Events;

        /// <summary>
        /// Every pointer click on the control (any button) as mouse click arguments.
        /// </summary>
        public IObservableRx<MgMouseClickArgs> MouseClickStream
        {
            get
            {
                if (_mouseClicks == null)
                {
                    _mouseClicks = new MgMouseClickStream(this, Events);
                    Impl.AddDisposable(_mouseClicks);
                }
                return _mouseClicks.Stream;
            }
        }

        /// <summary>
        /// Each pointer entering the control as mouse enter arguments.
        /// </summary>
        public IObservableRx<MgMouseEnterArgs> MouseEnterStream => Events.PointerEnter.Select(ToMouseEnterArgs);

        /// <summary>
        /// Each pointer leaving the control as mouse exit arguments.
        /// </summary>
        public IObservableRx<MgMouseExitArgs> MouseExitStream => Events.PointerExit.Select(ToMouseExitArgs);

        public RectTransform RectTransform => Impl.RectTransform;

        /// <summary>
        /// The text the tooltip handler shows while the control is hovered.
        /// </summary>
        public string Tooltip
        {
            get => Impl.Tooltip;
            set => Impl.Tooltip = value;
        }

        MgControlImpl IMgControlBase.Impl => Impl;

        MgElementImpl IMgElementBase.Impl => Impl;

        MgMouseEnterArgs ToMouseEnterArgs(IMgPointerEnterArgs args)
        {
            var pointerArgs = (MgPointerEventArgs)args;
            return new MgMouseEnterArgs(
                pointerArgs.TopRaycastHit ?? MgRaycastHit.FromRaycastResult(
                    ((UnityEngine.EventSystems.PointerEventData)pointerArgs.RawEventData).pointerCurrentRaycast, this),
                pointerArgs.AllRaycastHits.ToList().AsReadOnly(), BubbleChain(pointerArgs),
                MouseInfo(pointerArgs), null, this as IMgControl, pointerArgs.KeyMods);
        }

        MgMouseExitArgs ToMouseExitArgs(IMgPointerExitArgs args)
        {
            var pointerArgs = (MgPointerEventArgs)args;
            return new MgMouseExitArgs(
                pointerArgs.TopRaycastHit, pointerArgs.AllRaycastHits.ToList().AsReadOnly(), BubbleChain(pointerArgs),
                MouseInfo(pointerArgs), null, pointerArgs.KeyMods) { Control = this as IMgControl };
        }

        static System.Collections.ObjectModel.ReadOnlyCollection<IMgControl> BubbleChain(MgPointerEventArgs pointerArgs)
        {
            return pointerArgs.EventBubbleChain
                .Select(x => x.Component as IMgControl).Where(x => x != null).ToList().AsReadOnly();
        }

        static MgMouseInfo MouseInfo(MgPointerEventArgs pointerArgs)
        {
            return new MgMouseInfo(
                new MgMouseState(pointerArgs.PointerScreenPosition, Vector2.zero, MgMouseButtonState.None, true),
                Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Applies the current state's transition again at once, e.g. after its colours changed.
        /// </summary>
        public void DoStateTransition()
        {
            DoStateTransition(currentSelectionState, true);
        }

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
