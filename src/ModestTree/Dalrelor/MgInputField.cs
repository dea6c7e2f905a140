/*
 * Wraps Unity's InputField as an IMgInputField. A serialized MgControlImpl holds focus state,
 * control events and target-graphic tints, while the uGUI base does the editing. The overridden
 * base notifications feed Rx streams for value changes and submits. IsModifiedStream carries the
 * modified flag only while a change is being announced. Interface members convert between MG
 * wrapper types and enums and the uGUI ones through casts and MgConversions.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Because of RequireComponent, Unity adds an MgUnityInputDispatcher whenever this component is
    /// added to an object without one.
    /// </summary>
    [AddComponentMenu("MGUI/Input Field", 31)]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgInputField : InputField, IMgInputField
    {
        [SerializeField]
        MgControlImpl _impl;

        /// <summary>
        /// The impl is built here, before Awake, because it takes the field itself as owner and
        /// Awake already writes IsFocusable on it.
        /// </summary>
        protected MgInputField()
        {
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
        /// Awake sets this to true, so a value set earlier does not survive Awake.
        /// </summary>
        public bool IsFocusable
        {
            get { return _impl.IsFocusable; }
            set { _impl.IsFocusable = value; }
        }

        public IMgControlEvents Events
        {
            get
            {
                return _impl.Events;
            }
        }

        /// <summary>
        /// The field itself each time it gains focus.
        /// </summary>
        public IObservableRx<IMgControl> FocusGainedStream => Events.FocusGained.Select(_ => this as IMgControl);

        /// <summary>
        /// The field itself each time it loses focus.
        /// </summary>
        public IObservableRx<IMgControl> FocusLostStream => Events.FocusLost.Select(_ => this as IMgControl);

        /// <summary>
        /// Emits once per submit, only after the base InputField has run its own submit handling.
        /// </summary>
        public IObservableRx<Unit> SubmitStream
        {
            get
            {
                return _submitStream;
            }
        }

        /// <summary>
        /// Emits the text after the base onValueChanged listeners have run; subscribers can read
        /// IsModified at that moment to tell whether this change was flagged as modified.
        /// </summary>
        public IObservableRx<string> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        public IReadOnlyReactiveProperty<bool> IsModifiedStream
        {
            get
            {
                return _isModifiedStream;
            }
        }

        /// <summary>
        /// Outside a change notification this reads the restored value, which starts as false from
        /// the ReactiveProperty's default.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return _isModifiedStream.Value;
            }
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        public IMgInputFieldNavigationGroup NavigationGroup { get; set; }

        /// <summary>
        /// SetTextWithoutNotify suppresses the base notification, so listeners receive this change
        /// once, from the explicit call, and see it flagged as modified.
        /// </summary>
        public void SetTextModified(string input)
        {
            SetTextWithoutNotify(input);
            SendOnValueChanged(true);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _impl.FlushDisposables();
        }

        protected override void Awake()
        {
            base.Awake();

            _impl.IsFocusable = true;
        }

        /// <summary>
        /// Runs every frame before the base update. While GeometryTransform is null nothing is
        /// registered; after that, the same transform is passed to a sibling MgChildSizeFitter
        /// again each frame.
        /// </summary>
        protected override void LateUpdate()
        {
            var childSizeFitter = transform.TryGetComp<MgChildSizeFitter>();

            if (childSizeFitter != null && GeometryTransform != null)
            {
                childSizeFitter.AddIgnoredChild(GeometryTransform);
            }

            base.LateUpdate();
        }

        /// <summary>
        /// The flag is raised around both notifications and restored in finally, even if a listener
        /// throws. For example, with prevState false and isModified true, IsModifiedStream goes
        /// true, both listener sets run, then it goes back to false.
        /// </summary>
        protected override void SendOnValueChanged(bool isModified)
        {
            var prevState = _isModifiedStream.Value;

            try
            {
                _isModifiedStream.Value = isModified;
                base.SendOnValueChanged(isModified);
                _valueChangeStream.OnNext(text);
            }
            finally
            {
                _isModifiedStream.Value = prevState;
            }
        }

        protected override void SendOnSubmit()
        {
            base.SendOnSubmit();
            _submitStream.OnNext(Unit.Default);
        }

        protected override void DoStateTransition(
            Selectable.SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);

            // The cast below reinterprets the enum by its number, which only maps states correctly
            // if both enums have the same members and values.
            Assert.That(EnumHelper.AreEnumsEquivalent(
                typeof(MgSelectionState), typeof(Selectable.SelectionState)));

            // Tints the extra target graphics held by the impl, in addition to the base transition
            // just applied.
            _impl.DoColorTintTransitionForTargetGraphics((MgSelectionState)state, instant);
        }

        MgControlImpl IMgControlBase.Impl
        {
            get
            {
                return _impl;
            }
        }

        IMgGraphic IMgInputField.Placeholder
        {
            get
            {
                return (IMgGraphic)placeholder;
            }
            set
            {
                // The setter checks that value derives from Graphic before the cast, because the
                // uGUI placeholder field only accepts a Graphic.
                Assert.IsType<UnityEngine.UI.Graphic>(value, "Placeholder object needs to derive from Graphic");
                placeholder = (UnityEngine.UI.Graphic)value;
            }
        }

        IMgText IMgInputField.TextComponent
        {
            get
            {
                return (IMgText)textComponent;
            }
            set
            {
                textComponent = (UnityEngine.UI.Text)value;
            }
        }

        /// <summary>
        /// LineType, InputType and CharacterValidation use MgConversions in both directions, so the
        /// MG enums never reach the base directly.
        /// </summary>
        MgInputFieldTypes.LineType IMgInputField.LineType
        {
            get
            {
                return MgConversions.ToMgui(lineType);
            }
            set
            {
                lineType = MgConversions.ToUgui(value);
            }
        }

        MgInputFieldTypes.InputType IMgInputField.InputType
        {
            get
            {
                return MgConversions.ToMgui(inputType);
            }
            set
            {
                inputType = MgConversions.ToUgui(value);
            }
        }

        /// <summary>
        /// Unlike the members around it, this exposes the uGUI enum unconverted.
        /// </summary>
        public InputField.ContentTypes ContentType
        {
            get
            {
                return contentType;
            }
            set
            {
                contentType = value;
            }
        }

        MgInputFieldTypes.CharacterValidation IMgInputField.CharacterValidation
        {
            get
            {
                return MgConversions.ToMgui(characterValidation);
            }
            set
            {
                characterValidation = MgConversions.ToUgui(value);
            }
        }

        float IMgInputField.CaretBlinkRate
        {
            get
            {
                return caretBlinkRate;
            }
            set
            {
                caretBlinkRate = value;
            }
        }

        int IMgInputField.CaretPosition
        {
            get
            {
                return caretPosition;
            }
            set
            {
                caretPosition = value;
            }
        }

        public int CharacterLimit
        {
            get
            {
                return characterLimit;
            }
            set
            {
                characterLimit = value;
            }
        }

        public int SelectionAnchorPosition
        {
            get
            {
                return selectionAnchorPosition;
            }
            set
            {
                selectionAnchorPosition = value;
            }
        }

        public int SelectionFocusPosition
        {
            get
            {
                return selectionFocusPosition;
            }
            set
            {
                selectionFocusPosition = value;
            }
        }

        public bool HasSelection
        {
            get
            {
                return hasSelection;
            }
        }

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

        /// <summary>
        /// These are only ever fed by the overrides above.
        /// </summary>
        readonly ReactiveProperty<bool> _isModifiedStream = new ReactiveProperty<bool>();
        readonly Subject<string> _valueChangeStream = new Subject<string>();
        readonly Subject<Unit> _submitStream = new Subject<Unit>();
    }
}
