/*
 * This is a single class whose lower-case GlobalId yields the UiKey InputField@inputfield.
 */
namespace ModestTree.UiSchema.InputField
{
	public static class inputfield
	{
		public const string GlobalId = @"inputfield";
		public const string UiKey = @"InputField@inputfield";
		public const string inputfield_input = @"inputfield_input";
	}
}
