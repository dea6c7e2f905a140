/*
 * Names a localized input field: a Toggle with check and uncheck names, plus InputField_Input. The
 * UiKey is InputFieldLocalized@InputFieldLocalized.
 */
namespace ModestTree.UiSchema.InputFieldLocalized
{
	public static class InputFieldLocalized
	{
		public const string GlobalId = @"InputFieldLocalized";
		public const string UiKey = @"InputFieldLocalized@InputFieldLocalized";
		public const string Toggle = @"Toggle";
		public const string check = @"check";
		public const string uncheck = @"uncheck";
		public const string InputField_Input = @"InputField_Input";
	}
}
