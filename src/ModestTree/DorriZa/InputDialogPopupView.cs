using ModestTree.Dalrelor;

namespace ModestTree.DorriZa
{
    public class InputDialogPopupView : DialogPopupViewBase
    {
        public MgInputField BodyInputField;

        /// <summary>
        /// Optional: a prefab without a label leaves it unset.
        /// </summary>
        public MgText BodyInputFieldLabel;
    }
}
