/*
 * Toggle_Round_Dark_Ribbon constants with Selected and UnSelected, spelled as in the other round
 * and ribbon toggles.
 */
namespace ModestTree.UiSchema.Toggle_Round_Dark_Ribbon
{
    public static class Toggle_Round_Dark_Ribbon
    {
        public const string GlobalId = "Toggle_Round_Dark_Ribbon";
        public const string UiKey = "Toggle_Round_Dark_Ribbon@Toggle_Round_Dark_Ribbon";
        public const string Selected = "Selected";
        public const string UnSelected = "UnSelected";
    }
}
