/*
 * Shows modal text and input dialogs and turns the user's answer into a task result. Each call
 * builds a list of button settings, has a Zenject factory create a text or input popup handler,
 * shows it, and awaits an option index from the handler's result stream. The first button is
 * always highlighted and marked as the priority, so the submit key picks it. The DisplayMessage
 * overloads that return void hand their task to the AsyncProcessor and return at once, while the
 * Async overloads let the caller await the answer. Cancelling the token closes the popup for as
 * long as it is shown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.DorriZa
{
    public class CommonPopupHandler : ICommonPopupHandler
    {
        /// <summary>
        /// Each of the two factories builds a fresh popup handler from its Args for every call, so
        /// no popup state is shared between dialogs.
        /// </summary>
        private readonly InputDialogPopupHandler.Factory _inputDialogPopupFactory;
        private readonly TextDialogPopupHandler.Factory _textDialogPopupFactory;
        private readonly AsyncProcessor _asyncProcessor;

        public CommonPopupHandler(
            InputDialogPopupHandler.Factory inputDialogPopupFactory,
            TextDialogPopupHandler.Factory textDialogPopupFactory,
            AsyncProcessor asyncProcessor)
        {
            _inputDialogPopupFactory = inputDialogPopupFactory;
            _textDialogPopupFactory = textDialogPopupFactory;
            _asyncProcessor = asyncProcessor;
        }

        /// <summary>
        /// Starts the dialog without waiting: the caller gets no result and cannot cancel it.
        /// </summary>
        public void DisplayMessage(string title, string message)
        {
            _asyncProcessor.Process(DisplayMessageAsync(title, message, CancellationToken.None));
        }

        public Task DisplayMessageAsync(string title, string message, CancellationToken cancel)
        {
            // A single "OK" button is the only choice, and the chosen index is dropped because the
            // returned Task<int> is exposed as a plain Task.
            return GetChoiceAsync(title, message, cancel, "OK");
        }

        public void DisplayMessage(string title, string message, string okText)
        {
            _asyncProcessor.Process(DisplayMessageAsync(title, message, okText, CancellationToken.None));
        }

        public Task DisplayMessageAsync(string title, string message, string okText, CancellationToken cancel)
        {
            return GetChoiceAsync(title, message, cancel, okText);
        }

        /// <summary>
        /// The result is the position of the clicked label in choices, or -1 if the popup is
        /// dismissed; for example, choices "Save", "Discard" gives 0 for Save or the submit key and
        /// 1 for Discard.
        /// </summary>
        public Task<int> GetChoiceAsync(string title, string message, CancellationToken cancel, params string[] choices)
        {
            return GetChoiceInternalAsync(title, message, choices, cancel);
        }

        public Task<string> PromptForInputAsync(string title, string inputLabelText, string placeholderText, string initialValue, string okButtonText, string cancelButtonText, CancellationToken cancel)
        {
            return PromptForInputInternalAsync(title, inputLabelText, placeholderText, initialValue, okButtonText, cancelButtonText, cancel);
        }

        public void DisplayMessage(string title, string message, CancellationToken cancel)
        {
            _asyncProcessor.Process(DisplayMessageAsync(title, message, cancel));
        }

        public void DisplayMessage(string title, string message, string okText, CancellationToken cancel)
        {
            _asyncProcessor.Process(DisplayMessageAsync(title, message, okText, cancel));
        }

        // The submit key picks the first choice, so confirmChoice and cancelChoice add nothing here.
        public Task<int> GetChoiceAsync(string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1, CancellationToken cancel)
        {
            return GetChoiceAsync(title, placeholderText, cancel, choice0, choice1);
        }

        public Task<int> GetChoiceAsync(string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1, string choice2, CancellationToken cancel)
        {
            return GetChoiceAsync(title, placeholderText, cancel, choice0, choice1, choice2);
        }

        public Task<string> PromptForInputAsync(string title, string placeholderText, string okButtonText, string cancelButtonText, CancellationToken cancel)
        {
            // Passes null for the label and the initial value, so the label is hidden and the
            // input field starts from null.
            return PromptForInputAsync(title, null, placeholderText, null, okButtonText, cancelButtonText, cancel);
        }

        async Task<int> GetChoiceInternalAsync(string title, string message, string[] choices, CancellationToken cancel)
        {
            TextDialogPopupHandler popup = null;
            var buttons = new List<DialogPopupHandlerBase.DialogButtonOption.Settings>();
            // Button settings keep the order of choices, because the base handler reports each
            // button's list position as its result.
            for (int i = 0; i < choices.Length; i++)
            {
                buttons.Add(new DialogPopupHandlerBase.DialogButtonOption.Settings()
                {
                   Text = choices[i],
                   Type = i == 0 ? DialogPopupHandlerBase.DialogButtonOptionType.Highlight : DialogPopupHandlerBase.DialogButtonOptionType.Default,
                   IsPriority = i == 0
                });
            }
            var args = new TextDialogPopupHandler.Factory.Args()
            {
                Title = title,
                Message = message,
                DialogOptions = buttons,
            };

            popup = _textDialogPopupFactory.Create(args);
            // Disposing the registration when the using block ends means a token cancelled after
            // the answer does not close the popup again.
            using (cancel.Register(() => { popup.Close(); }))
            {
                popup.Show();
                int result = await popup.ResultStream;
                // The popup is closed here once a result has arrived, before the index is returned
                // to the caller.
                popup.Close(true);

                return result;
            }
        }

        async Task<string> PromptForInputInternalAsync(
            string title,
            string inputLabelText,
            string placeholderText,
            string initialValue,
            string okButtonText,
            string cancelButtonText,
            CancellationToken cancel)
        {
            InputDialogPopupHandler popup = null;
            // Leaving cancelButtonText null gives a dialog with only the OK button, whose index is
            // 0.
            var showCancelButton = cancelButtonText != null;

            var dialogOptions = new List<DialogPopupHandlerBase.DialogButtonOption.Settings>()
            {
                new DialogPopupHandlerBase.DialogButtonOption.Settings
                {
                    Text = okButtonText,
                    Type = DialogPopupHandlerBase.DialogButtonOptionType.Highlight,
                    IsPriority = true
                },
            };

            if (showCancelButton)
            {
                dialogOptions.Add(new DialogPopupHandlerBase.DialogButtonOption.Settings()
                {
                    Text = cancelButtonText,
                    Type = DialogPopupHandlerBase.DialogButtonOptionType.Default,
                });
            }

            var args = new InputDialogPopupHandler.Factory.Args()
            {
                Title = title,
                PlaceholderText = placeholderText,
                LabelText = inputLabelText,
                InitialValue = initialValue,
                DialogOptions = dialogOptions,
            };

            popup = _inputDialogPopupFactory.Create(args);
            using (cancel.Register(() => { popup.Close(); }))
            {
                popup.Show();
                int result = await popup.ResultStream;
                // Index 1 is the cancel button and -1 comes from the cancel key, so both give
                // null; 0 from the OK button or the submit key falls through and returns the typed
                // text.
                if (result == 1 || result == -1)
                {
                    popup.Close();
                    // user hit cancel button or escape
                    return null;
                }

                // The text is read while the popup is still open and is returned after it closes.
                var userInput = popup.InputFieldText;
                popup.Close();

                return userInput;
            }
        }
    }
}
