/*
 * Identifier and group-prefixed key for the PDF viewer zoom-out button.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class ZoomOutButton
    {
        public const string  GlobalId =  "ZoomOutButton";
        public const string  UiKey =  "PdfViewer@ZoomOutButton";

    }
}
