/*
 * Names the navigation button group: a container, a toggle button with a check and target image,
 * and a panel holding tool, menu and state buttons. The class name NavButtonsGroup differs from
 * its namespace segment PlayerUiNavButtonGroup, which UiKey uses as its prefix.
 */
namespace ModestTree.UiSchema.PlayerUiNavButtonGroup
{
    public static class NavButtonsGroup
    {
        public const string  GlobalId =  "NavButtonsGroup";
        public const string  UiKey =  "PlayerUiNavButtonGroup@NavButtonsGroup";
        public const string  Container =  "Container";
        public const string  ToggleButton =  "ToggleButton";
        public const string  ToggleCheck =  "ToggleCheck";
        public const string  ToggleGroupButtonTargetImage =  "ToggleGroupButtonTargetImage";
        public const string  GroupButtonsPanel =  "GroupButtonsPanel";
        public const string  ToolButton =  "ToolButton";
        public const string  MenuButton =  "MenuButton";
        public const string  StateButton =  "StateButton";

    }
}
