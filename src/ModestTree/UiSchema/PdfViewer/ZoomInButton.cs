/*
 * Identifier and group-prefixed key for the PDF viewer zoom-in button.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class ZoomInButton
    {
        public const string  GlobalId =  "ZoomInButton";
        public const string  UiKey =  "PdfViewer@ZoomInButton";

    }
}
