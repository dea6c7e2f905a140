/*
 * Constants for the collapsed state details: Title, Description and EmptyDescription.
 * ExpandedStateDetails also declares EmptyDescription, with an equal value.
 */
namespace ModestTree.UiSchema.StateDetails
{
    public static class CollapsedStateDetails
    {
        public const string GlobalId = "CollapsedStateDetails";
        public const string UiKey = "StateDetails@CollapsedStateDetails";
        public const string Title = "Title";
        public const string Description = "Description";
        public const string EmptyDescription = "EmptyDescription";
    }
}
