/*
 * Names the left-expanding tool list: current, next and previous tool entries, the current tool
 * button and icon, the tool list, detail options, a slider and icons.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class LeftExpandPlayerToolList
    {
        public const string  GlobalId =  "LeftExpandPlayerToolList";
        public const string  UiKey =  "PlayerToolList@LeftExpandPlayerToolList";
        public const string  CurrentTool =  "CurrentTool";
        public const string  NextTool =  "NextTool";
        public const string  PreviousTool =  "PreviousTool";
        public const string  CurrentToolButton =  "CurrentToolButton";
        public const string  CurrentToolIcon =  "CurrentToolIcon";
        public const string  ToolList =  "ToolList";
        public const string  ToolDetailOptionList =  "ToolDetailOptionList";
        public const string  ToolDetailsSlider =  "ToolDetailsSlider";
        /// <summary>
        /// Inside this class Icons means this constant, not the sibling Icons class. Both hold the
        /// text Icons.
        /// </summary>
        public const string  Icons =  "Icons";

    }
}
