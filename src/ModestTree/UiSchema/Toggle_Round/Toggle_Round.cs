/*
 * Toggle_Round constants. The GlobalId Toggle_Round is shared with the dark variant, whose key
 * prefix differs.
 */
namespace ModestTree.UiSchema.Toggle_Round
{
    public static class Toggle_Round
    {
        public const string GlobalId = "Toggle_Round";
        public const string UiKey = "Toggle_Round@Toggle_Round";
        public const string Selected = "Selected";
        public const string UnSelected = "UnSelected";
    }
}
