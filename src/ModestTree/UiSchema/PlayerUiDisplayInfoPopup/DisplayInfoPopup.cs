/*
 * Names the info popup's title, close, resize, pause and play controls, an overlap layout and a
 * split layout, and a background. All names are lowercase except Close.
 */
namespace ModestTree.UiSchema.PlayerUiDisplayInfoPopup
{
    public static class DisplayInfoPopup
    {
        public const string  GlobalId =  "DisplayInfoPopup";
        public const string  UiKey =  "PlayerUiDisplayInfoPopup@DisplayInfoPopup";
        public const string  title =  "title";
        public const string  Close =  "Close";
        public const string  resize =  "resize";
        public const string  pause =  "pause";
        public const string  play =  "play";
        /// <summary>
        /// The overlap and split groups each have a panel, a scroll panel, a text and an image
        /// name, in the same order.
        /// </summary>
        public const string  overlappanel =  "overlappanel";
        public const string  overlapscrollpanel =  "overlapscrollpanel";
        public const string  overlaptext =  "overlaptext";
        public const string  overlapimage =  "overlapimage";
        public const string  splitpanel =  "splitpanel";
        public const string  spltscrollpanel =  "spltscrollpanel";
        public const string  splittext =  "splittext";
        public const string  splitimage =  "splitimage";
        public const string  background =  "background";

    }
}
