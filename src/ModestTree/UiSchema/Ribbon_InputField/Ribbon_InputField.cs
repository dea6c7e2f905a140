/*
 * Id, Ribbon_InputField@Ribbon_InputField key, and one entry name, InputField_Input, for the
 * ribbon input field.
 */
namespace ModestTree.UiSchema.Ribbon_InputField
{
    public static class Ribbon_InputField
    {
        public const string GlobalId = "Ribbon_InputField";
        public const string UiKey = "Ribbon_InputField@Ribbon_InputField";
        public const string InputField_Input = "InputField_Input";
    }
}
