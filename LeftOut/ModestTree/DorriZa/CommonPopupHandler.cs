/*
 * Shows modal popups with one, two or three buttons, built from the injected factories, and
 * returns the zero-based index of the button pressed, or the text typed into a prompt. The public
 * methods pick a private GetChoiceInternalAsync overload, either by how many choice labels are
 * passed or by explicit confirm and cancel indexes. Each overload follows the same order: get a
 * popup from its factory, set its labels, title and message, optionally bind the submit and escape
 * keys, Show, await the popup's stream, then Close(true) before returning. The three readonly
 * factories are the only state, so nothing carries over between calls.
 */
using System.Threading.Tasks;

namespace ModestTree.DorriZa
{
    public class CommonPopupHandler : ICommonPopupHandler
    {
        readonly PopupOneButton.Factory _oneButtonPopupFactory;
        readonly PopupTwoButtons.Factory _twoButtonPopupFactory;
        readonly PopupThreeButtons.Factory _threeButtonPopupFactory;

        public CommonPopupHandler(
            PopupOneButton.Factory oneButtonPopupFactory,
            PopupTwoButtons.Factory twoButtonPopupFactory,
            PopupThreeButtons.Factory threeButtonPopupFactory)
        {
            _oneButtonPopupFactory = oneButtonPopupFactory;
            _twoButtonPopupFactory = twoButtonPopupFactory;
            _threeButtonPopupFactory = threeButtonPopupFactory;
        }

        /// <summary>
        /// Fire-and-forget wrapper: the void return gives the caller nothing to await, so use
        /// DisplayMessageAsync when completion or errors matter.
        /// </summary>
        public async void DisplayMessage(string title, string message)
        {
            await DisplayMessageAsync(title, message);
        }

        public async Task DisplayMessageAsync(string title, string message)
        {
            // A single "OK" label routes to the one-button overload, whose result is always 0 and
            // is discarded here.
            await GetChoiceAsync(title, message, "OK");
        }

        public async Task<int> GetChoiceAsync(
            string title, string message, params string[] choices)
        {
            // Only one to three labels are supported; an empty array or more than three throws
            // from Assert.CreateException. For example, GetChoiceAsync(t, m, "Yes", "No") uses the
            // two-button overload and returns 0 or 1.
            switch (choices.Length)
            {
                case 1:
                    return await GetChoiceInternalAsync(title, message, choices[0]);
                case 2:
                    return await GetChoiceInternalAsync(title, message, choices[0], choices[1]);
                case 3:
                    return await GetChoiceInternalAsync(
                        title, message, choices[0], choices[1], choices[2]);
                default:
                    throw Assert.CreateException();
            }
        }

        /// <summary>
        /// confirmChoice and cancelChoice are zero-based indexes into the labels, used to bind the
        /// submit and escape keys to buttons.
        /// </summary>
        public async Task<int> GetChoiceAsync(
            string title, string message, int confirmChoice, int cancelChoice,
            string choice0, string choice1)
        {
            return await GetChoiceInternalAsync(
                title, message, confirmChoice, cancelChoice, choice0, choice1);
        }

        public async Task<int> GetChoiceAsync(
            string title, string message, int confirmChoice, int cancelChoice,
            string choice0, string choice1, string choice2)
        {
            return await GetChoiceInternalAsync(
                title, message, confirmChoice, cancelChoice, choice0, choice1, choice2);
        }

        public async Task<string> PromptForInputAsync(string title, string placeholderText, string okButtonText, string cancelButtonText)
        {
            // The two-button popup doubles as a prompt: its editable single-line message field is
            // the text input, the left button is OK and the right button is cancel.
            var popup = _twoButtonPopupFactory.Create();
            popup.SetTitle(title);

            popup.CanEditMessage = true;
            popup.SetPlaceHolderText(placeholderText);
            popup.Message = "";
            popup.IsMultiLine = false;

            popup.CloseOnBlockedClick = true;
            popup.LeftButtonLabel = okButtonText;
            // Submit is bound to the OK button and escape to the cancel button.
            popup.SubmitChoice = PopupTwoButtons.Buttons.LeftButton;
            popup.RightButtonLabel = cancelButtonText;
            popup.EscapeChoice = PopupTwoButtons.Buttons.RightButton;

            popup.Show();

            var result = await popup.ResultStream;
            popup.Close(true);

            // Cancel returns null rather than an empty string, so callers can tell cancelling from
            // submitting empty text, since Message starts as "".
            if (result.Choice == PopupTwoButtons.Buttons.RightButton)
            {
                return null;
            }

            Assert.That(result.Choice == PopupTwoButtons.Buttons.LeftButton);

            return result.Input;
        }

        /// <summary>
        /// Three-button variant with no key bindings; the value from ButtonClickedStream is
        /// returned unchanged as the index.
        /// </summary>
        async Task<int> GetChoiceInternalAsync(
            string title, string message, string choice1, string choice2, string choice3)
        {
            var popup = _threeButtonPopupFactory.Create();
            popup.LeftButtonLabel = choice1;
            popup.MiddleButtonLabel = choice2;
            popup.RightButtonLabel = choice3;
            popup.SetTitle(title);
            popup.Message = message;
            popup.Show();
            var result = await popup.ButtonClickedStream;
            popup.Close(true);
            return result;
        }

