/*
 * Shows modal popups for launching single-player and multiplayer lessons, multiplayer prompts,
 * project choices and version updates. Each method follows the same path: it creates a new popup
 * from the matching injected factory, sets its size, title and texts, and shows it. It then awaits
 * the popup's SelectedActionChosenSubject, closes the popup and returns its SelectedAction. No
 * popup is stored between calls. A caller therefore gets one independent window per call and
 * receives the choice only after the user has acted.
 */
using System;
using System.Threading.Tasks;
using UniRx;
using ModestTree.Mellevo;
using System.Collections.Generic;
using Galmelia.Frontend;
using System.IO;
using Galmelia.Mellevo;
using Galmelia.ModestGui;

namespace ModestTree.Frontend
{
    public class EntryPointPopupHelper
    {
        /// <summary>
        /// Each factory builds exactly one popup kind and is used only by the method that shows
        /// that kind.
        /// </summary>
        private readonly EntryPointSingleplayerPopup.Factory _entryPointSingleplayerPopupFactory;
        private readonly EntryPointMultiplayerPopup.Factory _entryPointMultiplayerPopupFactory;
        private readonly EntryPointHostRoomPopup.Factory _entryPointHostRoomPopupFactory;
        private readonly MultiplayerPromptPopup.Factory _multiplayerPromptPopupFactory;
        private readonly ProjectPromptTwoButtonPopup.Factory _projectPromptTwoButtonPopupFactory;
        private readonly ProjectPromptThreeButtonPopup.Factory _projectPromptThreeButtonPopupFactory;
        private readonly VersionPopup.Factory _versionPopupFactory;
        private readonly ModestTree.Util.AsyncProcessor _asyncProcessor;

        public EntryPointPopupHelper(
            EntryPointSingleplayerPopup.Factory entryPointSingleplayerPopupFactory,
            EntryPointMultiplayerPopup.Factory entryPointMultiplayerPopupFactory,
            EntryPointHostRoomPopup.Factory entryPointHostRoomPopupFactory,
            MultiplayerPromptPopup.Factory multiplayerPromptPopupFactory,
            ProjectPromptTwoButtonPopup.Factory projectPromptTwoButtonPopupFactory,
            ProjectPromptThreeButtonPopup.Factory projectPromptThreeButtonPopupFactory,
            VersionPopup.Factory versionPopupFactory,
            ModestTree.Util.AsyncProcessor asyncProcessor)
        {
            _entryPointSingleplayerPopupFactory = entryPointSingleplayerPopupFactory;
            _entryPointMultiplayerPopupFactory = entryPointMultiplayerPopupFactory;
            _entryPointHostRoomPopupFactory = entryPointHostRoomPopupFactory;
            _multiplayerPromptPopupFactory = multiplayerPromptPopupFactory;
            _projectPromptTwoButtonPopupFactory = projectPromptTwoButtonPopupFactory;
            _projectPromptThreeButtonPopupFactory = projectPromptThreeButtonPopupFactory;
            _versionPopupFactory = versionPopupFactory;
            _asyncProcessor = asyncProcessor;
        }

        public async Task<LaunchPopupBase.SelectedActions> ShowSingleplayerPopup(string project, string lesson)
        {
            // A fresh popup is created on every call, so two overlapping calls produce two
            // separate windows and two separate results.
            var popup = this._entryPointSingleplayerPopupFactory.Create();

            // The scene's editor flag selects between the editing and launching wording for both
            // the title and the launch button.
            bool isEditor = ProductSceneSettings.GetSceneSettings().IsEditor;

            popup.SetTitle(isEditor ? "Edit Lesson" : "Launch Single Player Lesson");
            popup.WindowWidth = 800;
            popup.WindowHeight = 300;

            popup.LaunchButtonText = isEditor ? "Edit" : "Launch";
            popup.TopText = project;
            // Only the lesson's file name without directory or extension is shown; for example, a
            // lesson path ending in "Intro.lesson" displays "Intro".
            popup.BottomText = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lesson));

            popup.Show();

            // Execution suspends here until the popup's selection subject lets the await finish,
            // so nothing below runs while the popup is open.
            await popup.SelectedActionChosenSubject;

            // The popup is closed before returning, but SelectedAction is still read from the
            // closed popup instance afterwards.
            popup.Close(true);

