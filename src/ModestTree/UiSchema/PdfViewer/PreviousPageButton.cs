/*
 * Identifier and group-prefixed key for the PDF viewer previous-page button.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class PreviousPageButton
    {
        public const string  GlobalId =  "PreviousPageButton";
        public const string  UiKey =  "PdfViewer@PreviousPageButton";

    }
}
