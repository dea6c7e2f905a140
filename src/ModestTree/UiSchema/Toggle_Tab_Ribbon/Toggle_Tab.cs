/*
 * Ribbon Toggle_Tab constants. UiKey Toggle_Tab_Ribbon@Toggle_Tab separates it from
 * Toggle_Tab@Toggle_Tab, since every other value matches.
 */
namespace ModestTree.UiSchema.Toggle_Tab_Ribbon
{
    public static class Toggle_Tab
    {
        public const string GlobalId = "Toggle_Tab";
        public const string UiKey = "Toggle_Tab_Ribbon@Toggle_Tab";
        public const string SelectedText = "SelectedText";
        public const string UnselectedText = "UnselectedText";
        public const string Title = "Title";
    }
}
