/*
 * Builds the account deletion popup through the injected factory, sets its texts and size, shows
 * it, and awaits a result from its ResultStream. It then closes the popup and returns that result.
 * The popup produces the result itself, either when the user closes it or after it has sent the
 * deletion request.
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

            //show the popup
            popup.SetTitle("Account Deletion Request");
            popup.SetMessageText("Are you sure you want to send the deletion request? " +
                                 "You will receive an email to confirm the account deletion and all of its associated content");
            popup.SetConfirmButtonText("Delete");
            popup.WindowWidth = 880;
            popup.WindowHeight = 360;
            popup.CloseOnBlockedClick = false;
            popup.Show();

            //wait for confirm/close
            var result = await popup.ResultStream;

            //close the popup
            popup.Close(true);
            // The result goes back only after Close(true), so the caller sees it once the popup is
            // gone.
            return result;
        }
    }
}