            return popup.SelectedAction;
        }

        public async Task<LaunchPopupBase.SelectedActions> ShowMultiplayerPopup(string host, string project, bool isHost)
        {
            var popup = this._entryPointMultiplayerPopupFactory.Create();

            popup.SetTitle("Join Room");
            popup.WindowWidth = 800;
            popup.WindowHeight = 300;

            popup.TopText = host;
            popup.BottomText = project;
            popup.IsHost = isHost;
            // The same popup serves both roles: a host's dismiss button is labelled to close the
            // room, and a guest's is labelled to decline the invite.
            popup.DeclineInviteText = isHost ? "Close Room" : "Decline Invite";

            popup.Show();

            await popup.SelectedActionChosenSubject;

            popup.Close(true);

            return popup.SelectedAction;
        }

        /// <summary>
        /// Returns both the chosen action and the list of users ticked in the popup, paired in a
        /// Tuple.
        /// </summary>
        public async Task<Tuple<LaunchPopupBase.SelectedActions, List<string>>> ShowHostRoomPopup(string project, string lesson, List<string> users)
        {
            var popup = this._entryPointHostRoomPopupFactory.Create();

            popup.SetTitle("Launch Multiplayer Lesson");
            popup.WindowWidth = 800;
            popup.WindowHeight = 800;

            popup.LaunchButtonText = "Launch";
            popup.TopText = project;
            popup.BottomText = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lesson));

            popup.Show();
            // The user list is handed over after Show, so the popup is already displayed when its
            // entries are filled.
            popup.SetUsers(users);

            await popup.SelectedActionChosenSubject;

            // Both values are captured before Close, unlike most other methods here, which read
            // the action only after closing.
            var results = Tuple.Create(popup.SelectedAction, popup.GetSelectedUsers());
            popup.Close(true);

            return results;
        }

        public async Task<MultiplayerPromptPopup.SelectedActions> ShowMultiplayerPrompt()
        {
            var popup = this._multiplayerPromptPopupFactory.Create();

            popup.WindowWidth = 1100;
            popup.WindowHeight = 570;
            // CloseOnBlockedClick is set only for this prompt and none of the other popups in this
            // class.
            popup.CloseOnBlockedClick = true;

            popup.Show();

            await popup.SelectedActionChosenSubject;

            var results = popup.SelectedAction;
            popup.Close(true);

            return results;
        }

        /// <summary>
        /// This overload and the next differ only in whether a centre button label is given, which
        /// picks the two-button or three-button popup.
        /// </summary>
        public async Task<ProjectPromptTwoButtonPopup.SelectedActions> GetChoiceAsync(string title, string message, string projectName, string leftButtonText, string rightButtonText)
        {
            var popup = this._projectPromptTwoButtonPopupFactory.Create();

            popup.WindowWidth = 660;
            popup.WindowHeight = 340;
            popup.SetTitle(title);
            popup.StatusText = message;
            popup.ProjectText = projectName;
            popup.LeftButtonLabel = leftButtonText;
            popup.RightButtonLabel = rightButtonText;

            popup.Show();

            await popup.SelectedActionChosenSubject;

            popup.Close(true);

            return popup.SelectedAction;
        }

        /// <summary>
        /// Uses the same 660 by 340 size as the two-button variant, adding only the centre label.
        /// </summary>
        public async Task<ProjectPromptThreeButtonPopup.SelectedActions> GetChoiceAsync(string title, string message, string projectName, string leftButtonText, string centerButtonText, string rightButtonText)
        {
            var popup = this._projectPromptThreeButtonPopupFactory.Create();

            popup.WindowWidth = 660;
            popup.WindowHeight = 340;
            popup.SetTitle(title);
            popup.StatusText = message;
            popup.ProjectText = projectName;
            popup.LeftButtonLabel = leftButtonText;
            popup.CenterButtonLabel = centerButtonText;
            popup.RightButtonLabel = rightButtonText;

            popup.Show();

            await popup.SelectedActionChosenSubject;

            popup.Close(true);

            return popup.SelectedAction;
        }

        public async Task<bool> ShowUpdatePopup(string message, string currentVersion, string updatedVersion)
        {
            var popup = this._versionPopupFactory.Create();

            popup.WindowWidth = 640;
            popup.WindowHeight = 400;
            popup.SetTitle("New version");
            popup.Message = message;
            popup.CurrentVersion = currentVersion;
            popup.AvailableVersion = updatedVersion;

            popup.Show();

            await popup.SelectedActionChosenSubject;

            popup.Close(true);

            // The result is true only when the left button was chosen; any other selected action
            // yields false.
            return popup.SelectedAction == VersionPopup.SelectedActions.Left;
        }
    }
}
