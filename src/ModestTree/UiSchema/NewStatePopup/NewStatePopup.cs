/*
 * Names the NewStatePopup root, its StateName and StateDescription, and its Close and Create
 * buttons. The UiKey doubles the schema name around @.
 */
namespace ModestTree.UiSchema.NewStatePopup
{
	public static class NewStatePopup
	{
		public const string GlobalId = @"NewStatePopup";
		public const string UiKey = @"NewStatePopup@NewStatePopup";
		public const string StateName = @"StateName";
		public const string StateDescription = @"StateDescription";
		public const string CloseButton = @"CloseButton";
		public const string CreateButton = @"CreateButton";
	}
}
