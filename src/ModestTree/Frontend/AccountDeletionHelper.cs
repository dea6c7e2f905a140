/*
 * Builds a fixed account-deletion confirmation popup from the injected factory and shows it. It
 * then waits for the user's answer, closes the popup and returns that answer to the caller.
 */
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Frontend
{
	public class AccountDeletionHelper
	{
		readonly AccountDeletionPopup.Factory _accountDeletionPopupFactory;

		public AccountDeletionHelper(AccountDeletionPopup.Factory accountDeletionPopupFactory)
		{
			_accountDeletionPopupFactory = accountDeletionPopupFactory;
		}

		public async Task<AccountDeletionPopup.Result> PromptForAccountDeletion()
		{
			var popup = _accountDeletionPopupFactory.Create();
			popup.SetTitle("Account Deletion Request");
			popup.SetMessageText("Are you sure you want to send the deletion request? You will receive an email to confirm the account deletion and all of its associated content");
			popup.SetConfirmButtonText("Delete");
			popup.WindowWidth = 880f;
			popup.WindowHeight = 360f;
			popup.CloseOnBlockedClick = false;
			popup.Show();

			// The popup stays open until its result stream yields, so it is closed only after the
			// user has chosen.
			var result = await popup.ResultStream;
			popup.Close(true);

			return result;
		}
	}
}
