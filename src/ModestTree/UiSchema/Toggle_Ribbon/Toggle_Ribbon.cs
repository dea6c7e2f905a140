/*
 * Toggle_Ribbon id and key with Selected and UnSelected names; UnSelected has a capital S.
 */
namespace ModestTree.UiSchema.Toggle_Ribbon
{
    public static class Toggle_Ribbon
    {
        public const string GlobalId = "Toggle_Ribbon";
        public const string UiKey = "Toggle_Ribbon@Toggle_Ribbon";
        public const string Selected = "Selected";
        public const string UnSelected = "UnSelected";
    }
}
