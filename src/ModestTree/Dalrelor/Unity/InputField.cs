using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModestTree.Dalrelor.Unity
{
    /// <summary>
    /// The program's copy of the engine's InputField: keeps the text, the caret and the selection,
    /// takes typed characters through DoAppendChar and DoBackspace (checked by onValidateInput,
    /// the character validation and the character limit), the keys pressed while it has the
    /// focus among them, and raises onValueChanged, telling derived fields whether the change was
    /// an edit. Submitting or leaving the field raises onEndEdit.
    /// </summary>
    public class InputField : MgSelectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public enum ContentTypes
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom,
            SecurePassword,
            WebPassword,
        }

        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password,
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }

        public enum CharacterValidation
        {
            None,
            Integer,
            PositiveInteger,
            Decimal,
            PositiveDecimal,
            Alphanumeric,
            Name,
            EmailAddress,
        }

        string _text = string.Empty;
        int _anchor;
        int _focus;
        bool _isVrKeyboardManaged;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public float caretBlinkRate { get; set; } = 0.85f;
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public InputType inputType { get; set; }

        /// <summary>
        /// How the text is shown and which characters it takes; kept for the callers, nothing is
        /// drawn here.
        /// </summary>
        public ContentTypes contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public bool AllowScroll { get; set; }
        public bool OverridePasswordTextAsVisible { get; set; }

        /// <summary>
        /// The object that draws the caret and the selection; nothing is drawn here, so none.
        /// </summary>
        protected RectTransform GeometryTransform => null;

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public int caretPosition
        {
            get => _focus;
            set => selectionAnchorPosition = selectionFocusPosition = value;
        }

        public int selectionAnchorPosition
        {
            get => _anchor;
            set => _anchor = Mathf.Clamp(value, 0, _text.Length);
        }

        public int selectionFocusPosition
        {
            get => _focus;
            set => _focus = Mathf.Clamp(value, 0, _text.Length);
        }

        public bool hasSelection => _anchor != _focus;

        /// <summary>
        /// Puts the caret after the last character; with shift the selection reaches there from
        /// its anchor.
        /// </summary>
        public void MoveTextEnd(bool shift)
        {
            if (shift) selectionFocusPosition = _text.Length;
            else caretPosition = _text.Length;
        }

        public void SetTextWithoutNotify(string value)
        {
            SetText(value, false);
        }

        void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit)
                value = value.Substring(0, characterLimit);
            if (_text == value)
                return;
            _text = value;
            _anchor = Mathf.Min(_anchor, _text.Length);
            _focus = Mathf.Min(_focus, _text.Length);
            UpdateLabel();
            if (sendCallback)
                SendOnValueChanged(false);
        }

        void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = _text;
            if (placeholder != null)
                placeholder.enabled = _text.Length == 0;
        }

        /// <summary>
        /// isModified tells whether the change came from the user editing the field.
        /// </summary>
        protected virtual void SendOnValueChanged(bool isModified)
        {
            onValueChanged.Invoke(_text);
        }

        protected virtual void SendOnSubmit()
        {
            onEndEdit.Invoke(_text);
        }

        protected virtual void LateUpdate()
        {
        }

        public string GetSelectedString()
        {
            var start = Mathf.Min(_anchor, _focus);
            return _text.Substring(start, Mathf.Abs(_anchor - _focus));
        }

        public void DeleteSelection()
        {
            if (!hasSelection)
                return;
            var start = Mathf.Min(_anchor, _focus);
            _text = _text.Remove(start, Mathf.Abs(_anchor - _focus));
            _anchor = _focus = start;
            UpdateLabel();
            SendOnValueChanged(true);
        }

        public void ReplaceSelectionWith(string input)
        {
            var start = Mathf.Min(_anchor, _focus);
            var value = _text.Remove(start, Mathf.Abs(_anchor - _focus)).Insert(start, input ?? string.Empty);
            if (characterLimit > 0 && value.Length > characterLimit)
                return;
            _text = value;
            _anchor = _focus = start + (input ?? string.Empty).Length;
            UpdateLabel();
            SendOnValueChanged(true);
        }

        public void SelectAll()
        {
            _anchor = 0;
            _focus = _text.Length;
        }

        /// <summary>
        /// The field activated takes the keys (the focus chain of its canvas's input manager), as a
        /// press on it gives them.
        /// </summary>
        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                Select();
                GetComponentInParent<MgCanvas>()?.InputManager?.SetFocus(this);
            }
        }

        /// <summary>
        /// While the VR keyboard manages the field, its keys come through DoAppendChar and
        /// DoBackspace only.
        /// </summary>
        public void SetIsVrKeyboardManaged(bool managed)
        {
            _isVrKeyboardManaged = managed;
        }

        /// <summary>
        /// A new line submits a single-line or submit-on-enter field; any other character is
        /// checked and then replaces the selection.
        /// </summary>
        public void DoAppendChar(char input)
        {
            if (input == '\n' || input == '\r')
            {
                if (lineType != LineType.MultiLineNewline)
                {
                    SendOnSubmit();
                    return;
                }
                input = '\n';
            }
            if (onValidateInput != null)
                input = onValidateInput(_text, Mathf.Min(_anchor, _focus), input);
            else if (characterValidation != CharacterValidation.None)
                input = Validate(input);
            if (input == 0)
                return;
            ReplaceSelectionWith(input.ToString());
        }

        public void DoBackspace()
        {
            if (hasSelection)
            {
                DeleteSelection();
                return;
            }
            if (_focus == 0)
                return;
            _text = _text.Remove(_focus - 1, 1);
            _anchor = _focus = _focus - 1;
            UpdateLabel();
            SendOnValueChanged(true);
        }

        /// <summary>
        /// A key pressed while the field has the focus types into it, as the VR keyboard's keys do:
        /// Backspace removes a character, any other key's character is appended (Return submits);
        /// a single-line field takes no Tab, which passes on.
        /// </summary>
        protected override void OnMgKeyPress(MgKeyPressArgs args)
        {
            base.OnMgKeyPress(args);
            if (args.IsUsed || _isVrKeyboardManaged)
                return;
            if (args.KeyCode == KeyCode.Backspace)
                DoBackspace();
            else if (args.Character != 0 && (args.Character != '\t' || lineType != LineType.SingleLine))
                DoAppendChar(args.Character);
            else
                return;
            args.Use();
        }

        char Validate(char input)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Integer:
                case CharacterValidation.PositiveInteger:
                    return char.IsDigit(input) || (input == '-' && characterValidation == CharacterValidation.Integer && Mathf.Min(_anchor, _focus) == 0 && !_text.Contains("-")) ? input : (char)0;
                case CharacterValidation.Decimal:
                case CharacterValidation.PositiveDecimal:
                    if (input == '.' && !_text.Contains("."))
                        return input;
                    return char.IsDigit(input) || (input == '-' && characterValidation == CharacterValidation.Decimal && Mathf.Min(_anchor, _focus) == 0 && !_text.Contains("-")) ? input : (char)0;
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(input) ? input : (char)0;
                case CharacterValidation.Name:
                    return char.IsLetter(input) || input == ' ' || input == '\'' || input == '-' ? input : (char)0;
                case CharacterValidation.EmailAddress:
                    return char.IsLetterOrDigit(input) || "@.!#$%&'*+-/=?^_`{|}~".IndexOf(input) >= 0 ? input : (char)0;
                default:
                    return input;
            }
        }

        /// <summary>
        /// Given the focus, the field selects its whole text, as the engine's field does, so what is
        /// typed replaces it.
        /// </summary>
        protected override void OnMgFocusGained()
        {
            SelectAll();
            base.OnMgFocusGained();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            onEndEdit.Invoke(_text);
            base.OnDeselect(eventData);
        }
    }
}
