/*
 * String constants for the Ribbon_DropTarget entry: its id, its namespace@id key, and three part
 * names, each equal to its identifier.
 */
namespace ModestTree.UiSchema.Ribbon_DropTarget
{
    public static class Ribbon_DropTarget
    {
        public const string GlobalId = "Ribbon_DropTarget";
        public const string UiKey = "Ribbon_DropTarget@Ribbon_DropTarget";
        public const string Dot = "Dot";
        public const string RemoveButton = "RemoveButton";
        public const string Background = "Background";
    }
}
