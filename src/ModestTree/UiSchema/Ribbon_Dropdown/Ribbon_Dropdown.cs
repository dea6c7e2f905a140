/*
 * Compile-time string constants for the Ribbon_Dropdown entry. Because they are const, their
 * values are copied into every assembly that uses them, so a changed value needs those assemblies
 * rebuilt.
 */
namespace ModestTree.UiSchema.Ribbon_Dropdown
{
    public static class Ribbon_Dropdown
    {
        public const string GlobalId = "Ribbon_Dropdown";
        public const string UiKey = "Ribbon_Dropdown@Ribbon_Dropdown";
        public const string DisabledTextAndBorderColor = "DisabledTextAndBorderColor";
        public const string DefaultTextColor = "DefaultTextColor";
        public const string DefaultBorderColor = "DefaultBorderColor";
        public const string Label = "Label";
        public const string InteractButton = "InteractButton";
        public const string Border = "Border";
        public const string Content = "Content";
    }
}
