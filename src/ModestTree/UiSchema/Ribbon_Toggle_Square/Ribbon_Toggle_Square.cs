/*
 * String constants for Ribbon_Toggle_Square: id, namespace@id key, and four entry names forming
 * two pairs, each name with a matching _background name.
 */
namespace ModestTree.UiSchema.Ribbon_Toggle_Square
{
    public static class Ribbon_Toggle_Square
    {
        public const string GlobalId = "Ribbon_Toggle_Square";
        public const string UiKey = "Ribbon_Toggle_Square@Ribbon_Toggle_Square";
        public const string check = "check";
        public const string check_background = "check_background";
        public const string multi = "multi";
        public const string multi_background = "multi_background";
    }
}
