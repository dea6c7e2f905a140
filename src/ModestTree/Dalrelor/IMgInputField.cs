/*
 * Defines a text input control: its text, placeholder and text component, callbacks for end edit,
 * validation and value change, and reactive streams for value changes, submits and the modified
 * state. Further properties set the line, input, content and validation types, the caret, the
 * selection, the character limit and scrolling. The methods query or edit the selection and drive
 * typing in code by appending characters, backspacing and moving to the end.
 */
using ModestTree.Dalrelor.Unity;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using InputField = ModestTree.Dalrelor.Unity.InputField;

namespace ModestTree.Dalrelor
{
    public interface IMgInputField : IMgSelectable
    {
        string Text
        {
            get;
            set;
        }

        IMgGraphic Placeholder
        {
            get;
            set;
        }

        IMgText TextComponent
        {
            get;
            set;
        }

        IMgInputFieldNavigationGroup NavigationGroup
        {
            get;
            set;
        }

        /// <summary>
        /// InputField here is the using alias for the library's own Unity namespace type, and the
        /// alias takes precedence over UnityEngine.UI.InputField, so these delegate and event types
        /// come from the library.
        /// </summary>
        InputField.SubmitEvent onEndEdit
        {
            get; set;
        }

        InputField.OnValidateInput onValidateInput
        {
            get; set;
        }

        InputField.OnChangeEvent onValueChanged
        {
            get; set;
        }

        IObservableRx<string> ValueChangeStream
        {
            get;
        }

        IObservableRx<Unit> SubmitStream
        {
            get;
        }

        /// <summary>
        /// This is a reactive property rather than a plain stream, so readers get the current
        /// modified value as well as change notices.
        /// </summary>
        IReadOnlyReactiveProperty<bool> IsModifiedStream
        {
            get;
        }

        MgInputFieldTypes.LineType LineType
        {
            get;
            set;
        }

        MgInputFieldTypes.InputType InputType
        {
            get;
            set;
        }

        // Can be used to do email inputs, phone number inputs, etc
        InputField.ContentTypes ContentType
        {
            get;
            set;
        }

        MgInputFieldTypes.CharacterValidation CharacterValidation
        {
            get;
            set;
        }

        float CaretBlinkRate
        {
            get;
            set;
        }

        int CaretPosition
        {
            get;
            set;
        }

        int CharacterLimit
        {
            get;
            set;
        }

        bool AllowScroll
        {
            get;
            set;
        }

        bool OverridePasswordTextAsVisible
        {
            get;
            set;
        }

        /// <summary>
        /// The anchor and focus positions are the two ends of a selection and can be set
        /// separately.
        /// </summary>
        int SelectionAnchorPosition
        {
            get;
            set;
        }

        int SelectionFocusPosition
        {
            get;
            set;
        }

        bool HasSelection
        {
            get;
        }

        bool IsModified
        {
            get;
        }

        string GetSelectedString();
        void DeleteSelection();
        void ReplaceSelectionWith(string text);
        void SelectAll();
        void ActivateInputField();
        void SetIsVrKeyboardManaged(bool managed);
        void MoveTextEnd(bool shift);
        void SetTextModified(string input);
        void DoAppendChar(char input);
        void DoBackspace();
    }
}
