/*
 * Holds the controls of an automatic xAPI statements editor. It has a header text, description and
 * activity name fields, a verb dropdown with its outline image, a search field, a select-all
 * toggle, action and statement lists, and save and cancel buttons.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class XapiStatementsAutomaticView : UiView
    {
        /// <summary>
        /// The verb dropdown and its outline image are both tagged from VerbRoot, and the outline
        /// adds Outline as a second name.
        /// </summary>
        private const string VerbRoot = "VerbDropdown";
        public MgControl Root;

        public Color DefaultDropdownBorderColor;

        public MgText StatementHeaderText;
        public MgInputField DescriptionInputField;
        public MgInputField ActivityNameText;
        [UiTag(VerbRoot)]
        public MgDropdown VerbDropdown;
        [UiTag2(VerbRoot, "Outline")]
        public MgImage VerbBorder;
        public MgInputField SearchInputField;
        public MgToggle SelectAllToggle;
        public MgList ActionsList;
        public MgList StatementsList;
        public MgButton SaveButton;
        public MgButton CancelButton;
    }
}
