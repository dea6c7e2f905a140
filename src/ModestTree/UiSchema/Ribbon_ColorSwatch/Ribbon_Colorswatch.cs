/*
 * Constant strings for the Ribbon_ColorSwatch schema entry; the UiKey prefix keeps the namespace's
 * capital S, unlike the class name.
 */
namespace ModestTree.UiSchema.Ribbon_ColorSwatch
{
    public static class Ribbon_Colorswatch
    {
        public const string GlobalId = "Ribbon_Colorswatch";
        public const string UiKey = "Ribbon_ColorSwatch@Ribbon_Colorswatch";
        public const string ActiveColor = "ActiveColor";
        public const string DisabledColor = "DisabledColor";
    }
}
