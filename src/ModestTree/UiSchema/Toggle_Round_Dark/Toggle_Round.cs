/*
 * Dark Toggle_Round with the same GlobalId and entry names as the light one, so among its values
 * only UiKey, with its Toggle_Round_Dark prefix, differs.
 */
namespace ModestTree.UiSchema.Toggle_Round_Dark
{
    public static class Toggle_Round
    {
        public const string GlobalId = "Toggle_Round";
        public const string UiKey = "Toggle_Round_Dark@Toggle_Round";
        public const string Selected = "Selected";
        public const string UnSelected = "UnSelected";
    }
}
