/*
 * Holds keys for the parts-list search field. Its GlobalId matches another SearchField class, but
 * its UiKey does not.
 */
namespace ModestTree.UiSchema.PartsList
{
    public static class SearchField
    {
        public const string  GlobalId =  "SearchField";
        public const string  UiKey =  "PartsList@SearchField";
        public const string  InputField =  "InputField";

    }
}
