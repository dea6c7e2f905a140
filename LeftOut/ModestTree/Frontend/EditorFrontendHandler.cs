/*
 * Runs the editor variant of the product frontend. After injection supplies the screen factories,
 * InitializeSubviews builds each screen inside its slot in the view and hides it. PreLaunchCheck
 * then chooses between the login result, the project list or a direct launch. Launch writes the
 * project fields back to the shared product scene settings before loading the injected next scene.
 * LoadSceneSettings and SaveSceneSettings copy the project key, commit and temp path between those
 * settings and this handler. GetLessonList finds lesson files by extension under a project folder
 * and returns them as sorted relative paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using Zenject;

namespace ModestTree.Frontend
{
    public class EditorFrontendHandler : FrontendProductHandler
    {
        protected LoadingSceneLoader _sceneLoader;

        TopLayer.Factory _topLayerFactory;
        ProjectSelector.Factory _projectSelectorFactory;
        LoginHandler.Factory _loginHandlerFactory;
        AccountRegisterScreen.Factory _accountRegisterScreenFactory;
        ServerSelectScreen.Factory _serverSelectScreenFactory;
        ProxySettingsScreen.Factory _proxySettingsScreenFactory;
        PasswordResetScreen.Factory _passwordResetScreenFactory;
        SettingsScreen.Factory _settingsScreenFactory;
        AvatarSettingsScreen.Factory _avatarSettingsScreenFactory;
        PortalHelper _portalHelper;

        /// <summary>
        /// Injected by id; Launch asserts this is non-empty before loading it.
        /// </summary>
        [Inject(Id = "NextScene")]
        public string NextScene;
        [Inject(Id = "LessonExtension")]
        public string LessonExtension;

        /// <summary>
        /// These three fields mirror the Pipeline section of the product scene settings and are
        /// kept in step by LoadSceneSettings and SaveSceneSettings.
        /// </summary>
        public string _projectKey;
        public string _commit;
        public string _tempPath;

        /// <summary>
        /// Zenject method injection only stores the dependencies; InitializeSubviews later uses the
        /// stored factories to build the screens.
        /// </summary>
        [Inject]
        public void Initialize(
            LoadingSceneLoader sceneLoader,
            TopLayer.Factory topLayerFactory,
            LoginHandler.Factory loginHandlerFactory,
            AccountRegisterScreen.Factory accountRegisterScreenFactory,
            PasswordResetScreen.Factory passwordResetScreenFactory,
            ServerSelectScreen.Factory serverSelectScreenFactory,
            ProjectSelector.Factory projectSelectorFactory,
            SettingsScreen.Factory settingsScreenFactory,
            ProxySettingsScreen.Factory proxySettingsScreenFactory,
            AvatarSettingsScreen.Factory avatarSettingsScreenFactory,
            PortalHelper portalHelper)
        {
            _sceneLoader = sceneLoader;
            _topLayerFactory = topLayerFactory;
            _loginHandlerFactory = loginHandlerFactory;
            _accountRegisterScreenFactory = accountRegisterScreenFactory;
            _passwordResetScreenFactory = passwordResetScreenFactory;
            _serverSelectScreenFactory = serverSelectScreenFactory;
            _projectSelectorFactory = projectSelectorFactory;
            _settingsScreenFactory = settingsScreenFactory;
            _proxySettingsScreenFactory = proxySettingsScreenFactory;
            _avatarSettingsScreenFactory = avatarSettingsScreenFactory;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// Sets base-class flags first: an offline project list headed "Projects", online projects
        /// off, no lesson file required, and the top layer in use. Each screen is then created
        /// under its view slot, added to this handler and hidden, so none is visible until a view
        /// is chosen.
        /// </summary>
        protected override void InitializeSubviews()
        {
            _offlineProjectsHeaderText = "Projects";
            _useOnlineProjects = false;
            _requireLessonFile = false;
            _useToplayer = true;

            _topLayer = _topLayerFactory.Create(_view.EntryPointOverlay.RectTransform);
            // The top layer uses the two-button sidebar rather than the four-button one.
            _topLayer.ShowFourButtonSidebar = false;
            _topLayer.ShowTwoButtonSidebar = true;
            _topLayer.AddTo(this);
            _topLayer.Hide();

            _projectSelector = _projectSelectorFactory.Create(_view.ProjectsScreen.RectTransform);
            _projectSelector.AddTo(this);
            _projectSelector.Hide();

            _loginHandler = _loginHandlerFactory.Create(_view.LoginScreen.RectTransform);
            _loginHandler.AddTo(this);
            _loginHandler.Hide();

            _accountRegisterScreen = _accountRegisterScreenFactory.Create(_view.AccountRegisterScreen.RectTransform);
            _accountRegisterScreen.AddTo(this);
            _accountRegisterScreen.Hide();

            _passwordResetScreen = _passwordResetScreenFactory.Create(_view.PasswordResetScreen.RectTransform);
            _passwordResetScreen.AddTo(this);
            _passwordResetScreen.Hide();

            _serverSelectScreen = _serverSelectScreenFactory.Create(_view.ServerSelectScreen.RectTransform);
            _serverSelectScreen.AddTo(this);
            _serverSelectScreen.Hide();

            _proxySettingsScreen = _proxySettingsScreenFactory.Create(_view.ProxySettingsScreen.RectTransform);
            _proxySettingsScreen.AddTo(this);
            _proxySettingsScreen.Hide();

            _settingsScreen = _settingsScreenFactory.Create(_view.SettingsScreen.RectTransform);
            _settingsScreen.AddTo(this);
            _settingsScreen.Hide();

            _avatarSettingsScreen = _avatarSettingsScreenFactory.Create(_view.AvatarSettingsScreen.RectTransform);
            _avatarSettingsScreen.AddTo(this);
            _avatarSettingsScreen.Hide();
        }

        protected override async Task<FrontendView> PreLaunchCheck()
        {
            // Only a LaunchCheck result lets the checks continue; any other view, such as a login
            // screen, is returned unchanged.
            var retScreen = await LoginCheck();
            if (retScreen != FrontendView.LaunchCheck)
            {
                // Stop here
                return retScreen;
            }

            // Auto-launch if currently in this project
            if (string.IsNullOrEmpty(_projectKey) || _projectKey == Guid.Empty.ToString())
            {
                // Not in a project (or project is not installed)? project selector shows first
                if (!Directory.Exists(_path))
                {
                    // An empty key or the all-zero GUID string counts as no project.
                    // Directory.Exists is false for a null or empty path, so an unset _path also
                    // lands on the project list.
                    return FrontendView.ShowProjects;
                }

                // With no project key but an existing _path folder, the frontend launches straight
                // away.
                return FrontendView.Launch;
            }

            // In a project
            if (!string.IsNullOrEmpty(_path) && !Directory.Exists(_path))
            {
                // With a project key, only a non-empty path that is missing blocks the launch; an
                // empty _path falls through to Launch below.
                Log.Warn("Failed to launch - Path '{0}' does not exist".Fmt(_path));
                SetStatusText("Failed to launch - Path '{0}' does not exist".Fmt(_path), true);
                return FrontendView.ShowProjects;
            }

            return FrontendView.Launch;
        }

        protected override void Launch()
        {
            // Saved first so the scene settings hold the current project key, commit and temp path
            // when the next scene starts.
            SaveSceneSettings();

            Assert.That(!string.IsNullOrEmpty(NextScene), "No EntryScene set up. Scenes are set up out of order or debug settings have not been set up correctly.");
            _sceneLoader.LoadScene(NextScene);
        }

        protected override void LoadSceneSettings()
        {
            // The base settings load first, then the pipeline project fields are copied out.
            base.LoadSceneSettings();

            var settings = ProductSceneSettings.GetSceneSettings();
            _projectKey = settings.Pipeline.ProjectKey;
            _commit = settings.Pipeline.ProjectCommit;
            _tempPath = settings.Pipeline.ProjectTempPath;
        }

        protected override void SaveSceneSettings()
        {
            base.SaveSceneSettings();

            // Writes the values back into the object from GetSceneSettings, the same source that
            // LoadSceneSettings reads.
            var settings = ProductSceneSettings.GetSceneSettings();
            settings.Pipeline.ProjectKey = _projectKey;
            settings.Pipeline.ProjectCommit = _commit;
            settings.Pipeline.ProjectTempPath = _tempPath;
        }

        protected override List<string> GetLessonList(string fullProjectPath)
        {
            // For example, a LessonExtension of "lesson" gives the pattern "*.lesson", and the
            // search covers every subfolder. A missing project folder makes
            // Directory.EnumerateFiles throw DirectoryNotFoundException, while a folder with no
            // matches gives an empty list.
            var searchPattern = $"*.{LessonExtension}";
            var fileList = Directory.EnumerateFiles(fullProjectPath, searchPattern, SearchOption.AllDirectories).ToList();

            return fileList.Select(fullLessonPath =>
            {
                // Each path is made relative to the project folder before sorting, so ordering
                // uses plain string comparison of the relative paths.
                var lessonPath = PathUtil.GetRelativePath(fullLessonPath, fullProjectPath);
                return lessonPath;
            }).OrderBy(lessonName => lessonName).ToList();
        }
    }
}
