/*
 * Holds one row of a model settings list: the model's name, a drop target for each of five
 * platforms, a load index field and a delete button. Each platform drop target is a pair of fields
 * whose UiTag2 attributes start with that platform's root constant. One field, a button, ends in
 * RemoveButton, and the other, a text, ends in Content. The private constants keep these names in
 * one place, because attribute arguments must be compile-time constants.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ModelSettingsRowView : UiView
    {
        /// <summary>
        /// These are the root names of the five platform drop targets. Adding a platform takes a
        /// new constant and a new button and text pair tagged from it.
        /// </summary>
        private const string PcRoot = "PcDropTarget";
        private const string AndroidRoot = "AndroidDropTarget";
        private const string IosRoot = "IosDropTarget";
        private const string WebGlRoot = "WebGlDropTarget";
        private const string StandaloneQuestRoot = "StandaloneQuestDropTarget";
        private const string InputField_Input = "InputField_Input";
        private const string DropTarget_RemoveButton = "RemoveButton";
        private const string DropTarget_Content = "Content";

        [UiTag("txt_label")]
        public MgText ModelName;
        /// <summary>
        /// The button field takes the drop target's name and the text field is named for its
        /// content. For example, PcDropTarget and PcContent are both tagged from PcRoot.
        /// </summary>
        [UiTag2(PcRoot, DropTarget_RemoveButton)]
        public MgButton PcDropTarget;
        [UiTag2(PcRoot, DropTarget_Content)]
        public MgText PcContent;
        [UiTag2(AndroidRoot, DropTarget_RemoveButton)]
        public MgButton AndroidDropTarget;
        [UiTag2(AndroidRoot, DropTarget_Content)]
        public MgText AndroidContent;
        [UiTag2(IosRoot, DropTarget_RemoveButton)]
        public MgButton IosDropTarget;
        [UiTag2(IosRoot, DropTarget_Content)]
        public MgText IosContent;
        [UiTag2(WebGlRoot, DropTarget_RemoveButton)]
        public MgButton WebGlDropTarget;
        [UiTag2(WebGlRoot, DropTarget_Content)]
        public MgText WebGlContent;
        [UiTag2(StandaloneQuestRoot, DropTarget_RemoveButton)]
        public MgButton StandaloneQuestDropTarget;
        [UiTag2(StandaloneQuestRoot, DropTarget_Content)]
        public MgText StandaloneQuestContent;

        /// <summary>
        /// The load index field uses the same InputField_Input second name as the input fields in
        /// the other views.
        /// </summary>
        [UiTag2("LoadIndexInputField", InputField_Input)]
        public MgInputField LoadIndexInputField;
        public MgButton DeleteButton;
    }
}
