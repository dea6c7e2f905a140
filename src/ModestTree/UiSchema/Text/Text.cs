/*
 * Id Text and key Text@Text, with no entry names.
 */
namespace ModestTree.UiSchema.Text
{
    public static class Text
    {
        public const string GlobalId = "Text";
        public const string UiKey = "Text@Text";
    }
}
