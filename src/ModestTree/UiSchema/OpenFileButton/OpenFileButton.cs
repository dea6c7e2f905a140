/*
 * Declares only the identity pair, with UiKey OpenFileButton@OpenFileButton.
 */
namespace ModestTree.UiSchema.OpenFileButton
{
	public static class OpenFileButton
	{
		public const string GlobalId = @"OpenFileButton";
		public const string UiKey = @"OpenFileButton@OpenFileButton";
	}
}
