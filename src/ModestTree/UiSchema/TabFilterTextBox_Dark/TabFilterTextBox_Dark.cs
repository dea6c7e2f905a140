/*
 * Dark filter box constants; inp_Filter has the same value as in TabFilterTextBox.
 */
namespace ModestTree.UiSchema.TabFilterTextBox_Dark
{
    public static class TabFilterTextBox_Dark
    {
        public const string GlobalId = "TabFilterTextBox_Dark";
        public const string UiKey = "TabFilterTextBox_Dark@TabFilterTextBox_Dark";
        public const string inp_Filter = "inp_Filter";
    }
}
