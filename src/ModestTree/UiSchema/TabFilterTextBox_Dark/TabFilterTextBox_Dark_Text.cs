/*
 * Constants for the dark text variant. It shares the TabFilterTextBox_Dark prefix and uses
 * inp_Input instead of inp_Filter.
 */
namespace ModestTree.UiSchema.TabFilterTextBox_Dark
{
    public static class TabFilterTextBox_Dark_Text
    {
        public const string GlobalId = "TabFilterTextBox_Dark_Text";
        public const string UiKey = "TabFilterTextBox_Dark@TabFilterTextBox_Dark_Text";
        public const string inp_Input = "inp_Input";
    }
}
