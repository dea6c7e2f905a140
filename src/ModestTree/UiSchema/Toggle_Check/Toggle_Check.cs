/*
 * Id, key, and the check and multi names for Toggle_Check, both lower case.
 */
namespace ModestTree.UiSchema.Toggle_Check
{
    public static class Toggle_Check
    {
        public const string GlobalId = "Toggle_Check";
        public const string UiKey = "Toggle_Check@Toggle_Check";
        public const string check = "check";
        public const string multi = "multi";
    }
}
