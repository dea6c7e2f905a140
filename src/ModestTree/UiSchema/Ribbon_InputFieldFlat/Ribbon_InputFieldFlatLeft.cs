/*
 * Constants for Ribbon_InputFieldFlatLeft. Its key prefix is the namespace Ribbon_InputFieldFlat,
 * not the class name, and it reuses InputField_Input.
 */
namespace ModestTree.UiSchema.Ribbon_InputFieldFlat
{
    public static class Ribbon_InputFieldFlatLeft
    {
        public const string GlobalId = "Ribbon_InputFieldFlatLeft";
        public const string UiKey = "Ribbon_InputFieldFlat@Ribbon_InputFieldFlatLeft";
        public const string InputField_Input = "InputField_Input";
    }
}
