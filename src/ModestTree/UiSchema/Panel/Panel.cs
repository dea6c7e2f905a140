/*
 * Declares the identifier and the namespace-prefixed key for Panel as constants.
 */
namespace ModestTree.UiSchema.Panel
{
    public static class Panel
    {
        public const string  GlobalId =  "Panel";
        public const string  UiKey =  "Panel@Panel";

    }
}
