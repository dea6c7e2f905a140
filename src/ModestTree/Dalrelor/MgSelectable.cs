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
    /// A Selectable that is an Mgui control (its control state is the MgMonoControl's it derives
    /// from): the cursor shown while hovered, extra graphics tinted with the target graphic, and
    /// its pointer clicks, enters and exits as the older mouse arguments.
    /// </summary>
    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgSelectable : Unity.Selectable, IMgSelectable
    {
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

        /// <summary>
        /// Every pointer click on the control (any button) as mouse click arguments.
        /// </summary>
        public new IObservableRx<MgMouseClickArgs> MouseClickStream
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
        public new IObservableRx<MgMouseEnterArgs> MouseEnterStream => Events.PointerEnter.Select(ToMouseEnterArgs);

        /// <summary>
        /// Each pointer leaving the control as mouse exit arguments.
        /// </summary>
        public new IObservableRx<MgMouseExitArgs> MouseExitStream => Events.PointerExit.Select(ToMouseExitArgs);

        MgMouseEnterArgs ToMouseEnterArgs(IMgPointerEnterArgs args)
        {
            var pointerArgs = (MgPointerEventArgs)args;
            return new MgMouseEnterArgs(
                pointerArgs.TopRaycastHit ?? MgRaycastHit.FromRaycastResult(
                    ((UnityEngine.EventSystems.PointerEventData)pointerArgs.RawEventData).pointerCurrentRaycast, this),
                pointerArgs.AllRaycastHits.ToList().AsReadOnly(), BubbleChain(pointerArgs),
                MouseInfo(pointerArgs), null, this, pointerArgs.KeyMods);
        }

        MgMouseExitArgs ToMouseExitArgs(IMgPointerExitArgs args)
        {
            var pointerArgs = (MgPointerEventArgs)args;
            return new MgMouseExitArgs(
                pointerArgs.TopRaycastHit, pointerArgs.AllRaycastHits.ToList().AsReadOnly(), BubbleChain(pointerArgs),
                MouseInfo(pointerArgs), null, pointerArgs.KeyMods) { Control = this };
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
            Impl.FlushDisposables();
        }
    }
}
