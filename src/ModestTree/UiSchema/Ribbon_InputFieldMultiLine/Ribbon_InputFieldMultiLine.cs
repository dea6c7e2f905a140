/*
 * Constants for Ribbon_InputFieldMultiLine. The entry name InputField_Input is identical across
 * the input-field classes, so that name alone does not tell the fields apart.
 */
namespace ModestTree.UiSchema.Ribbon_InputFieldMultiLine
{
    public static class Ribbon_InputFieldMultiLine
    {
        public const string GlobalId = "Ribbon_InputFieldMultiLine";
        public const string UiKey = "Ribbon_InputFieldMultiLine@Ribbon_InputFieldMultiLine";
        public const string InputField_Input = "InputField_Input";
    }
}
