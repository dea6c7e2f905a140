/*
 * Supplies the explorer's popups: each Get method makes a new popup from its Zenject factory and,
 * for the entry and mode popups, sets a fixed window size and the header texts before returning
 * it. Nothing here keeps the popups it creates. The view registers with PopupController in
 * Initialize, which Zenject calls through IInitializable once injection is done, and unregisters
 * in Dispose. CommonPopupHandler is injected and only passed through.
 */
using ModestTree;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Util;
using Zenject;
using System.IO;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Registration happens in Initialize rather than the constructor, so the controller only sees
    /// this view after Zenject has finished building it.
    /// </summary>
    public class PopupView : DisposableCollectorBase, IInitializable
    {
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
        readonly QrScannerPopup.Factory _qrScannerPopupFactory;
        readonly VersionPopup.Factory _versionPopupFactory;

        /// <summary>
        /// Injected and exposed unchanged through the property below; this class does not use it
        /// otherwise.
        /// </summary>
        readonly CommonPopupHandler _commonPopupHandler;

        readonly PopupController _controller;

        public CommonPopupHandler CommonPopupHandler
        {
            get { return _commonPopupHandler; }
        }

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
            QrScannerPopup.Factory qrScannerPopupFactory,
            VersionPopup.Factory versionPopupFactory,
            CommonPopupHandler commonPopupHandler,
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
            _qrScannerPopupFactory = qrScannerPopupFactory;
            _versionPopupFactory = versionPopupFactory;
            _commonPopupHandler = commonPopupHandler;
            _controller = controller;
        }

        /// <summary>
        /// Called by Zenject as part of IInitializable; must be paired with the UnregisterView in
        /// Dispose.
        /// </summary>
        public void Initialize()
        {
            _controller.RegisterView(this);
        }

        /// <summary>
        /// Unregisters before the base class releases its collected disposables.
        /// </summary>
        public override void Dispose()
        {
            _controller.UnregisterView(this);
            base.Dispose();
        }

        /// <summary>
        /// Shows the project name on top and the lesson's bare file name below. Example: a lesson
        /// "Lessons/Intro.lesson" becomes "Intro" after PathUtil.NormalizePath and
        /// Path.GetFileNameWithoutExtension.
        /// </summary>
        public EntryPointSingleplayerPopup GetSingleplayerEntryPopup(string project, string lesson, System.Collections.Generic.List<LanguageEntry> availableLanguages)
        {
            var popup = _entryPointSingleplayerPopupFactory.Create(availableLanguages);
            popup.WindowWidth = 800f;
            popup.WindowHeight = 370f;
            popup.TopText = project;
            popup.BottomText = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lesson));
            return popup;
        }

        /// <summary>
        /// Header combines project and lesson name. Example: project "Demo" with lesson
        /// "Lessons/Intro.lesson" gives "Demo: Intro". CloseOnBlockedClick is set to true, so only
        /// this popup is configured to close on clicks that land outside it.
        /// </summary>
        public MultiplayerPromptPopup GetMultiplayerPromptPopup(string project, string lesson, System.Collections.Generic.List<LanguageEntry> availableLanguages)
        {
            var popup = _multiplayerPromptPopupFactory.Create(availableLanguages);
            popup.SetTitle("Select Mode");
            popup.HeaderText = project + ": " + Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lesson));
            popup.WindowWidth = 1000f;
            popup.WindowHeight = 670f;
            popup.CloseOnBlockedClick = true;
            return popup;
        }

        /// <summary>
        /// Host and project fill the top and bottom text; the cancel label follows isHost, so a
        /// host sees "Close Room" and a guest sees "Decline Invite".
        /// </summary>
        public EntryPointMultiplayerPopup GetMultiplayerEntryPopup(string host, string project, System.Collections.Generic.List<LanguageEntry> availableLanguages, bool isHost)
        {
            var popup = _entryPointMultiplayerPopupFactory.Create(availableLanguages);
            popup.SetTitle("Join Room");
            popup.WindowWidth = 800f;
            popup.WindowHeight = 370f;
            popup.TopText = host;
            popup.BottomText = project;
            popup.IsHost = isHost;
            popup.CancelButtonText = isHost ? "Close Room" : "Decline Invite";
            return popup;
        }

        /// <summary>
        /// Each of the Get methods from here on returns a fresh popup straight from its factory,
        /// with no sizes or texts set here; callers configure it themselves.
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
