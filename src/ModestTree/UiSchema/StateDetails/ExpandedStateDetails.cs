/*
 * Constants for the expanded state details under the StateDetails prefix. It shares
 * EmptyDescription with the collapsed class and adds two FullPanelText names.
 */
namespace ModestTree.UiSchema.StateDetails
{
    public static class ExpandedStateDetails
    {
        public const string GlobalId = "ExpandedStateDetails";
        public const string UiKey = "StateDetails@ExpandedStateDetails";
        public const string EmptyDescription = "EmptyDescription";
        public const string FullPanelTextScrollablePanel = "FullPanelTextScrollablePanel";
        public const string FullPanelTextField = "FullPanelTextField";
    }
}
