/*
 * A dialog popup view whose body is a single MgText.
 */
namespace ModestTree.DorriZa
{
    public class TextDialogPopupView : DialogPopupViewBase
    {
        public ModestTree.Dalrelor.MgText BodyText;
    }
}
