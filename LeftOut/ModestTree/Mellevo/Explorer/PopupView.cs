/*
 * Builds popups from injected factories, one Zenject factory per popup type plus a
 * PopupController. Each Get method calls Create on one factory and returns the result. Initialize
 * registers this view with the controller, and Dispose unregisters it before the base disposal
 * runs, so the controller can reach the view only between those two calls. Three getters also set
 * window size, title and text from their arguments. The rest return the popup exactly as the
 * factory made it and leave all setup to the caller.
 */
using System.Collections.Generic;
using System.IO;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PopupView
        : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Each Get method below uses exactly one of these factories, and no factory is shared
        /// between two getters.
        /// </summary>
        readonly EntryPointSingleplayerPopup.Factory _entryPointSingleplayerPopupFactory;
        readonly EntryPointMultiplayerPopup.Factory _entryPointMultiplayerPopupFactory;
        readonly EntryPointHostRoomPopup.Factory _entryPointHostRoomPopupFactory;
        readonly MultiplayerPromptPopup.Factory _multiplayerPromptPopupFactory;
        readonly ProjectDownloadPopup.Factory _projectDownloadPopupFactory;
        readonly InstallerDownloadPopup.Factory _installerDownloadPopupFactory;
        readonly ProjectPromptThreeButtonPopup.Factory _projectPromptThreeButtonPopupFactory;
        readonly ProjectPromptTwoButtonPopup.Factory _projectPromptTwoButtonPopupFactory;
        readonly ProjectPromptOneButtonPopup.Factory _projectPromptOneButtonPopupFactory;
        readonly AccountValidationPopup.Factory _accountValidationPopupFactory;
        readonly AccountDeletionPopup.Factory _accountDeletionPopupFactory;
        readonly PrivacyPolicyPopup.Factory _privacyPolicyPopupFactory;
        readonly PopupThreeButtons.Factory _threeButtonPopupFactory;
        readonly PopupTwoButtons.Factory _twoButtonPopupFactory;
        readonly PopupOneButton.Factory _oneButtonPopupFactory;
        readonly QrScannerPopup.Factory _qrScannerPopupFactory;
        readonly VersionPopup.Factory _versionPopupFactory;
        /// <summary>
        /// The same controller instance receives both RegisterView and UnregisterView for this
        /// view.
        /// </summary>
        readonly PopupController _controller;

        public PopupView(
            EntryPointSingleplayerPopup.Factory entryPointSingleplayerPopupFactory,
            EntryPointMultiplayerPopup.Factory entryPointMultiplayerPopupFactory,
            EntryPointHostRoomPopup.Factory entryPointHostRoomPopupFactory,
            MultiplayerPromptPopup.Factory multiplayerPromptPopupFactory,
            ProjectDownloadPopup.Factory projectDownloadPopupFactory,
            InstallerDownloadPopup.Factory installerDownloadPopupFactory,
            ProjectPromptThreeButtonPopup.Factory projectPromptThreeButtonPopupFactory,
            ProjectPromptTwoButtonPopup.Factory projectPromptTwoButtonPopupFactory,
            ProjectPromptOneButtonPopup.Factory projectPromptOneButtonPopupFactory,
            AccountValidationPopup.Factory accountValidationPopupFactory,
            AccountDeletionPopup.Factory accountDeletionPopupFactory,
            PrivacyPolicyPopup.Factory privacyPolicyPopupFactory,
            PopupThreeButtons.Factory threeButtonPopupFactory,
            PopupTwoButtons.Factory twoButtonPopupFactory,
            PopupOneButton.Factory oneButtonPopupFactory,
            QrScannerPopup.Factory qrScannerPopupFactory,
            VersionPopup.Factory versionPopupFactory,
            PopupController controller)
        {
            _entryPointSingleplayerPopupFactory = entryPointSingleplayerPopupFactory;
            _entryPointMultiplayerPopupFactory = entryPointMultiplayerPopupFactory;
            _entryPointHostRoomPopupFactory = entryPointHostRoomPopupFactory;
            _multiplayerPromptPopupFactory = multiplayerPromptPopupFactory;
            _projectDownloadPopupFactory = projectDownloadPopupFactory;
            _installerDownloadPopupFactory = installerDownloadPopupFactory;
            _projectPromptThreeButtonPopupFactory = projectPromptThreeButtonPopupFactory;
            _projectPromptTwoButtonPopupFactory = projectPromptTwoButtonPopupFactory;
            _projectPromptOneButtonPopupFactory = projectPromptOneButtonPopupFactory;
            _accountValidationPopupFactory = accountValidationPopupFactory;
            _accountDeletionPopupFactory = accountDeletionPopupFactory;
            _privacyPolicyPopupFactory = privacyPolicyPopupFactory;
            _threeButtonPopupFactory = threeButtonPopupFactory;
            _twoButtonPopupFactory = twoButtonPopupFactory;
            _oneButtonPopupFactory = oneButtonPopupFactory;
            _qrScannerPopupFactory = qrScannerPopupFactory;
            _versionPopupFactory = versionPopupFactory;
            _controller = controller;
        }

        /// <summary>
        /// Zenject calls this after injection because the class implements IInitializable; it is
        /// the point where the controller learns of the view.
        /// </summary>
        public void Initialize()
        {
            _controller.RegisterView(this);
        }

        /// <summary>
        /// Unregistering comes before the base disposal, so the controller drops the view while the
        /// view is still intact.
        /// </summary>
        public override void Dispose()
        {
            _controller.UnregisterView(this);

            base.Dispose();
        }

        /// <summary>
        /// Builds the single-player entry popup at 800x370 with the project name on top. The lesson
        /// path is normalized and then reduced by Path.GetFileNameWithoutExtension to its last
        /// segment without extension, so "Lessons/Intro.xml" shows as "Intro". The language list
        /// goes straight to the factory.
        /// </summary>
        public EntryPointSingleplayerPopup GetSingleplayerEntryPopup(string project, string lesson, List<string> availableLanguages)
        {
            var popup = _entryPointSingleplayerPopupFactory.Create(availableLanguages);
            popup.WindowWidth = 800;
            popup.WindowHeight = 370;
            popup.TopText = project;
            popup.BottomText = Path.GetFileNameWithoutExtension(lesson.NormalizePath());
            return popup;
        }

        /// <summary>
        /// The mode-selection popup is larger than the entry popups, at 1000x670. Its header joins
        /// project and lesson file name, so "Demo" and "Lessons/Intro.xml" give "Demo: Intro".
        /// Among the popups this class configures, only this one sets CloseOnBlockedClick.
        /// </summary>
        public MultiplayerPromptPopup GetMultiplayerPromptPopup(string project, string lesson, List<string> availableLanguages)
        {
            var popup = _multiplayerPromptPopupFactory.Create(availableLanguages);
            popup.SetTitle("Select Mode");
            popup.HeaderText = project + ": " + Path.GetFileNameWithoutExtension(lesson.NormalizePath());
            popup.WindowWidth = 1000;
            popup.WindowHeight = 670;
            popup.CloseOnBlockedClick = true;
            return popup;
        }

        /// <summary>
        /// isHost both sets IsHost and picks the cancel label: "Close Room" for the host and
        /// "Decline Invite" for a guest. TopText shows the host and BottomText the project.
        /// </summary>
        public EntryPointMultiplayerPopup GetMultiplayerEntryPopup(string host, string project, List<string> availableLanguages, bool isHost)
        {
            var popup = _entryPointMultiplayerPopupFactory.Create(availableLanguages);
            popup.SetTitle("Join Room");
            popup.WindowWidth = 800;
            popup.WindowHeight = 370;
            popup.TopText = host;
            popup.BottomText = project;
            popup.IsHost = isHost;
            popup.CancelButtonText = isHost ? "Close Room" : "Decline Invite";
            return popup;
        }

        /// <summary>
        /// This getter and all the ones after it pass no arguments to their factories and set
        /// nothing afterwards. Title, size and content are left to the caller or to the popup's own
        /// code.
        /// </summary>
        public ProjectDownloadPopup GetProjectDownloadPopup()
        {
            return _projectDownloadPopupFactory.Create();
        }

        public InstallerDownloadPopup GetInstallerDownloadPopup()
        {
            return _installerDownloadPopupFactory.Create();
        }

        public QrScannerPopup GetQrScannerPopup()
        {
            return _qrScannerPopupFactory.Create();
        }

        public EntryPointHostRoomPopup GetHostRoomPopup()
        {
            return _entryPointHostRoomPopupFactory.Create();
        }

        public ProjectPromptOneButtonPopup GetProjectPromptOneButtonPopup()
        {
            return _projectPromptOneButtonPopupFactory.Create();
        }

        public ProjectPromptTwoButtonPopup GetProjectPromptTwoButtonPopup()
        {
            return _projectPromptTwoButtonPopupFactory.Create();
        }

        public ProjectPromptThreeButtonPopup GetProjectPromptThreeButtonPopup()
        {
            return _projectPromptThreeButtonPopupFactory.Create();
        }

        public PopupThreeButtons GetThreeButtonPopup()
        {
            return _threeButtonPopupFactory.Create();
        }

        public PopupTwoButtons GetTwoButtonPopup()
        {
            return _twoButtonPopupFactory.Create();
        }

        public PopupOneButton GetOneButtonPopup()
        {
            return _oneButtonPopupFactory.Create();
        }

        public VersionPopup GetUpdatePopup()
        {
            return _versionPopupFactory.Create();
        }

        public PrivacyPolicyPopup GetPrivacyPolicyPopup()
        {
            return _privacyPolicyPopupFactory.Create();
        }

        public AccountValidationPopup GetAccountValidationPopup()
        {
            return _accountValidationPopupFactory.Create();
        }

        public AccountDeletionPopup GetAccountDeletionPopup()
        {
            return _accountDeletionPopupFactory.Create();
        }
    }
}
