/*
 * Toggle_Tab constants with the same GlobalId and three entry names as the ribbon Toggle_Tab,
 * which has a different key prefix.
 */
namespace ModestTree.UiSchema.Toggle_Tab
{
    public static class Toggle_Tab
    {
        public const string GlobalId = "Toggle_Tab";
        public const string UiKey = "Toggle_Tab@Toggle_Tab";
        public const string SelectedText = "SelectedText";
        public const string UnselectedText = "UnselectedText";
        public const string Title = "Title";
    }
}
