/*
 * Holds the string names for the PDF page viewer: a header with author, date and title text, a
 * scroll panel with two scroll bars, a viewport and an image panel, and a controls panel with
 * paging, zoom, rotate and info entries. Each value mirrors its identifier exactly.
 */
namespace ModestTree.UiSchema.PdfViewer
{
    public static class PageViewer
    {
        public const string  GlobalId =  "PageViewer";
        public const string  UiKey =  "PdfViewer@PageViewer";
        /// <summary>
        /// Inside PageViewer this constant hides the sibling DownloadButton class, so that class
        /// must be reached by its full name there. Both hold the text DownloadButton, and the same
        /// applies to the page and zoom button names below.
        /// </summary>
        public const string  DownloadButton =  "DownloadButton";
        public const string  HeaderPanel =  "HeaderPanel";
        public const string  AuthorText =  "AuthorText";
        public const string  DateText =  "DateText";
        public const string  TitleText =  "TitleText";
        public const string  ScrollPanel =  "ScrollPanel";
        public const string  VerticalScrollBar =  "VerticalScrollBar";
        public const string  HorizontalScrollBar =  "HorizontalScrollBar";
        public const string  ScrollPanelViewport =  "ScrollPanelViewport";
        public const string  ImagePanel =  "ImagePanel";
        public const string  ControlsPanel =  "ControlsPanel";
        public const string  CurrentPageText =  "CurrentPageText";
        public const string  PageInput =  "PageInput";
        public const string  NextPageButton =  "NextPageButton";
        public const string  PreviousPageButton =  "PreviousPageButton";
        public const string  ZoomOutButton =  "ZoomOutButton";
        public const string  ZoomInButton =  "ZoomInButton";
        public const string  RotateButton =  "RotateButton";
        public const string  InfoText =  "InfoText";

    }
}
