/*
 * Declares only the root's identity constants and its InputField_Input child, with the schema name
 * doubled around @ in the UiKey.
 */
namespace ModestTree.UiSchema.InputFieldLocalizedId
{
	public static class InputFieldLocalizedId
	{
		public const string GlobalId = @"InputFieldLocalizedId";
		public const string UiKey = @"InputFieldLocalizedId@InputFieldLocalizedId";
		public const string InputField_Input = @"InputField_Input";
	}
}