        async Task<int> GetChoiceInternalAsync(
            string title, string message, int confirmChoice, int cancelChoice,
            string choice1, string choice2)
        {
            var popup = _twoButtonPopupFactory.Create();
            popup.LeftButtonLabel = choice1;
            popup.RightButtonLabel = choice2;
            popup.SetTitle(title);
            popup.Message = message;

            // Keys are bound only when both indexes are 0 or 1; passing -1 for either leaves both
            // unbound. The switch reads confirmChoice alone and gives escape to the other button,
            // so cancelChoice only has to be in range and differ. For example, confirm 1 and
            // cancel 0 binds submit to the right button and escape to the left.
            if (cancelChoice >= 0
                && cancelChoice < 2
                && confirmChoice >= 0
                && confirmChoice < 2)
            {
                Assert.That(cancelChoice != confirmChoice,
                    "Cancel and Confirm cannot be the same choice");

                popup.CloseOnBlockedClick = true;

                switch (confirmChoice)
                {
                    case 0:
                        popup.EscapeChoice = PopupTwoButtons.Buttons.RightButton;
                        popup.SubmitChoice = PopupTwoButtons.Buttons.LeftButton;
                        break;
                    case 1:
                        popup.EscapeChoice = PopupTwoButtons.Buttons.LeftButton;
                        popup.SubmitChoice = PopupTwoButtons.Buttons.RightButton;
                        break;
                }
            }

            popup.Show();
            var result = await popup.ResultStream;
            popup.Close(true);
            // Any result other than the left button maps to 1.
            return result.Choice == PopupTwoButtons.Buttons.LeftButton ? 0 : 1;
        }

        async Task<int> GetChoiceInternalAsync(
            string title, string message, int confirmChoice, int cancelChoice,
            string choice1, string choice2, string choice3)
        {
            var popup = _threeButtonPopupFactory.Create();
            popup.LeftButtonLabel = choice1;
            popup.MiddleButtonLabel = choice2;
            popup.RightButtonLabel = choice3;
            popup.SetTitle(title);
            popup.Message = message;

            // Unlike the two-button overload, cancel and confirm are handled separately here. A
            // cancel index outside 0 to 2 leaves escape unbound, while the confirm switch below
            // always runs. For example, confirm 2 with cancel -1 binds only submit, to the right
            // button.
            if (cancelChoice >= 0 && cancelChoice < 3)
            {
                Assert.That(cancelChoice != confirmChoice,
                    "Cancel and Confirm cannot be the same choice");

                popup.CloseOnBlockedClick = true;

                switch (cancelChoice)
                {
                    case 0:
                        popup.EscapeChoice = PopupThreeButtons.Choices.LeftButton;
                        break;
                    case 1:
                        popup.EscapeChoice = PopupThreeButtons.Choices.MiddleButton;
                        break;
                    case 2:
                        popup.EscapeChoice = PopupThreeButtons.Choices.RightButton;
                        break;
                }
            }

            // A confirm index outside 0 to 2 matches no case and leaves submit unbound.
            switch (confirmChoice)
            {
                case 0:
                    popup.SubmitChoice = PopupThreeButtons.Choices.LeftButton;
                    break;
                case 1:
                    popup.SubmitChoice = PopupThreeButtons.Choices.MiddleButton;
                    break;
                case 2:
                    popup.SubmitChoice = PopupThreeButtons.Choices.RightButton;
                    break;
            }

            popup.Show();
            var result = await popup.ButtonClickedStream;
            popup.Close(true);
            return result;
        }

        async Task<int> GetChoiceInternalAsync(
            string title, string message, string choice1, string choice2)
        {
            var popup = _twoButtonPopupFactory.Create();
            popup.LeftButtonLabel = choice1;
            popup.RightButtonLabel = choice2;
            popup.SetTitle(title);
            popup.Message = message;
            popup.Show();
            var result = await popup.ResultStream;
            popup.Close(true);

            // Left maps to 0; any other result must be the right button, which the assert checks,
            // and maps to 1.
            if (result.Choice == PopupTwoButtons.Buttons.LeftButton)
            {
                return 0;
            }

            Assert.That(result.Choice == PopupTwoButtons.Buttons.RightButton);

            return 1;
        }

        async Task<int> GetChoiceInternalAsync(
            string title, string message, string choice1)
        {
            // The click value is ignored, so awaiting only waits for the popup to be dismissed,
            // and the result is always 0.
            var popup = _oneButtonPopupFactory.Create();
            popup.ButtonLabel = choice1;
            popup.CloseOnBlockedClick = true;
            popup.SetTitle(title);
            popup.Message = message;
            popup.Show();
            await popup.ButtonClickStream;
            popup.Close(true);
            return 0;
        }
    }
}
