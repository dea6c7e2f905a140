/*
 * Gives string keys for the expanded parts list and three children.
 */
namespace ModestTree.UiSchema.PartsList
{
    public static class ExpandedPartsList
    {
        public const string  GlobalId =  "ExpandedPartsList";
        public const string  UiKey =  "PartsList@ExpandedPartsList";
        public const string  SearchParts =  "SearchParts";
        /// <summary>
        /// Within this class, PartsList resolves to this constant rather than to the namespace.
        /// </summary>
        public const string  PartsList =  "PartsList";
        public const string  PartEffectsBar =  "PartEffectsBar";

    }
}
