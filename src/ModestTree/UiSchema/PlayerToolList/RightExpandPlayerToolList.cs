/*
 * Names for the right-expanding tool list. It holds the last four child names of the
 * left-expanding list but none of its current-tool entries.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class RightExpandPlayerToolList
    {
        public const string  GlobalId =  "RightExpandPlayerToolList";
        public const string  UiKey =  "PlayerToolList@RightExpandPlayerToolList";
        public const string  ToolList =  "ToolList";
        public const string  ToolDetailOptionList =  "ToolDetailOptionList";
        public const string  ToolDetailsSlider =  "ToolDetailsSlider";
        public const string  Icons =  "Icons";

    }
}
