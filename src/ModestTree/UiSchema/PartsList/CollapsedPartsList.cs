/*
 * Defines string keys for the collapsed parts list and three named children, and each child's
 * value matches its identifier.
 */
namespace ModestTree.UiSchema.PartsList
{
    public static class CollapsedPartsList
    {
        public const string  GlobalId =  "CollapsedPartsList";
        public const string  UiKey =  "PartsList@CollapsedPartsList";
        public const string  Label =  "Label";
        public const string  SearchField =  "SearchField";
        public const string  PartEffects =  "PartEffects";

    }
}
