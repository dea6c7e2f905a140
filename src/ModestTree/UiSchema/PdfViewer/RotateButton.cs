/*
 * Identifier and group-prefixed key for the PDF viewer rotate button.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class RotateButton
    {
        public const string  GlobalId =  "RotateButton";
        public const string  UiKey =  "PdfViewer@RotateButton";

    }
}
