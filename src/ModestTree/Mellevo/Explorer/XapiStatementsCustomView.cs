/*
 * Holds the scene references for an editor of Xapi statements. It covers a statement list with an
 * add button and an empty-list text, the widgets that edit one statement, a state object picker,
 * two filter toggles, and save and cancel buttons. It has no methods. The tag attributes pair each
 * score field and dropdown with a root name, and pair each of their parts with a child name, all
 * taken from the constants below.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine;
using Color = UnityEngine.Color;

namespace ModestTree.Mellevo.Explorer
{
    public class XapiStatementsCustomView : UiView
    {
        /// <summary>
        /// Child names used with a root name in UiTag2. DropdownOutline and InputFieldOutline hold
        /// the same text "Outline".
        /// </summary>
        const string DropdownInteractButton = "InteractButton";
        const string DropdownOutline = "Outline";
        const string DropdownLabel = "Label";
        const string InputFieldOutline = "Outline";

        /// <summary>
        /// Roots built with nameof equal field names, so ScaledScoreRoot is
        /// "ScaledScoreInputField". Renaming such a field changes its tag as well, while literal
        /// roots such as VerbRoot stay the same.
        /// </summary>
        const string ScaledScoreRoot = nameof(ScaledScoreInputField);
        const string RawScoreRoot = nameof(RawScoreInputField);
        const string MinScoreRoot = nameof(MinScoreInputField);
        const string MaxScoreRoot = nameof(MaxScoreInputField);
        const string VerbRoot = "VerbDropDown";
        const string CompletionRoot = "CompletionDropDown";
        const string ActionRoot = nameof(ActionDropdown);
        const string StateRoot = "StateDropDown";
        /// <summary>
        /// StateObjectRoot is the name of the StateObjectDropdownPanel field, yet it tags
        /// StateObjectDropdownButton and that button's parts.
        /// </summary>
        const string StateObjectRoot = nameof(StateObjectDropdownPanel);
        const string SuccessRoot = "SuccessDropDown";

        public GameObject Root;
        /// <summary>
        /// Colors for disabled text and borders, and for dropdown text and borders in their default
        /// state. This class only stores them.
        /// </summary>
        public Color DisabledTextAndBorderColor;
        public Color DefaultDropdownTextColor;
        public Color DefaultDropdownBorderColor;

        /// <summary>
        /// Statement list area: the add button, the list itself, the text for a list with no
        /// statements, and the content panel.
        /// </summary>
        public MgButton AddButton;
        public MgList StatementsList;
        public MgText NoStatementsText;
        public MgControl ContentPanel;

        public MgText StatementName;

        /// <summary>
        /// VerbDropdown carries UiTag2 with only its root name, while the other dropdowns mark
        /// their root with UiTag.
        /// </summary>
        [UiTag2(VerbRoot)]
        public MgDropdown VerbDropdown;

        [UiTag2(VerbRoot, DropdownOutline)]
        public MgImage VerbBorder;

        public MgInputField ActivityNameInputField;
        public MgInputField DescriptionInputField;
        public MgToggle ResultsToggle;

        [UiTag(ScaledScoreRoot)]
        public MgInputField ScaledScoreInputField;

        [UiTag2(ScaledScoreRoot, InputFieldOutline)]
        public MgImage ScaledScoreBorder;

        [UiTag(RawScoreRoot)]
        public MgInputField RawScoreInputField;

        [UiTag2(RawScoreRoot, InputFieldOutline)]
        public MgImage RawScoreBorder;

        [UiTag(MinScoreRoot)]
        public MgInputField MinScoreInputField;

        [UiTag2(MinScoreRoot, InputFieldOutline)]
        public MgImage MinScoreBorder;

        [UiTag(MaxScoreRoot)]
        public MgInputField MaxScoreInputField;

        [UiTag2(MaxScoreRoot, InputFieldOutline)]
        public MgImage MaxScoreBorder;

        /// <summary>
        /// Each dropdown group shares one root constant. UiTag marks the dropdown, and UiTag2 marks
        /// its interact button, outline image and label, with the label typed as an input field.
        /// </summary>
        [UiTag(SuccessRoot)]
        public MgDropdown SuccessDropdown;

        [UiTag2(SuccessRoot, DropdownInteractButton)]
        public MgButton SuccessInteractButton;

        [UiTag2(SuccessRoot, DropdownOutline)]
        public MgImage SuccessBorder;

        [UiTag2(SuccessRoot, DropdownLabel)]
        public MgInputField SuccessText;

        [UiTag(CompletionRoot)]
        public MgDropdown CompletionDropdown;

        [UiTag2(CompletionRoot, DropdownInteractButton)]
        public MgButton CompletionInteractButton;

        [UiTag2(CompletionRoot, DropdownOutline)]
        public MgImage CompletionBorder;

        [UiTag2(CompletionRoot, DropdownLabel)]
        public MgInputField CompletionText;

        [UiTag(ActionRoot)]
        public MgDropdown ActionDropdown;

        [UiTag2(ActionRoot, DropdownInteractButton)]
        public MgButton ActionInteractButton;

        [UiTag2(ActionRoot, DropdownOutline)]
        public MgImage ActionBorder;

        [UiTag2(ActionRoot, DropdownLabel)]
        public MgInputField ActionText;

        [UiTag(StateRoot)]
        public MgDropdown StateDropdown;

        [UiTag2(StateRoot, DropdownInteractButton)]
        public MgButton StateInteractButton;

        [UiTag2(StateRoot, DropdownOutline)]
        public MgImage StateBorder;

        [UiTag2(StateRoot, DropdownLabel)]
        public MgInputField StateText;

        /// <summary>
        /// The state object picker is an MgButton, not an MgDropdown, yet it carries the same
        /// interact, outline and label parts as the dropdowns. Its panel and options list are
        /// separate untagged fields.
        /// </summary>
        [UiTag(StateObjectRoot)]
        public MgButton StateObjectDropdownButton;

        [UiTag2(StateObjectRoot, DropdownInteractButton)]
        public MgButton StateObjectInteractButton;

        [UiTag2(StateObjectRoot, DropdownOutline)]
        public MgImage StateObjectBorder;

        [UiTag2(StateObjectRoot, DropdownLabel)]
        public MgInputField StateObjectInputField;

        public MgControl StateObjectDropdownPanel;
        public MgList StateObjectOptionsList;

        /// <summary>
        /// Object and hitpoint filter toggles, each with its own text field.
        /// </summary>
        public MgToggle ObjectFilterToggle;
        public MgToggle HitpointFilterToggle;
        public MgText ObjectFilterToggleText;
        public MgText HitpointFilterToggleText;

        public MgButton SaveButton;
        public MgButton CancelButton;
    }
}
