/*
 * Toggle_Square id and key only; the ribbon variant adds four entry names.
 */
namespace ModestTree.UiSchema.Toggle_Square
{
    public static class Toggle_Square
    {
        public const string GlobalId = "Toggle_Square";
        public const string UiKey = "Toggle_Square@Toggle_Square";
    }
}
