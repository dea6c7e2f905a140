/*
 * Title_Bar constants under the shared TitleBarAndStatusBar prefix. Each name ending in _Icon is a
 * separate value, and Title also exists in the tab classes with an equal string.
 */
namespace ModestTree.UiSchema.TitleBarAndStatusBar
{
    public static class Title_Bar
    {
        public const string GlobalId = "Title_Bar";
        public const string UiKey = "TitleBarAndStatusBar@Title_Bar";
        public const string ModestTree_Icon = "ModestTree_Icon";
        public const string Save_Icon = "Save_Icon";
        public const string Undo_Icon = "Undo_Icon";
        public const string Redo_Icon = "Redo_Icon";
        public const string Title = "Title";
        public const string Minimize_Icon = "Minimize_Icon";
        public const string Restore_Icon = "Restore_Icon";
        public const string Exit_Icon = "Exit_Icon";
        public const string Title_Bar_BG = "Title_Bar_BG";
    }
}
