/*
 * Declares the root's identity constants plus one InputField_Input name, keyed
 * InputFieldMultiLine@InputFieldMultiLine.
 */
namespace ModestTree.UiSchema.InputFieldMultiLine
{
	public static class InputFieldMultiLine
	{
		public const string GlobalId = @"InputFieldMultiLine";
		public const string UiKey = @"InputFieldMultiLine@InputFieldMultiLine";
		public const string InputField_Input = @"InputField_Input";
	}
}
