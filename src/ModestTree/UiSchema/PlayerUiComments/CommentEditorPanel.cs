/*
 * Names every element of the comment editor panel: two click blockers, a left screenshot panel
 * with a state dropdown and all-states toggle, keyword and description inputs with placeholder
 * text, and a right screenshot panel with edit and clear buttons and an image. Save and cancel
 * buttons come last. Each value repeats its identifier.
 */
namespace ModestTree.UiSchema.PlayerUiComments
{
    public static class CommentEditorPanel
    {
        public const string  GlobalId =  "CommentEditorPanel";
        public const string  UiKey =  "PlayerUiComments@CommentEditorPanel";
        public const string  ClickBlocker =  "ClickBlocker";
        public const string  DropdownClickBlocker =  "DropdownClickBlocker";
        public const string  LeftScreenshotPanel =  "LeftScreenshotPanel";
        public const string  StateListDropdown =  "StateListDropdown";
        public const string  StateDropdownText =  "StateDropdownText";
        public const string  DropDownIcon =  "DropDownIcon";
        public const string  StateListDropdownContent =  "StateListDropdownContent";
        public const string  AllStatesTitlePanel =  "AllStatesTitlePanel";
        public const string  AllStatesToggle =  "AllStatesToggle";
        public const string  AllStatesLabel =  "AllStatesLabel";
        public const string  AllStatesBackground =  "AllStatesBackground";
        public const string  StateList =  "StateList";
        /// <summary>
        /// Both input fields are named as a parent plus a copy with the _Input suffix, such as
        /// KeywordInputField and KeywordInputField_Input.
        /// </summary>
        public const string  KeywordInputField =  "KeywordInputField";
        public const string  KeywordInputField_Input =  "KeywordInputField_Input";
        public const string  KeywordPlaceHolderText =  "KeywordPlaceHolderText";
        public const string  DescriptionInputField =  "DescriptionInputField";
        public const string  DescriptionInputField_Input =  "DescriptionInputField_Input";
        /// <summary>
        /// The description placeholder is named PlaceHolderText, without the prefix that
        /// KeywordPlaceHolderText carries.
        /// </summary>
        public const string  PlaceHolderText =  "PlaceHolderText";
        public const string  RightScreenshotPanel =  "RightScreenshotPanel";
        public const string  EditScreenshotButton =  "EditScreenshotButton";
        public const string  ClearScreenshotButton =  "ClearScreenshotButton";
        public const string  ScreenshotImage =  "ScreenshotImage";
        public const string  SaveButton =  "SaveButton";
        public const string  CancelButton =  "CancelButton";

    }
}
