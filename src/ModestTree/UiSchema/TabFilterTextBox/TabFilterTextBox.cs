/*
 * Id, key and the inp_Filter entry name for TabFilterTextBox.
 */
namespace ModestTree.UiSchema.TabFilterTextBox
{
    public static class TabFilterTextBox
    {
        public const string GlobalId = "TabFilterTextBox";
        public const string UiKey = "TabFilterTextBox@TabFilterTextBox";
        public const string inp_Filter = "inp_Filter";
    }
}
