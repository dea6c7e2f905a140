/*
 * Identifier and group-prefixed key for the next-page button.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class NextPageButton
    {
        public const string  GlobalId =  "NextPageButton";
        public const string  UiKey =  "PdfViewer@NextPageButton";

    }
}
