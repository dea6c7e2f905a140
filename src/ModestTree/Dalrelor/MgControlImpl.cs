using ModestTree.Dalrelor.Internal;
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The state every Mgui control carries beside its engine component: the element state, the
    /// event streams (from the input dispatcher on the same object), the subscriptions that die
    /// with the control, focus and interactable flags and the extra graphics tinted with it.
    /// </summary>
    [Serializable]
    public class MgControlImpl : MgElementImpl
    {
        [NonSerialized]
        Component _owner;
        [NonSerialized]
        CompositeDisposable _disposables;
        [NonSerialized]
        List<Graphic> _targetGraphics = new List<Graphic>();

        [SerializeField]
        bool _isFocusable;
        [SerializeField]
        bool _isInteractable = true;
        [SerializeField]
        bool _ignoreMouseDown;

        public MgControlImpl()
        {
        }

        public MgControlImpl(Component owner)
        {
            _owner = owner;
        }

        public IMgControlEvents Events => GetEvents(_owner);

        public RectTransform RectTransform => GetRectTransform(_owner);

        public bool IsFocusable
        {
            get => _isFocusable;
            set => _isFocusable = value;
        }

        public bool IsInteractable
        {
            get => _isInteractable;
            set => _isInteractable = value;
        }

        public bool IgnoreMouseDown
        {
            get => _ignoreMouseDown;
            set => _ignoreMouseDown = value;
        }

        /// <summary>
        /// The first of the tinted graphics; setting it replaces all of them.
        /// </summary>
        public Graphic TargetGraphic
        {
            get => _targetGraphics.Count > 0 ? _targetGraphics[0] : null;
            set => SetTargetGraphics(value == null ? new Graphic[0] : new[] { value });
        }

        public IEnumerable<Graphic> TargetGraphics => _targetGraphics;

        public IMgControlEvents GetEvents(Component owner)
        {
            var dispatcher = owner.GetComponent<IMgInputDispatcher>();
            if (dispatcher == null)
                dispatcher = owner.gameObject.AddComponent<MgUnityInputDispatcher>();
            return dispatcher.ControlEvents;
        }

        public void SetTargetGraphics(IEnumerable<Graphic> value)
        {
            _targetGraphics.Clear();
            AddTargetGraphics(value);
        }

        public void AddTargetGraphic(Graphic value)
        {
            if (value != null && !_targetGraphics.Contains(value))
                _targetGraphics.Add(value);
        }

        public void AddTargetGraphics(IEnumerable<Graphic> value)
        {
            foreach (var graphic in value)
                AddTargetGraphic(graphic);
        }

        public void AddDisposable(IDisposable disposable)
        {
            (_disposables ?? (_disposables = new CompositeDisposable())).Add(disposable);
        }

        /// <summary>
        /// Disposes what was added so far; the control can collect again afterwards.
        /// </summary>
        public void FlushDisposables()
        {
            var disposables = _disposables;
            _disposables = null;
            disposables?.Dispose();
        }

        /// <summary>
        /// Tints the extra target graphics with the owner's colour block (a Selectable's, else the
        /// default one) for the given state.
        /// </summary>
        public void DoColorTintTransitionForTargetGraphics(MgSelectionState state, bool instant)
        {
            var colors = _owner is Unity.Selectable selectable ? selectable.colors : ColorBlock.defaultColorBlock;
            Color tint;
            switch (state)
            {
                case MgSelectionState.Highlighted:
                    tint = colors.highlightedColor;
                    break;
                case MgSelectionState.Pressed:
                    tint = colors.pressedColor;
                    break;
                case MgSelectionState.Selected:
                    tint = colors.selectedColor;
                    break;
                case MgSelectionState.Disabled:
                    tint = colors.disabledColor;
                    break;
                default:
                    tint = colors.normalColor;
                    break;
            }
            foreach (var graphic in _targetGraphics)
            {
                if (graphic != null)
                    graphic.CrossFadeColor(tint * colors.colorMultiplier, instant ? 0f : colors.fadeDuration, true, true);
            }
        }
    }
}
