/*
 * Shows every dialog on all registered views at once. Most public methods ask each view in
 * _activeViews for its own popup, configure it, show it, and wait for the first popup whose
 * selection, close, click or result stream fires. They then read the answer from that popup and
 * close every copy so all views stay in step. The winning popup is found by matching the task
 * returned by Task.WhenAny, by reference, against a task list indexed like the popup list. Views
 * must be registered before a popup method runs, because each call builds its popups only from the
 * views present at that moment. The Get*Popups methods return per-view popups without showing
 * them.
 */
#pragma warning disable 168

using System;
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using ModestTree.Util;
using UniRx;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The only state shared between calls is the view list. Each popup method keeps its popups and
    /// tasks in local lists, so overlapping calls each wait on their own collections.
    /// </summary>
    public class PopupController : DisposableCollectorBase, ICommonPopupHandler
    {
        /// <summary>
        /// Kept in registration order. Index i of every per-call popup list is the popup produced
        /// by the view at index i when the call started.
        /// </summary>
        readonly List<PopupView> _activeViews = new List<PopupView>();

        /// <summary>
        /// The list accepts the same view twice, in which case that view is asked for a popup twice
        /// per call.
        /// </summary>
        public void RegisterView(PopupView view)
        {
            _activeViews.Add(view);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing when the view is
        /// absent.
        /// </summary>
        public void UnregisterView(PopupView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Builds one singleplayer entry popup per view and lets DisplayEntryPointPopups show them
        /// and return the action chosen in whichever answers first.
        /// </summary>
        public async Task<EntryPointPopupBase.SelectedActions> ShowSingleplayerPopup(string project, string lesson, List<string> availableLanguages)
        {
            var popups = new List<EntryPointPopupBase>();

            foreach (var view in _activeViews)
            {
                popups.Add(view.GetSingleplayerEntryPopup(project, lesson, availableLanguages));
            }

            return await DisplayEntryPointPopups(popups);
        }

        /// <summary>
        /// Uses the same first-answer pattern as DisplayEntryPointPopups, but returns the player
        /// mode together with the selected action from the winning popup.
        /// </summary>
        public async Task<UniRx.Tuple<MultiplayerPromptPopup.PlayerModes, MultiplayerPromptPopup.SelectedActions>> ShowMultiplayerPromptPopup(string project, string lesson, List<string> availableLanguages)
        {
            var popups = new List<MultiplayerPromptPopup>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetMultiplayerPromptPopup(project, lesson, availableLanguages));
            }

            // tasks[i] is created in the same loop as popups[i] is shown, so the two lists stay
            // index-aligned; the winner lookup below depends on this.
            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                popups[i].Show();
                tasks.Add(popups[i].SelectedActionChosenSubject.AsTask());
            }

            // Task.WhenAny returns the completed task object itself rather than its value, which
            // is what allows the reference comparison in the next loop.
            var firstTask = await Task.WhenAny(tasks);

            // These defaults survive only if no index matches the winning task; with a match, both
            // are overwritten from that popup.
            var playerMode = MultiplayerPromptPopup.PlayerModes.Cancel;
            var ret = MultiplayerPromptPopup.SelectedActions.LaunchLesson;
            for (int i = 0; i < popups.Count; i++)
            {
                // Only the index whose task object is the one WhenAny returned supplies the
                // result. Every other index is just closed.
                if (ReferenceEquals(firstTask, tasks[i]))
                {
                    playerMode = popups[i].PlayerMode;
                    ret = popups[i].SelectedAction;
                }

                // Every copy is closed, the winner included, so no view is left showing a dialog
                // whose answer has already been taken.
                popups[i].Close(waitForAnimation: true);
            }

            return UniRx.Tuple.Create(playerMode, ret);
        }

        /// <summary>
        /// Gives every view's host-room popup the same fixed title, size, header and user list,
        /// then returns the first answer together with the users selected in that popup.
        /// </summary>
        public async Task<UniRx.Tuple<EntryPointHostRoomPopup.SelectedActions, List<string>>> ShowHostRoomPopup(string project, string lesson, List<string> users)
        {
            var popups = new List<EntryPointHostRoomPopup>();

            foreach (var view in _activeViews)
            {
                popups.Add(view.GetHostRoomPopup());
            }

            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                var popup = popups[i];
                popup.SetTitle("Launch Multiplayer Lesson");
                popup.WindowWidth = 860;
                popup.WindowHeight = 740;
                // The header is the project name plus the lesson file name without directory or
                // extension. For example, project "Demo" and a lesson path ending in "intro.json"
                // give "Demo: intro".
                popup.HeaderText = project + ": " + Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lesson));
                popup.SetUsers(users);
                popup.Show();
                tasks.Add(popup.SelectedActionChosenSubject.AsTask());
            }

            var firstTask = await Task.WhenAny(tasks);

            var ret = EntryPointHostRoomPopup.SelectedActions.Cancel;
            // Filled only from the winning popup; when nothing matches it stays empty and the
            // action stays Cancel.
            var selectedUsers = new List<string>();
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(firstTask, tasks[i]))
                {
                    ret = popups[i].SelectedAction;
                    // AddRange moves the winner's selection into the list created above, so the
                    // caller gets a list owned by this method.
                    selectedUsers.AddRange(popups[i].GetSelectedUsers());
                }

                popups[i].Close(waitForAnimation: true);
            }

            return UniRx.Tuple.Create(ret, selectedUsers);
        }

        /// <summary>
        /// Passes host and isHost through to every view's multiplayer entry popup, then uses the
        /// shared first-answer helper.
        /// </summary>
        public async Task<EntryPointPopupBase.SelectedActions> ShowMultiplayerPopup(string host, string project, List<string> availableLanguages, bool isHost)
        {
            var popups = new List<EntryPointPopupBase>();

            foreach (var view in _activeViews)
            {
                popups.Add(view.GetMultiplayerEntryPopup(host, project, availableLanguages, isHost));
            }

            return await DisplayEntryPointPopups(popups);
        }

        /// <summary>
        /// Returns one download popup per view without showing them. Showing, waiting on and
        /// closing them is left to the caller.
        /// </summary>
        public List<ProjectDownloadPopup> GetProjectDownloadPopups()
        {
            var popups = new List<ProjectDownloadPopup>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetProjectDownloadPopup());
            }
            return popups;
        }

        /// <summary>
        /// Same as GetProjectDownloadPopups, but for installer downloads; the list order matches
        /// _activeViews.
        /// </summary>
        public List<InstallerDownloadPopup> GetInstallerDownloadPopups()
        {
            var popups = new List<InstallerDownloadPopup>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetInstallerDownloadPopup());
            }
            return popups;
        }

        /// <summary>
        /// Returns one QR scanner popup per view, unshown, in view order.
        /// </summary>
        public List<QrScannerPopup> GetQrScannerPopups()
        {
            var popups = new List<QrScannerPopup>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetQrScannerPopup());
            }
            return popups;
        }

        /// <summary>
        /// Each popup is shown inside the building loop. The selection tasks are collected
        /// afterwards in the same order, so index i still pairs popup and task.
        /// </summary>
        public async Task<ProjectPromptOneButtonPopup.SelectedActions> GetChoiceAsync(string title, string message,
        string projectName, string buttonText)
        {
            var popups = new List<ProjectPromptOneButtonPopup>();
            foreach (var view in _activeViews)
            {
                var popup = view.GetProjectPromptOneButtonPopup();
                popup.WindowWidth = 660;
                popup.WindowHeight = 340;
                popup.SetTitle(title);
                popup.StatusText = message;
                popup.ProjectText = projectName;
                popup.MiddleButtonLabel = buttonText;
                popup.Show();
                popups.Add(popup);
            }

            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                tasks.Add(popups[i].SelectedActionChosenSubject.AsTask());
            }

            var finishedTask = await Task.WhenAny(tasks);

            // Cancel is returned only when no index matches the winning task.
            var ret = ProjectPromptOneButtonPopup.SelectedActions.Cancel;
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(finishedTask, tasks[i]))
                {
                    ret = popups[i].SelectedAction;
                }

                popups[i].Close(waitForAnimation: true);
            }
            return ret;
        }

        /// <summary>
        /// Follows the same flow as the one-button project prompt; only the left and right labels
        /// differ.
        /// </summary>
        public async Task<ProjectPromptTwoButtonPopup.SelectedActions> GetChoiceAsync(string title, string message,
        string projectName, string leftButtonText,string rightButtonText)
        {
            var popups = new List<ProjectPromptTwoButtonPopup>();
            foreach (var view in _activeViews)
            {
                var popup = view.GetProjectPromptTwoButtonPopup();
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

            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                tasks.Add(popups[i].SelectedActionChosenSubject.AsTask());
            }

            var finishedTask = await Task.WhenAny(tasks);

            var ret = ProjectPromptTwoButtonPopup.SelectedActions.Cancel;
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(finishedTask, tasks[i]))
                {
                    ret = popups[i].SelectedAction;
                }

                popups[i].Close(waitForAnimation: true);
            }
            return ret;
        }

        /// <summary>
        /// Follows the same flow as the other project prompts, with left, center and right labels.
        /// </summary>
        public async Task<ProjectPromptThreeButtonPopup.SelectedActions> GetChoiceAsync(string title, string message,
        string projectName, string leftButtonText, string centerButtonText, string rightButtonText)
        {
            var popups = new List<ProjectPromptThreeButtonPopup>();
            foreach (var view in _activeViews)
            {
                var popup = view.GetProjectPromptThreeButtonPopup();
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

            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                tasks.Add(popups[i].SelectedActionChosenSubject.AsTask());
            }

            var finishedTask = await Task.WhenAny(tasks);

            var ret = ProjectPromptThreeButtonPopup.SelectedActions.Cancel;
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(finishedTask, tasks[i]))
                {
                    ret = popups[i].SelectedAction;
                }

                popups[i].Close(waitForAnimation: true);
            }
            return ret;
        }

        /// <summary>
        /// Always uses the "Warning!" title and completes when the one-button helper returns, which
        /// happens after the first view's button is clicked.
        /// </summary>
        public async Task ShowWarningPopup(string message, string okButtonText, CancellationToken token)
        {
            await ShowPopupOneButton("Warning!", message, okButtonText, token);
        }

        /// <summary>
        /// Chooses wording by platform: on mobile the action is a return to the home screen,
        /// elsewhere it is an exit. Either way the answer is true when the one-button helper
        /// reports choice 0.
        /// </summary>
        public async Task<bool> ShowExitPopup(CancellationToken token)
        {
            // This is only an initial value; both branches overwrite it before the comparison.
            int choice = -1;
            if(UnityPlatformHelper.IsMobile)
            {
                choice = await ShowPopupOneButton("Return to Home Screen", "Are you sure you want to return to the home screen?", "Return", token);
            }
            else
            {
                choice = await ShowPopupOneButton("Exit", "Are you sure you want to exit?", "Exit", token);
            }

            return choice == 0;
        }

        /// <summary>
        /// The title depends on versionRequired. The result is true only when the first popup to
        /// answer chose Update; any other action, or no matching index, yields false.
        /// </summary>
        public async Task<bool> ShowUpdatePopup(bool versionRequired, string message, string currentVersion,
            string updatedVersion)
        {
            var popups = new List<VersionPopup>();
            foreach (var view in _activeViews)
            {
                var popup = view.GetUpdatePopup();
                popup.WindowWidth = 640;
                popup.WindowHeight = 400;
                if (versionRequired)
                {
                    popup.SetTitle("New version required");
                }
                else
                {
                    popup.SetTitle("New version");
                }
                popup.Message = message;
                popup.CurrentVersion = currentVersion;
                popup.AvailableVersion = updatedVersion;
                popup.Show();
                popups.Add(popup);
            }

            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                tasks.Add(popups[i].SelectedActionChosenSubject.AsTask());
            }

            var finishedTask = await Task.WhenAny(tasks);

            // This fallback is not Update, so an unmatched winner makes the method return false.
            var ret = VersionPopup.SelectedActions.Cancel;
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(finishedTask, tasks[i]))
                {
                    ret = popups[i].SelectedAction;
                }

                popups[i].Close(waitForAnimation: true);
            }
            return ret == VersionPopup.SelectedActions.Update;
        }

        /// <summary>
        /// Loads the "PrivacyPolicy" text asset once and gives the same asset to every view's
        /// popup.
        /// </summary>
        public async Task ShowPrivacyPolicyPopup()
        {
            var text = Resources.Load<TextAsset>("PrivacyPolicy");

            var popups = new List<PrivacyPolicyPopup>();
            var tasks = new List<Task<Unit>>();

            foreach (var view in _activeViews)
            {
                var popup = view.GetPrivacyPolicyPopup();
                popup.SetTitle("Privacy Policy");
                popup.WindowWidth = 1200;
                popup.WindowHeight = 800;
                popup.CloseOnBlockedClick = false;
                popup.ShowLoadingPanel = false;
                popup.SetText(text);
                popup.Show();

                popups.Add(popup);
                // This popup waits on its close stream rather than a selection, so the first view
                // whose popup closes ends the wait for all.
                tasks.Add(popup.ClosedStream.AsTask());
            }
            await Task.WhenAny(tasks);

            // Every popup is closed, including the one whose close ended the wait, so the other
            // views do not keep the text open.
            foreach (var popup in popups)
            {
                popup.Close(waitForAnimation: true);
            }

            return;
        }

        /// <summary>
        /// Waits for the first popup to close and reports that popup's IsValidated flag. If no
        /// index matches, the result is false.
        /// </summary>
        public async Task<bool> ShowAccountValidationPopup(string email)
        {
            var popups = new List<AccountValidationPopup>();

            foreach (var view in _activeViews)
            {
                var popup = view.GetAccountValidationPopup();
                popup.WindowWidth = 820;
                popup.WindowHeight = 500;
                popup.CloseOnBlockedClick = false;
                popup.SetTitle("Validate account");
                popup.Email = email;
                popup.Show();

                popups.Add(popup);
            }

            // ToList runs the AsTask calls once and keeps those task objects. Enumerating a lazy
            // Select again would call AsTask again, and the reference comparison below could then
            // fail to match.
            var tasks = popups.Select(x => x.ClosedStream.AsTask()).ToList();

            var finishedTask = await Task.WhenAny(tasks);

            var isValidated = false;
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(finishedTask, tasks[i]))
                {
                    isValidated = popups[i].IsValidated;
                }
                popups[i].Close(waitForAnimation: true);
            }
            return isValidated;
        }

        /// <summary>
        /// Returns the Message carried by the first popup's result stream, or an empty string when
        /// no index matches.
        /// </summary>
        public async Task<string> ShowAccountDeletionPopup()
        {
            var popups = new List<AccountDeletionPopup>();

            foreach (var view in _activeViews)
            {
                var popup = view.GetAccountDeletionPopup();
                popup.SetTitle("Account Deletion Request");
                popup.SetMessageText("Are you sure you want to send the deletion request? You will receive an email to confirm the account deletion and all of its associated content");
                popup.SetConfirmButtonText("Delete");
                popup.WindowWidth = 880;
                popup.WindowHeight = 360;
                popup.CloseOnBlockedClick = false;
                popup.Show();

                popups.Add(popup);
            }

            // As in ShowAccountValidationPopup, the tasks are stored once so that later reference
            // comparison against the WhenAny result can succeed.
            var tasks = popups.Select(x => x.ResultStream.AsTask()).ToList();

            var finishedTask = await Task.WhenAny(tasks);

            var result = String.Empty;
            for (int i = 0; i < popups.Count; i++)
            {
                if (ReferenceEquals(finishedTask, tasks[i]))
                {
                    // This task is the one WhenAny reported complete, so reading Result here does
                    // not block.
                    result = tasks[i].Result.Message;
                }
                popups[i].Close(waitForAnimation: true);
            }
            return result;
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the first, second or third button. A click on any view closes
        /// every view's copy through continuations, while the method itself waits only on the first
        /// view's buttons.
        /// </summary>
        public async Task<int> ShowPopupThreeButtons(string title, string message, string choice1, string choice2, string choice3,
            CancellationToken token)
        {
            var popups = new List<PopupThreeButtons>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetPopupThreeButtonsPopup());
            }

            for (int i = 0; i < popups.Count; i++)
            {
                popups[i].SetTitle(title);
                popups[i].ShowMessageMode(message);
                popups[i].GetButton(PopupThreeButtons.ButtonId.First).Label = choice1;
                popups[i].GetButton(PopupThreeButtons.ButtonId.Second).Label = choice2;
                popups[i].GetButton(PopupThreeButtons.ButtonId.Third).Label = choice3;

                popups[i].Show();

                // Each continuation closes all popups in the list, not only this view's, so one
                // click clears the dialog everywhere.
                popups[i].GetButton(PopupThreeButtons.ButtonId.First).ClickedStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });

                popups[i].GetButton(PopupThreeButtons.ButtonId.Second).ClickedStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });

                popups[i].GetButton(PopupThreeButtons.ButtonId.Third).ClickedStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });
            }

            // The awaited tasks come only from the first view's buttons, so the returned index
            // reflects a click observed on that view.
            await Task.WhenAny(popups[0].GetButton(PopupThreeButtons.ButtonId.First).ClickedStream.AsTask(),
                popups[0].GetButton(PopupThreeButtons.ButtonId.Second).ClickedStream.AsTask(),
                popups[0].GetButton(PopupThreeButtons.ButtonId.Third).ClickedStream.AsTask());


            // Buttons are checked in the order First, then Second, and anything else yields 2. For
            // example, if the First check is not complete but the Second is, the result is 1.
            if (popups.Count > 0 && popups[0].GetButton(PopupThreeButtons.ButtonId.First).ClickedStream.AsTask().IsCompleted)
                return 0;
            else if (popups.Count > 0 && popups[0].GetButton(PopupThreeButtons.ButtonId.Second).ClickedStream.AsTask().IsCompleted)
                return 1;
            else
                return 2;
        }

        /// <summary>
        /// Uses the same flow as ShowPopupThreeButtons with two buttons. It returns 0 when the
        /// first view's First button is seen complete, otherwise 1.
        /// </summary>
        public async Task<int> ShowPopupTwoButtons(string title, string message, string choice1, string choice2,
            CancellationToken token)
        {
            var popups = new List<PopupTwoButtons>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetPopupTwoButtonsPopup());
            }

            for (int i = 0; i < popups.Count; i++)
            {
                popups[i].SetTitle(title);
                popups[i].ShowMessageMode(message);
                popups[i].GetButton(PopupTwoButtons.ButtonId.First).Label = choice1;
                popups[i].GetButton(PopupTwoButtons.ButtonId.Second).Label = choice2;

                popups[i].Show();

                // A click on either button of any view closes every view's copy.
                popups[i].GetButton(PopupTwoButtons.ButtonId.First).ClickedStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });
                popups[i].GetButton(PopupTwoButtons.ButtonId.Second).ClickedStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });
            }

            await Task.WhenAny(popups[0].GetButton(PopupTwoButtons.ButtonId.First).ClickedStream.AsTask(),
                popups[0].GetButton(PopupTwoButtons.ButtonId.Second).ClickedStream.AsTask());


            if (popups.Count > 0 && popups[0].GetButton(PopupTwoButtons.ButtonId.First).ClickedStream.AsTask().IsCompleted)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// A button click on any view closes all copies, while a background click closes only that
        /// view's popup. The method waits for the first view's button and then returns 0.
        /// </summary>
        public async Task<int> ShowPopupOneButton(string title, string message, string okButtonText, CancellationToken token)
        {
            var popups = new List<PopupOneButton>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetPopupOneButtonPopup());
            }

            for (int i = 0; i < popups.Count; i++)
            {
                popups[i].SetTitle(title);
                popups[i].SetMessage(message);
                popups[i].Label = okButtonText;

                popups[i].Show();

                popups[i].ClickedStream.AsTask().ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });
                // Copied into a local because the for-loop variable i is shared across iterations;
                // a lambda reading popups[i] would see i after the loop had finished.
                var popup = popups[i];
                var backgroundClickTask =  popups[i].BackgroundClickedStream.AsTask();
                backgroundClickTask.ContinueWith(task =>
                    {
                        popup.Close();
                    });
            }

            // A background click does not complete this wait; only a button click on the first
            // view's popup does.
            await popups[0].ClickedStream.AsTask();

            return 0;
        }

        /// <summary>
        /// Same as the overload below with the button label fixed to "OK".
        /// </summary>
        public Task DisplayMessageAsync(string title, string message, CancellationToken token)
        {
            return ShowPopupOneButton(title, message, "OK", token);
        }

        public Task DisplayMessageAsync(string title, string message, string okText, CancellationToken token)
        {
            return ShowPopupOneButton(title, message, okText, token);
        }

        /// <summary>
        /// Dispatches on the number of labels: 1, 2 or 3 go to the one-, two- or three-button
        /// helpers, and any other count, zero included, throws. For example, ("Yes", "No") returns
        /// 0 when Yes is clicked.
        /// </summary>
        public Task<int> GetChoiceAsync(string title, string message, CancellationToken token, params string[] choices)
        {
            switch (choices.Length)
            {
                case 1:
                    return ShowPopupOneButton(title, message, choices[0], token);
                case 2:
                    return ShowPopupTwoButtons(title, message, choices[0], choices[1], token);
                case 3:
                    return ShowPopupThreeButtons(title, message, choices[0], choices[1], choices[2], token);
                default:
                    throw Assert.CreateException();
            }
        }

        /// <summary>
        /// Forwards the two labels in order, so a result of 0 means choice0 and 1 means choice1.
        /// </summary>
        public Task<int> GetChoiceAsync(string title, string message, int confirmChoice, int cancelChoice, string choice0, string choice1, CancellationToken token)
        {
            return ShowPopupTwoButtons(title, message, choice0, choice1, token);
        }

        /// <summary>
        /// Forwards the three labels in order, so the result 0, 1 or 2 follows choice0, choice1 and
        /// choice2.
        /// </summary>
        public Task<int> GetChoiceAsync(string title, string message, int confirmChoice, int cancelChoice, string choice0,
            string choice1, string choice2, CancellationToken token)
        {
            return ShowPopupThreeButtons(title, message, choice0, choice1, choice2, token);
        }

        /// <summary>
        /// Shows one input popup per view. OK or Cancel on any view closes all of them, and the
        /// method waits on the first view's OK and Cancel streams.
        /// </summary>
        async public Task<string> PromptForInputAsync(string title, string placeholderText, string okButtonText,
        string cancelButtonText, CancellationToken token)
        {
            var popups = new List<PopupInput>();
            foreach (var view in _activeViews)
            {
                popups.Add(view.GetInputPopup());
            }

            for (int i = 0; i < popups.Count; i++)
            {
                popups[i].SetTitle(title);
                popups[i].PlaceholderText = placeholderText;
                popups[i].OkButtonText = okButtonText;
                popups[i].CancelButtonText = cancelButtonText;
                popups[i].Show();
                popups[i].ClickedOkStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });
                popups[i].ClickedCancelStream.AsTask()
                    .ContinueWith(task =>
                    {
                        for (int j = 0; j < popups.Count; j++)
                        {
                            popups[j].Close();
                        }
                    });
            }

            await Task.WhenAny(popups[0].ClickedOkStream.AsTask(),
                popups[0].ClickedCancelStream.AsTask());

            // Stays empty unless the OK check on the first view reports complete, in which case
            // that view's StringToValidate is returned.
            var ret = string.Empty;
            if (popups.Count > 0 && popups[0].ClickedOkStream.AsTask().IsCompleted)
                ret = popups[0].StringToValidate;
            return ret;
        }

        /// <summary>
        /// Helper behind the singleplayer and multiplayer entry popups. It shows each popup, waits
        /// for the first selection, takes that popup's action (Cancel if none matches) and closes
        /// all of them.
        /// </summary>
        async Task<EntryPointPopupBase.SelectedActions> DisplayEntryPointPopups(List<EntryPointPopupBase> popups)
        {
            var tasks = new List<Task<Unit>>();
            for (int i = 0; i < popups.Count; i++)
            {
                popups[i].Show();
                tasks.Add(popups[i].SelectedActionChosenSubject.AsTask());
            }

            var firstTask = await Task.WhenAny(tasks);

            var ret = EntryPointPopupBase.SelectedActions.Cancel;
            for (int i = 0; i < popups.Count; i++)
            {
                // The reference comparison works because tasks[i] holds the exact object passed to
                // WhenAny for popups[i].
                if (ReferenceEquals(firstTask, tasks[i]))
                {
                    ret = popups[i].SelectedAction;
                }

                popups[i].Close(waitForAnimation: true);
            }
            return ret;
        }
    }
}
