/*
 * Mirrors the members of InputFieldLocalized. The UiKey prefix writes MultiLine while the GlobalId
 * writes Multiline, so the two halves of the key differ in case.
 */
namespace ModestTree.UiSchema.InputFieldMultiLineLocalized
{
	public static class InputFieldMultilineLocalized
	{
		public const string GlobalId = @"InputFieldMultilineLocalized";
		public const string UiKey = @"InputFieldMultiLineLocalized@InputFieldMultilineLocalized";
		public const string Toggle = @"Toggle";
		public const string check = @"check";
		public const string uncheck = @"uncheck";
		public const string InputField_Input = @"InputField_Input";
	}
}
