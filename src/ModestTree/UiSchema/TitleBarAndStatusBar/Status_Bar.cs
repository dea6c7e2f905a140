/*
 * Status_Bar constants under the TitleBarAndStatusBar prefix: an Error_Log name, a TextColor name,
 * a ClickPanel name and a Console_BG name.
 */
namespace ModestTree.UiSchema.TitleBarAndStatusBar
{
    public static class Status_Bar
    {
        public const string GlobalId = "Status_Bar";
        public const string UiKey = "TitleBarAndStatusBar@Status_Bar";
        public const string Error_Log = "Error_Log";
        public const string TextColor = "TextColor";
        public const string ClickPanel = "ClickPanel";
        public const string Console_BG = "Console_BG";
    }
}
