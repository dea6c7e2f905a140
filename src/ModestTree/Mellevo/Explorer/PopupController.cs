/*
 * Shows each popup request on every registered PopupView at once and returns the answer from
 * whichever copy is answered first. Views join and leave the shared _activeViews list through
 * RegisterView and UnregisterView, and the list must hold at least one view before any Show or Get
 * call. Most Show methods build one popup per view, call Show on each, and turn its choice or
 * close stream into a task. They await the first task to finish, read the result from the popup at
 * the same index, then close every popup. The ICommonPopupHandler dialogs instead forward to each
 * view's own CommonPopupHandler under one linked cancellation token, and cancel the others once
 * one finishes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Mellevo;
using UniRx;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Implements ICommonPopupHandler by fanning each dialog out to the handlers of every
    /// registered view. The synchronous DisplayMessage overloads are the exception: they throw.
    /// </summary>
    public class PopupController : DisposableCollectorBase, ICommonPopupHandler
    {
        /// <summary>
        /// Views in registration order. Each method builds its popup list in this order, so index i
        /// of a popup list, and of its task list, always refers to the same view.
        /// </summary>
        private readonly List<PopupView> _activeViews = new();

        /// <summary>
        /// Add does not check for duplicates, so a view registered twice is asked for popups twice.
        /// </summary>
        public void RegisterView( PopupView view )
        {
            _activeViews.Add(view);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing if the view is absent.
        /// </summary>
        public void UnregisterView(PopupView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Asks every view for a singleplayer entry popup and hands the list to
        /// DisplayEntryPointPopups, which shows the popups and waits for the first choice.
        /// </summary>
        public async Task<EntryPointPopupBase.SelectedActions>  ShowSingleplayerPopup(
            string project, string lesson, List<LanguageEntry> availableLanguages
        )
        {
            List<EntryPointPopupBase> popups = new();


            // The LINQ Select is lazy and runs inside this foreach, so each view's Get call
            // happens once, here.
            foreach (var entryPopup in _activeViews.Select(popupView =>  popupView.GetSingleplayerEntryPopup(project, lesson, availableLanguages)))
            {
                popups.Add(entryPopup);
            }


            return await DisplayEntryPointPopups(popups);
        }

        /// <summary>
        /// Returns the player mode and action read from the prompt whose choice stream finished
        /// first. Every prompt is closed before the method returns.
        /// </summary>
        public async Task<UniRx.Tuple<MultiplayerPromptPopup.PlayerModes, MultiplayerPromptPopup.SelectedActions>> ShowMultiplayerPromptPopup(string project, string lesson, List<LanguageEntry> availableLanguages)
        {
            List<MultiplayerPromptPopup> popups = new();

            foreach (var popupView in _activeViews)
            {
                popups.Add(popupView.GetMultiplayerPromptPopup(project, lesson, availableLanguages));
            }

            List<Task<Unit>> addPopupTasks = new();

            for (int i = 0; i < popups.Count; ++i)
            {
                var popup = popups[i];

                popup.Show();
                // The task is added at the same index as its popup, which is what lets the loop
                // below find the answering popup by position.
                addPopupTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            // Task.WhenAny completes with the first task to finish and does not rethrow that
            // task's fault. With no registered views the list is empty and WhenAny throws
            // ArgumentException.
            var closedTask = await Task.WhenAny(addPopupTasks);

            var selectedAction = MultiplayerPromptPopup.SelectedActions.Join;
            var playerMode = MultiplayerPromptPopup.PlayerModes.MultiPlayer;

            // Close all the popups
            for (int i = 0; i < popups.Count; ++i)
            {
                // Compares task references, so only the popup whose task actually finished
                // supplies the mode and action.
                if (closedTask == addPopupTasks[i])
                {
                    playerMode = popups[i].PlayerMode;
                    selectedAction = popups[i].SelectedAction;
                }

                // The answering popup is closed along with all the others.
                popups[i].Close(true);
            }

            // Tuple resolves to UniRx's Tuple, matching the return type, because System is not
            // imported here.
            return Tuple.Create(playerMode, selectedAction);
        }

        /// <summary>
        /// Shows a host room popup on each view, preloaded with the candidate users. Returns the
        /// chosen action together with the users selected on the popup that answered first.
        /// </summary>
        public async Task<UniRx.Tuple<EntryPointHostRoomPopup.SelectedActions, List<string>>> ShowHostRoomPopup(string project, string lesson, List<string> users)
        {
            List<EntryPointHostRoomPopup> popups = new();

            foreach (var popupView in _activeViews)
            {
                popups.Add(popupView.GetHostRoomPopup());
            }

            List<Task<Unit>> addPopupTasks = new();
            // Built once and shared by all popups. For project "Demo" and lesson
            // "Lessons/Intro.json", GetFileNameWithoutExtension yields "Intro", which is
            // normalized and appended to give the header "Demo: " followed by that result.
            string headerText = project + ": " + PathUtil.NormalizePath(Path.GetFileNameWithoutExtension(lesson));
            for (int i = 0; i < popups.Count; ++i)
            {
                var popup = popups[i];

                popup.SetTitle("Launch Multiplayer Lesson");
                popup.WindowWidth = 860;
                popup.WindowHeight = 740;
                popup.HeaderText = headerText;
                // The same users list is handed to every popup.
                popup.SetUsers(users);
                popup.Show();

                addPopupTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var closedTask = await Task.WhenAny(addPopupTasks);

            var selectedAction = EntryPointHostRoomPopup.SelectedActions.Join;
            var selectedUsers = new List<string>();

            // Close all the popups
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == addPopupTasks[i])
                {
                    selectedAction = popups[i].SelectedAction;
                    // AddRange copies the winner's selection into a list created by this call, so
                    // the returned list is separate from whatever GetSelectedUsers returned.
                    selectedUsers.AddRange(popups[i].GetSelectedUsers());
                }

                popups[i].Close(true);
            }

            return Tuple.Create(selectedAction, selectedUsers);
        }

        /// <summary>
        /// Same flow as the singleplayer entry, but each view builds a multiplayer entry popup and
        /// also receives the host and the isHost flag.
        /// </summary>
        public async Task<EntryPointPopupBase.SelectedActions> ShowMultiplayerPopup(
            string host, string project, List<LanguageEntry> availableLanguages, bool isHost
        )
        {
            List<EntryPointPopupBase> popups = new();

            foreach (var popupView in _activeViews)
            {
                popups.Add(popupView.GetMultiplayerEntryPopup(host, project, availableLanguages, isHost));
            }

            return await DisplayEntryPointPopups(popups);
        }

        /// <summary>
        /// Returns one download popup per view without showing them. Showing, waiting on and
        /// closing them is left to the caller, and the same holds for the two getters below.
        /// </summary>
        public List<ProjectDownloadPopup> GetProjectDownloadPopups()
        {
            List<ProjectDownloadPopup> popups = new List<ProjectDownloadPopup>();

            foreach (var popupView in _activeViews)
            {
                popups.Add(popupView.GetProjectDownloadPopup());
            }

            return popups;
        }

        public List<InstallerDownloadPopup> GetInstallerDownloadPopups()
        {
            List<InstallerDownloadPopup> popups = new List<InstallerDownloadPopup>();

            foreach (var popupView in _activeViews)
            {
                popups.Add(popupView.GetInstallerDownloadPopup());
            }

            return popups;
        }

        public List<QrScannerPopup> GetQrScannerPopups()
        {
            List<QrScannerPopup> popups = new List<QrScannerPopup>();

            foreach (var popupView in _activeViews)
            {
                popups.Add(popupView.GetQrScannerPopup());
            }

            return popups;
        }

        /// <summary>
        /// Three overloads differ only in the number of button labels. Each configures the popup
        /// and shows it inside the loop, then waits for the first choice.
        /// </summary>
        public async Task<ProjectPromptOneButtonPopup.SelectedActions> GetProjectChoiceAsync(string title, string message, string projectName, string buttonText)
        {
            List<ProjectPromptOneButtonPopup> popups = new();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetProjectPromptOneButtonPopup();

                popup.WindowWidth = 660;
                popup.WindowHeight = 340;
                popup.SetTitle(title);
                popup.StatusText = message;
                popup.ProjectText = projectName;
                popup.MiddleButtonLabel = buttonText;

                popup.Show();
                popups.Add(popup);
            }

            List<Task<Unit>> addPopupTasks = new();
            // Tasks are collected in a second pass but in the same order as popups, so the index
            // match below still holds.
            foreach (var popup in popups)
            {
                addPopupTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var closedTask = await Task.WhenAny(addPopupTasks);

            // Close all the popups
            var selectedAction = ProjectPromptOneButtonPopup.SelectedActions.Close;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == addPopupTasks[i])
                {
                    selectedAction = popups[i].SelectedAction;
                }


                popups[i].Close(true);
            }

            return selectedAction;
        }

        /// <summary>
        /// The two-button version of the project prompt, using the same show, wait and close
        /// sequence.
        /// </summary>
        public async Task<ProjectPromptTwoButtonPopup.SelectedActions> GetProjectChoiceAsync(string title, string message, string projectName, string leftButtonText, string rightButtonText)
        {
            List<ProjectPromptTwoButtonPopup> popups = new();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetProjectPromptTwoButtonPopup();

                popup.WindowWidth = 660;
                popup.WindowHeight = 340;
                popup.SetTitle(title);
                popup.StatusText = message;
                popup.ProjectText = projectName;
                popup.LeftButtonLabel = leftButtonText;
                popup.RightButtonLabel = rightButtonText;

                popup.Show();
                popups.Add(popup);
            }

            List<Task<Unit>> addPopupTasks = new();
            foreach (var popup in popups)
            {
                addPopupTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var closedTask = await Task.WhenAny(addPopupTasks);

            // Close all the popups
            var selectedAction = ProjectPromptTwoButtonPopup.SelectedActions.Close;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == addPopupTasks[i])
                {
                    selectedAction = popups[i].SelectedAction;
                }


                popups[i].Close(true);
            }

            return selectedAction;
        }

        /// <summary>
        /// The three-button version of the project prompt. It uses the same sequence, adding a
        /// center label.
        /// </summary>
        public async Task<ProjectPromptThreeButtonPopup.SelectedActions> GetProjectChoiceAsync(string title, string message, string projectName, string leftButtonText, string centerButtonText, string rightButtonText)
        {
            List<ProjectPromptThreeButtonPopup> popups = new();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetProjectPromptThreeButtonPopup();

                popup.WindowWidth = 660;
                popup.WindowHeight = 340;
                popup.SetTitle(title);
                popup.StatusText = message;
                popup.ProjectText = projectName;
                popup.LeftButtonLabel = leftButtonText;
                popup.CenterButtonLabel = centerButtonText;
                popup.RightButtonLabel = rightButtonText;

                popup.Show();
                popups.Add(popup);
            }

            List<Task<Unit>> addPopupTasks = new();
            foreach (var popup in popups)
            {
                addPopupTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var closedTask = await Task.WhenAny(addPopupTasks);

            // Close all the popups
            var selectedAction = ProjectPromptThreeButtonPopup.SelectedActions.Close;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == addPopupTasks[i])
                {
                    selectedAction = popups[i].SelectedAction;
                }


                popups[i].Close(true);
            }

            return selectedAction;
        }

        /// <summary>
        /// Shows the message on every view and returns at once; a null button text gives "OK".
        /// </summary>
        public void DisplayNotification(string title, NotificationPopup.DiffuseTypes type, string okButtonText, string message)
        {
            // The discard lets this method return at once. The returned task is never awaited, so
            // an exception from it is not observed here.
            _ = GetChoiceAsync(title, message, CancellationToken.None, okButtonText ?? "OK");
        }

        public async Task ShowWarningPopup(string message, string okButtonText, CancellationToken token)
        {
            // Completes when any view dismisses the warning and ignores which button was used. If
            // token is cancelled, the exception thrown by GetChoiceAsync propagates from here.
            await GetChoiceAsync("Warning!", message, token, okButtonText);
        }

        public async Task<bool> ShowExitPopup(CancellationToken token)
        {
            // The result is the zero-based index of the chosen label. On mobile, "Return" is 0 and
            // "Cancel" is 1; elsewhere "Exit" is 0.
            int choice = -1;

            if (UnityPlatformHelper.IsMobile)
            {
                choice = await GetChoiceAsync("Return to Home Screen", "Are you sure you want to return to the home screen?", token, "Return", "Cancel");
            }
            else
            {
                choice = await GetChoiceAsync("Exit", "Are you sure you want to exit?", token, "Exit", "Cancel");
            }

            // Only the first label counts as confirming. For example, choosing Cancel gives 1, so
            // the method returns false.
            return choice == 0;
        }

        /// <summary>
        /// Title text depends on versionRequired. The result is true only when the answering
        /// popup's action is UpdateNow.
        /// </summary>
        public async Task<bool> ShowUpdatePopup(bool versionRequired, string message, string currentVersion, string updatedVersion)
        {
            List<VersionPopup> popups = new();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetUpdatePopup();


                popup.WindowWidth = 640;
                popup.WindowHeight = 400;
                if (versionRequired)
                {
                    popup.SetTitle("New Version Required");
                }
                else
                {
                    popup.SetTitle("New Version");
                }
                popup.Message = message;
                popup.CurrentVersion = currentVersion;
                popup.AvailableVersion = updatedVersion;

                popup.Show();
                popups.Add(popup);
            }

            var closedTasks = new List<Task<Unit>>();
            foreach (var popup in popups)
            {
                closedTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var closedTask = await Task.WhenAny(closedTasks);

            // Close all the popups
            var selectedAction = VersionPopup.SelectedActions.UpdateLater;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == closedTasks[i])
                {
                    selectedAction = popups[i].SelectedAction;
                }


                popups[i].Close(true);
            }

            return selectedAction == VersionPopup.SelectedActions.UpdateNow;
        }

        public async Task ShowPrivacyPolicyPopup()
        {
            // Loaded once and shared by every popup. Resources.Load returns null when no TextAsset
            // of that name exists in a Resources folder.
            TextAsset privacyPolicyPolicyItemAsset = Resources.Load<TextAsset>("PrivacyPolicy");

            List<PrivacyPolicyPopup> popups = new();

            var closedTasks = new List<Task<Unit>>();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetPrivacyPolicyPopup();

                popup.SetTitle("Privacy Policy");

                popup.WindowWidth = 1200;
                popup.WindowHeight = 800;
                popup.CloseOnBlockedClick = false;

                popup.ShowLoadingPanel = false;
                popup.SetText(privacyPolicyPolicyItemAsset);

                popup.Show();

                popups.Add(popup);
                // Waits on ClosedStream rather than a choice stream, because this popup only needs
                // dismissing and the method returns no answer.
                closedTasks.Add(popup.ClosedStream.AsTask());
            }

            await Task.WhenAny(closedTasks);

            foreach (var popup in popups)
            {
                popup.Close(true);
            }
        }

        public async Task<bool> ShowAccountValidationPopup(string email)
        {
            // Declare here so we can extract which close button the user chose
            var popups = new List<AccountValidationPopup>();

            var closedTasks = new List<Task<Unit>>();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetAccountValidationPopup();

                popup.WindowWidth = 820;
                popup.WindowHeight = 500;
                popup.CloseOnBlockedClick = false;

                popup.SetTitle("Validate Account");
                popup.Email = email;

                popup.Show();

                popups.Add(popup);
                closedTasks.Add(popup.ClosedStream.AsTask());
            }

            // Whichever validation popup closes first decides the result.
            var closedTask = await Task.WhenAny(closedTasks);

            // Close all the popups
            var result = false;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == closedTasks[i])
                {
                    // The popup's IsValidated value as it stands when it closed becomes the return
                    // value. Other popups' state is ignored.
                    result = popups[i].IsValidated;
                }

                popups[i].Close(true);
            }

            return result;
        }

        public async Task<AccountDeletionPopup.Result> ShowAccountDeletionPopup()
        {
            // Declare here so we can extract which close button the user chose
            var popups = new List<AccountDeletionPopup>();

            // These tasks carry the Result itself, so the answer is read from the winning task
            // instead of from the popup.
            var closedTasks = new List<Task<AccountDeletionPopup.Result>>();

            foreach (var popupView in _activeViews)
            {
                var popup = popupView.GetAccountDeletionPopup();

                popup.SetTitle("Account Deletion Request");

                popup.SetMessageText("Are you sure you want to send the deletion request? You will receive an email to confirm the account deletion and all of its associated content");
                popup.SetConfirmButtonText("Delete");
                popup.WindowWidth = 880;
                popup.WindowHeight = 360;
                popup.CloseOnBlockedClick = false;

                popup.Show();

                popups.Add(popup);
                closedTasks.Add(popup.ResultStream.AsTask());
            }

            var closedTask = await Task.WhenAny(closedTasks);

            // Close all the popups
            AccountDeletionPopup.Result result = null;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == closedTasks[i])
                {
                    // The task is already complete, so Result does not block. If that task faulted
                    // or was cancelled, Result throws AggregateException.
                    result = closedTasks[i].Result;
                }

                popups[i].Close(true);
            }

            return result;
        }

        // Wait for one of the given popups to be closed
        async Task<EntryPointPopupBase.SelectedActions> DisplayEntryPointPopups(List<EntryPointPopupBase> popups)
        {
            // Shared by both entry-point flows, it shows each popup and keeps the task at the same
            // index as its popup.
            List<Task<Unit>> addPopupTasks = new();

            for(int i = 0; i < popups.Count; ++i)
            {
                var popup = popups[i];

                popup.Show();
                addPopupTasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var closedTask = await Task.WhenAny(addPopupTasks);

            // Close all the popups
            var selectedAction = EntryPointPopupBase.SelectedActions.Close;
            for (int i = 0; i < popups.Count; ++i)
            {
                if (closedTask == addPopupTasks[i])
                {
                    selectedAction = popups[i].SelectedAction;
                }


                popups[i].Close(true);
            }

            return selectedAction;
        }

        public void DisplayMessage(string title, string message)
        {
            // Every synchronous DisplayMessage overload throws, so callers have to use
            // DisplayMessageAsync.
            throw new System.NotSupportedException();
        }

        public void DisplayMessage(string title, string message, string okText)
        {
            throw new System.NotSupportedException();
        }

        public void DisplayMessage(string title, string message, CancellationToken cancel)
        {
            throw new System.NotSupportedException();
        }

        public void DisplayMessage(string title, string message, string okText, CancellationToken cancel)
        {
            throw new System.NotSupportedException();
        }

        // The views' handlers take the choices as a list; the first one is the one that submit picks.
        public Task<int> GetChoiceAsync(string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1, CancellationToken cancel)
            => GetChoiceAsync(title, placeholderText, cancel, choice0, choice1);

        /// <summary>
        /// Forwards title, text, token and the three labels to the params overload.
        /// </summary>
        public Task<int> GetChoiceAsync(string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1, string choice2, CancellationToken cancel)
            => GetChoiceAsync(title, placeholderText, cancel, choice0, choice1, choice2);

        /// <summary>
        /// Forwards to the full overload with no input label and no initial value.
        /// </summary>
        public Task<string> PromptForInputAsync(string title, string placeholderText, string okButtonText, string cancelButtonText, CancellationToken cancel)
            => PromptForInputAsync(title, null, placeholderText, null, okButtonText, cancelButtonText, cancel);

        public async Task DisplayMessageAsync(string title, string message, CancellationToken cancel)
        {
            // The linked source is cancelled either by the caller's token or by this method once
            // one view has finished. The other views' handlers all receive its token.
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            List<Task> tasks = new();

            foreach (var popup in _activeViews)
            {
                tasks.Add(popup.CommonPopupHandler.DisplayMessageAsync(title, message, linkedTokenSource.Token));
            }

            // Waits for the first view to finish; the remaining handlers are told to stop through
            // the linked token below.
            await Task.WhenAny(tasks);

            linkedTokenSource.CancelAndDispose();
        }

        /// <summary>
        /// Same flow as the overload above, with a custom OK label passed to each view.
        /// </summary>
        public async Task DisplayMessageAsync(string title, string message, string okText, CancellationToken cancel)
        {
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            List<Task> tasks = new();

            foreach (var popup in _activeViews)
            {
                tasks.Add(popup.CommonPopupHandler.DisplayMessageAsync(title, message, okText, linkedTokenSource.Token));
            }

            await Task.WhenAny(tasks);

            linkedTokenSource.CancelAndDispose();
        }

        /// <summary>
        /// The core choice dialog: each view's handler shows the same choices, and the index from
        /// the first one to finish is returned. For example, with choices "Exit" and "Cancel",
        /// pressing Cancel on any view finishes that task with 1. The other views are then
        /// cancelled and the method returns 1.
        /// </summary>
        public async Task<int> GetChoiceAsync(string title, string message, CancellationToken cancel, params string[] choices)
        {
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            List<Task<int>> tasks = new();

            foreach (var popup in _activeViews)
            {
                tasks.Add(popup.CommonPopupHandler.GetChoiceAsync(title, message, linkedTokenSource.Token, choices));
            }

            var task = await Task.WhenAny(tasks);

            // Runs before the cancellation check, so the other views are released even when the
            // caller has cancelled.
            linkedTokenSource.CancelAndDispose();

            // If the caller cancelled, this throws OperationCanceledException instead of returning
            // a value from a handler that may have been interrupted.
            cancel.ThrowIfCancellationRequested();

            // Faults of the winning handler surface here as an AggregateException from Result.
            return task.Result;
        }

        /// <summary>
        /// Same pattern as GetChoiceAsync, but each view prompts for text. The string from the
        /// first view to finish is returned.
        /// </summary>
        public async Task<string> PromptForInputAsync(string title, string inputLabelText, string placeholderText, string initialValue, string okButtonText, string cancelButtonText, CancellationToken cancel)
        {
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            List<Task<string>> tasks = new();

            foreach (var popup in _activeViews)
            {
                tasks.Add(popup.CommonPopupHandler.PromptForInputAsync(title, inputLabelText, placeholderText, initialValue, okButtonText, cancelButtonText, linkedTokenSource.Token));
            }

            var task = await Task.WhenAny(tasks);

            linkedTokenSource.CancelAndDispose();

            cancel.ThrowIfCancellationRequested();

            return task.Result;
        }
    }
}
