/*
 * Identifier and group-prefixed key for the PDF viewer download button.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class DownloadButton
    {
        public const string  GlobalId =  "DownloadButton";
        public const string  UiKey =  "PdfViewer@DownloadButton";

    }
}
