/*
 * Toggle_GrayRoundCorners constants, declaring the same check and multi names as Toggle_Check
 * under a different key.
 */
namespace ModestTree.UiSchema.Toggle_GrayRoundCorners
{
    public static class Toggle_GrayRoundCorners
    {
        public const string GlobalId = "Toggle_GrayRoundCorners";
        public const string UiKey = "Toggle_GrayRoundCorners@Toggle_GrayRoundCorners";
        public const string check = "check";
        public const string multi = "multi";
    }
}
