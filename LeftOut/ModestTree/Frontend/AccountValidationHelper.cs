/*
 * Opens an account-validation popup for one email address, waits until it closes, and reports
 * whether a code entered in it was accepted.
 */
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Frontend
{
    public class AccountValidationHelper
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly PortalHelper _portalHelper;
        readonly AccountValidationPopup.Factory _accountValidationPopupFactory;

        public AccountValidationHelper(
            AsyncProcessor asyncProcessor, PortalHelper portalHelper,
            AccountValidationPopup.Factory accountValidationPopupFactory)
        {
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _accountValidationPopupFactory = accountValidationPopupFactory;
        }

        /// <summary>
        /// Builds a fresh popup on every call, sizes it, and stops clicks outside it from closing
        /// it. It then awaits ClosedStream, so IsValidated is read only after closing. It stays
        /// false if the user cancels or presses Escape.
        /// </summary>
        public async Task<bool> PromptForAccountValidation(string email)
        {
            var popup = _accountValidationPopupFactory.Create();
            popup.SetTitle("Validate account");
            popup.WindowWidth = 680;
            popup.WindowHeight = 470;
            popup.CloseOnBlockedClick = false;
            popup.Email = email;
            popup.Show();
            await popup.ClosedStream;
            return popup.IsValidated;
        }
    }
}
