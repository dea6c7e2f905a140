/*
 * Key and id constants for Ribbon_InputFieldLeftAlign, with the same InputField_Input entry name
 * that the other input-field classes declare.
 */
namespace ModestTree.UiSchema.Ribbon_InputFieldLeftAlign
{
    public static class Ribbon_InputFieldLeftAlign
    {
        public const string GlobalId = "Ribbon_InputFieldLeftAlign";
        public const string UiKey = "Ribbon_InputFieldLeftAlign@Ribbon_InputFieldLeftAlign";
        public const string InputField_Input = "InputField_Input";
    }
}
