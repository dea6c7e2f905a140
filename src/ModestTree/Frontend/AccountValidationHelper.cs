/*
 * Opens an AccountValidationPopup for an email or account name and waits for it to close.
 * PromptForAccountValidation sizes it to 820 by 500, turns off CloseOnBlockedClick, sets Email,
 * shows it, awaits ClosedStream and returns IsValidated, which the popup sets true only after
 * PortalHelper accepts the code.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Frontend
{
    /// <summary>
    /// Handles validation of new or unvalidated accounts
    /// </summary>
    public class AccountValidationHelper
    {
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        private readonly AccountValidationPopup.Factory _accountValidationPopupFactory;

        public AccountValidationHelper(
            AsyncProcessor asyncProcessor, PortalHelper portalHelper,
            AccountValidationPopup.Factory accountValidationPopupFactory)
        {
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _accountValidationPopupFactory = accountValidationPopupFactory;
        }

        public async Task<bool> PromptForAccountValidation(string email)
        {
            var accountValidationPopup = _accountValidationPopupFactory.Create();
            accountValidationPopup.SetTitle("Validate account");
            accountValidationPopup.WindowWidth = 820;
            accountValidationPopup.WindowHeight = 500;
            accountValidationPopup.CloseOnBlockedClick = false;
            // Set after Create, because the Email setter writes to the view that injection builds
            // during Create.
            accountValidationPopup.Email = email;

            accountValidationPopup.Show();

            // The popup sets IsValidated before it takes its closing path, so the value read below
            // is final.
            await accountValidationPopup.ClosedStream;

            return accountValidationPopup.IsValidated;
        }
    }
}
