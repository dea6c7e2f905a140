/*
 * Two-way answer, Yes or Cancel; Yes has underlying value zero and Cancel one.
 */
namespace ModestTree.Common
{
	public enum ChoiceYesCancel
	{
		Yes,
		Cancel
	}
}
