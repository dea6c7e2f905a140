/*
 * Identifies the part tree element and its single background child by string constants.
 */
namespace ModestTree.UiSchema.PartsList
{
    public static class PartTree
    {
        public const string  GlobalId =  "PartTree";
        public const string  UiKey =  "PartsList@PartTree";
        public const string  img_background =  "img_background";

    }
}
