/*
 * Names the PDF viewer's default input field and its InputField_Input child as string constants.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class DefaultInputField
    {
        public const string  GlobalId =  "DefaultInputField";
        public const string  UiKey =  "PdfViewer@DefaultInputField";
        public const string  InputField_Input =  "InputField_Input";

    }
}
