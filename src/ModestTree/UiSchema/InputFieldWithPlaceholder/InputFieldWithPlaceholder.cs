/*
 * Declares the root's identity constants plus a single child name, inp_Input. The UiKey doubles
 * the schema name around @.
 */
namespace ModestTree.UiSchema.InputFieldWithPlaceholder
{
	public static class InputFieldWithPlaceholder
	{
		public const string GlobalId = @"InputFieldWithPlaceholder";
		public const string UiKey = @"InputFieldWithPlaceholder@InputFieldWithPlaceholder";
		public const string inp_Input = @"inp_Input";
	}
}
