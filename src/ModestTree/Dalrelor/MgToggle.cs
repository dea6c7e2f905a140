using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Toggle", 31), RequireComponent(typeof(RectTransform))]
    public class MgToggle
        : MgSelectable, IMgCanvasElement, IMgToggle, UnityEngine.EventSystems.IPointerClickHandler
    {
        public enum States
        {
            /// <summary>
            /// This must stay first (value 0) because Awake treats it as "state not set yet".
            /// </summary>
            Invalid,
            Unchecked,
            PartiallyChecked,
            Checked
        }

        public enum ToggleTransition
        {
            None,
            Fade
        }

        /// <summary>
        /// Read-only view of _modifiedStream for subscribers who need to know whether a change came
        /// from a click.
        /// </summary>
        public readonly ReadOnlyReactiveProperty<bool> ModifiedStream;

        readonly ReactiveProperty<bool> _modifiedStream = new ReactiveProperty<bool>();

        // Graphic affected by the toggle.
        [FormerlySerializedAs("graphics")]
        [FormerlySerializedAs("checks")]
        [SerializeField]
        List<MgGraphic> _checks;

        [FormerlySerializedAs("dashes")]
        [SerializeField]
        List<MgGraphic> _dashes;

        [FormerlySerializedAs("unchecks")]
        [SerializeField]
        List<MgGraphic> _unchecks;

        Nullable<MgColorBlock> _checkColors;

        Nullable<MgColorBlock> _dashColors;

        Nullable<MgColorBlock> _uncheckColors;

        public ToggleTransition toggleTransition = ToggleTransition.Fade;

        [SerializeField]
        MgToggleGroup _group;

        [Tooltip("Is the toggle currently on or off?")]
        [SerializeField]
        private bool _isOn = false;

        [SerializeField]
        bool _toggleOnClick = true;

        [SerializeField]
        States _state;

        protected MgToggle()
        {
            ModifiedStream = new ReadOnlyReactiveProperty<bool>(_modifiedStream);
        }

        public bool isOn
        {
            get
            {
                // PartiallyChecked reads as false, the same as Unchecked.
                return State == States.Checked;
            }
            set
            {
                State = value ? States.Checked : States.Unchecked;
            }
        }

        public States State
        {
            get
            {
                return _state;
            }
            set
            {
                // Changes made through the property count as not set by the user, so
                // ModifiedStream stays false.
                Set(value, true, false);
            }
        }

        public List<MgGraphic> checks
        {
            get
            {
                return _checks;
            }

            set
            {
                _checks = value;
                // Replayed instantly so the new graphics match the current state straight away.
                PlayEffect(true);
            }
        }

        public List<MgGraphic> dashes
        {
            get
            {
                return _dashes;
            }

            set
            {
                _dashes = value;
                PlayEffect(true);
            }
        }

        public List<MgGraphic> unchecks
        {
            get
            {
                return _unchecks;
            }

            set
            {
                _unchecks = value;
                PlayEffect(true);
            }
        }

        public Nullable<MgColorBlock> checkColors
        {
            get
            {
                return _checkColors;
            }

            set
            {
                _checkColors = value;
                // Applies at once only if this is the block for the current state; otherwise it
                // applies on the next transition.
                UpdateColors();
            }
        }

        /// <summary>
        /// The checked colours as the engine's colour block, as a view's tagged block gives them.
        /// </summary>
        public UnityEngine.UI.ColorBlock CheckColors
        {
            get => checkColors ?? default(MgColorBlock);
            set => checkColors = value;
        }

        public UnityEngine.UI.ColorBlock UncheckColors
        {
            get => uncheckColors ?? default(MgColorBlock);
            set => uncheckColors = value;
        }

        public Nullable<MgColorBlock> dashColors
        {
            get
            {
                return _dashColors;
            }

            set
            {
                _dashColors = value;
                UpdateColors();
            }
        }

        public Nullable<MgColorBlock> uncheckColors
        {
            get
            {
                return _uncheckColors;
            }

            set
            {
                _uncheckColors = value;
                UpdateColors();
            }
        }

        public bool ToggleOnClick
        {
            get
            {
                return _toggleOnClick;
            }

            set
            {
                _toggleOnClick = value;
            }
        }

        public virtual int LayoutPriority
        {
            get
            {
                return 0;
            }
        }

        public event System.Action<States> ValueChanged;

        readonly ReactiveProperty<bool> _valueChangeStream = new ReactiveProperty<bool>();
        readonly ReactiveProperty<States> _stateChangeStream = new ReactiveProperty<States>();

        public IObservableRx<ToggleValueChange> ValueChangeStream
        {
            get
            {
                return _toggleValueChangeStream;
            }
        }

        readonly Subject<ToggleValueChange> _toggleValueChangeStream = new Subject<ToggleValueChange>();

        // States counts Invalid first, so each MgToggleStates value is one below its States twin.
        MgToggleStates IMgToggle.State
        {
            get => (MgToggleStates)(State - 1);
            set => State = (States)(value + 1);
        }

        IMgToggleGroup IMgToggle.Group
        {
            get => _group;
            set => group = (MgToggleGroup)value;
        }

        public bool IsOn
        {
            get => isOn;
            set => isOn = value;
        }

        /// <summary>
        /// Sets the state as code does, without the value callback or the change streams.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value ? States.Checked : States.Unchecked, false, false);
        }

        bool IMgCanvasElement.IsDestroyed => IsDestroyed();

        public IObservableRx<States> StateChangeStream
        {
            get
            {
                return _stateChangeStream;
            }
        }

        // Is this toggle the one that is currently displayed when part of a ToggleGroup.
        public MgToggleGroup group
        {
            get
            {
                return _group;
            }
            set
            {
                SetToggleGroup(value, true);
                PlayEffect(true);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Invalid is the zero value, so a toggle whose _state was never serialized starts
            // here. It takes its state from the older _isOn field, e.g. _isOn true gives Checked.
            if (_state == States.Invalid)
                _state = _isOn ? States.Checked : States.Unchecked;
        }

        // These are here to implement ICanvasElement
        public virtual void Rebuild(MgCanvasUpdate executing)
        {
        }

        public virtual void LayoutComplete()
        {
        }

        public virtual void GraphicUpdateComplete()
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetToggleGroup(_group, false);
        }

        protected override void OnDisable()
        {
            // Passing null with setMemberValue false leaves _group as it is for the next OnEnable.
            SetToggleGroup(null, false);
            base.OnDisable();
        }

        protected override void OnDidApplyAnimationProperties()
        {
            // Check if isOn has been changed by the animation.
            // Unfortunately there is no way to check if we don't have a graphic.
            if (_checks != null && _checks.Count > 0)
            {
                // The first check graphic's alpha decides the animated state. Any non-zero alpha
                // counts as on.
                bool newOn = !Mathf.Approximately(_checks[0].canvasRenderer.GetColor().a, 0f);

                //if the stored "_isOn" value and the _checks[0] have different opinions about the state,
                // update the state depending on the check one and send a client callback.
                if ((_state == States.Checked && newOn == false)
                    || (_state == States.Unchecked && newOn))
                {
                    _state = newOn ? States.Checked : States.Unchecked;
                    Set(newOn ? States.Unchecked : States.Checked, true, false);
                }
            }

            base.OnDidApplyAnimationProperties();
        }

        /// <summary>
        /// With setMemberValue false, _group is kept. OnDisable then only unregisters, and OnEnable
        /// can register with the same group again.
        /// </summary>
        void SetToggleGroup(MgToggleGroup newGroup, bool setMemberValue)
        {
            // Sometimes IsActive returns false in OnDisable so don't check for it.
            // Rather remove the toggle too often than too little.
            var previousGroup = _group;
            // Unregisters even when inactive, because IsActive can already be false during
            // OnDisable.
            if (_group != null)
                _group.UnregisterToggle(this);

            // At runtime the group variable should be set but not when calling this method from OnEnable or OnDisable.
            // That's why we use the setMemberValue parameter.
            if (setMemberValue)
                _group = newGroup;

            // Only register to the new group if this Toggle is active.
            if (_group != null && IsActive())
                _group.RegisterToggle(this);

            // If we are in a new group, and this toggle is on, notify group.
            // Note: Don't refer to group as it may be different from newGroup
            if (newGroup != null && newGroup != previousGroup && _state == States.Checked && IsActive())
                _group.NotifyToggleOn(this);
        }

        // Whether this toggle is on or off. This should only be used for toggle transitions. It will not take the toggle group into account.
        // THIS FUNCTION SHOULD BE THE ONLY FUNCTION CHANGING THE TOGGLE STATE.
        // All other functions that want to modify the toggle state should go through this function.
        // This function will take into account the toggle group.
        // If the change is from animation we need to make sure we don't change the state of the animation stuff.
        void Set(States state, bool sendCallback, bool isSetByUser)
        {
            // Returning on an unchanged state means no effect is replayed and no callback or
            // stream fires.
            if (State == state)
                return;

            _state = state;
            // Group rules apply only while active; an inactive toggle changes state without
            // telling its group.
            if (_group != null && IsActive())
            {
                // If we are in a group and set to true, do group logic.
                if (_state == States.Checked || (!_group.AnyTogglesOn() && !_group.AllowSwitchOff))
                {
                    _state = States.Checked;

                    // Notify the group that THIS one is on.
                    _group.NotifyToggleOn(this);
                }
            }

            PlayEffect(true);

            if (sendCallback)
            {
                // ModifiedStream is true only while the callbacks below run for a user click. The
                // previous value is restored afterwards, so nested Set calls from handlers do not
                // leave it stuck.
                bool wasManuallyModified = _modifiedStream.Value;
                _modifiedStream.Value = isSetByUser;

                if (this.ValueChanged != null)
                {
                    this.ValueChanged.Invoke(_state);
                }

                // PartiallyChecked and Unchecked both map to false here, so this stream cannot
                // tell them apart.
                _valueChangeStream.Value = _state == States.Checked;
                _stateChangeStream.Value = _state;
                _toggleValueChangeStream.OnNext(new ToggleValueChange
                {
                    State = (MgToggleStates)(_state - 1), IsOn = _state == States.Checked, UserModified = isSetByUser
                });

                // Restored after both streams have fired, so subscribers to either stream see the
                // same flag.
                _modifiedStream.Value = wasManuallyModified;
            }
        }

        void UpdateColors()
        {
            Nullable<MgColorBlock> colors = default(Nullable<MgColorBlock>);

            switch (State)
            {
                case States.Checked:
                    colors = checkColors;
                    break;

                case States.PartiallyChecked:
                    colors = dashColors;
                    break;

                case States.Unchecked:
                    colors = uncheckColors;
                    break;
            }

            // A state with no colour block, or Invalid, leaves the current colours unchanged.
            if (colors.HasValue)
                this.colors = colors.Value;
        }

        void PlayEffect(bool instant)
        {
            DoStateTransition(currentSelectionState, instant);
        }

        protected override void DoStateTransition(MgSelectable.SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            // Runs after the base transition, so the colour block chosen for the current state is
            // the one read below.
            UpdateColors();

            // With tinting, only graphics for the current state get the tint and the rest go to
            // clear. Otherwise their alpha is set to 1 or 0. Both take 0.1 seconds unless instant.
            if (transition == Transition.ColorTint)
            {
                Color tintColor = Color.black;

                switch (state)
                {
                    case SelectionState.Normal:
                        tintColor = colors.normalColor;
                        break;

                    case SelectionState.Highlighted:
                        tintColor = colors.highlightedColor;
                        break;

                    case SelectionState.Pressed:
                        tintColor = colors.pressedColor;
                        break;

                    case SelectionState.Disabled:
                        tintColor = colors.disabledColor;
                        break;
                }

                if (_checks != null)
                {
                    foreach (var graphic in _checks)
                    {
                        graphic.CrossFadeColor(_state == States.Checked ? tintColor : Color.clear, instant ? 0f : 0.1f, true, true);
                    }
                }

                if (_dashes != null)
                {
                    foreach (var graphic in _dashes)
                    {
                        graphic.CrossFadeColor(_state == States.PartiallyChecked ? tintColor : Color.clear, instant ? 0f : 0.1f, true, true);
                    }
                }

                if (_unchecks != null)
                {
                    foreach (var graphic in _unchecks)
                    {
                        graphic.CrossFadeColor(_state == States.Unchecked ? tintColor : Color.clear, instant ? 0f : 0.1f, true, true);
                    }
                }
            }
            else
            {
                if (_checks != null)
                {
                    foreach (var graphic in _checks)
                    {
                        graphic.CrossFadeAlpha(_state == States.Checked ? 1f : 0f, instant ? 0f : 0.1f, true);
                    }
                }

                if (_dashes != null)
                {
                    foreach (var graphic in _dashes)
                    {
                        graphic.CrossFadeAlpha(_state == States.PartiallyChecked ? 1f : 0f, instant ? 0f : 0.1f, true);
                    }
                }

                if (_unchecks != null)
                {
                    foreach (var graphic in _unchecks)
                    {
                        graphic.CrossFadeAlpha(_state == States.Unchecked ? 1f : 0f, instant ? 0f : 0.1f, true);
                    }
                }
            }
        }

        public virtual void OnPointerClick(UnityEngine.EventSystems.PointerEventData args)
        {

            // The base click handler has already run before this check.
            if (!IsActive() || !IsInteractable())
                return;

            // Only an unused left click toggles. Use() marks it as used, so other handlers that
            // check IsUsed skip it.
            if (!args.used && args.button.ToMgui() == MouseButtons.Left && _toggleOnClick)
            {
                // PartiallyChecked goes to Checked, and Checked goes to Unchecked. The change is
                // flagged as made by the user.
                args.Use();
                // By default we toggle the state between checked and unchecked exclusively
                // (ignoring the dashed state) but you can customize this behaviour
                // if desired
                Set(_state == States.Checked ? States.Unchecked : States.Checked, true, true);
            }
        }
    }
}
