/*
 * Downloads a published project into a local folder and keeps download popups in step with the
 * work. A public entry point wraps the request in a DownloadInfo. StartProjectDownloadInternal
 * then shows the popups, optionally prompts, and lets the user pick languages. It asks the server
 * to publish, fetches a file manifest and production hashes for each language, and streams files
 * into a temporary folder before moving them into the project folder. A DownloadTracker saved as
 * JSON lets partly downloaded files resume later. Worker steps write shared state through SetState
 * and reactive fields, Tick copies it to every registered popup, and popup buttons feed the
 * continue and cancel streams the waiting steps listen on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Initialize must run before the first Tick, so that changes to the reactive fields raise the
    /// dirty flags Tick checks. The subscriptions it makes are handed to this instance through
    /// AddTo(this).
    /// </summary>
    public class ProjectDownloadController : DisposableCollectorBase, IInitializable, ITickable
    {
        /// <summary>
        /// Interval between rate samples in DownloadFile. Each sample adds its bytes to the shown
        /// progress, recomputes the averaged rate and saves the tracker, so 100 ms allows about ten
        /// tracker writes per second while a file streams.
        /// </summary>
        private const double _sampleTimeWaitMs = 100;

        /// <summary>
        /// None is the value of a fresh DownloadResult before any step writes a status.
        /// </summary>
        public enum DownloadStatuses
        {
            None,
            Cancelled,
            Succeeded,
            Failed
        }

        /// <summary>
        /// Steps such as manifest fetching set a reason on their own. The final status is decided
        /// later from per-language counts, so a run can end Succeeded with a non-None reason when
        /// only some languages failed.
        /// </summary>
        public enum DownloadFailures
        {
            None,
            Generic,
            ProjectNotFound,
            PublishFailed,
            PlatformCompatibility,
            SerializationVersion,
            WriteAccess
        }

        /// <summary>
        /// Held inside ProjectInfo.Result and changed field by field during a run. Being a struct,
        /// it reaches the caller as a copy of whatever the steps last wrote.
        /// </summary>
        public struct DownloadResult
        {
            public DownloadStatuses Status;
            public DownloadFailures Reason;
        }

        /// <summary>
        /// The page the popups show. SetState writes it, and Tick forwards it to each registered
        /// popup when it changes.
        /// </summary>
        public enum ViewState
        {
            None,
            PromptUpdate,
            PromptDownload,
            SelectLanguage,
            Publishing,
            Downloading,
            Complete
        }

        /// <summary>
        /// Per-request options chosen by the public entry points. Distinct from
        /// DownloadTracker.DownloadInfo, which holds per-file resume data.
        /// </summary>
        private class DownloadInfo
        {
            public ProjectsHelper.ProjectModel Project;
            public string FilePath;

            public bool IsDeepLink;
            public bool ShowConfirmationPrompt;
            public bool LanguageSelectionRequired;
            public bool IsUpdateRequired;
            public bool HasLocalPath;

            /// <summary>
            /// FilePath is the existing local copy when the project has one, so an update
            /// overwrites it in place. Otherwise it is a folder named after the project under
            /// rootPath; for example, an empty LocalPath and Name "Demo" give rootPath combined
            /// with "Demo". HasLocalPath also selects the update wording of the prompt and enables
            /// marking languages already present locally.
            /// </summary>
            public static DownloadInfo Create(
                ProjectsHelper.ProjectModel project,
                bool isDeepLink,
                bool isUpdateRequired,
                bool showConfirmationPrompt,
                bool languageSelectionRequired,
                string rootPath)
            {
                Assert.IsNotNull(project);

                var info = new DownloadInfo
                {
                    Project = project,
                    IsDeepLink = isDeepLink,
                    ShowConfirmationPrompt = showConfirmationPrompt,
                    LanguageSelectionRequired = languageSelectionRequired,
                    IsUpdateRequired = isUpdateRequired,
                    HasLocalPath = !string.IsNullOrEmpty(project.LocalPath)
                };

                info.FilePath = info.HasLocalPath
                    ? info.Project.LocalPath
                    : Path.Combine(rootPath, info.Project.Name);

                return info;
            }
        }

        /// <summary>
        /// Mutable record passed through the whole pipeline. WaitForPublishOutcome fills PublishId,
        /// the download steps fill Result, and DownloadProjectForLanguages sets SyncSuccessful.
        /// StartProjectDownloadInternal reads SyncSuccessful to decide whether to update the
        /// project model.
        /// </summary>
        private class ProjectInfo
        {
            public string Id;
            public string Name;
            /// <summary>
            /// Stays null when the publish request fails, polling fails or the publish ends in
            /// Failure; DownloadProject then counts every language as an error.
            /// </summary>
            public string PublishId;
            public string ProjectPath;
            public string Platform;
            public bool SyncSuccessful;
            public DownloadResult Result;
        }
        
        /// <summary>
        /// Parent folder for projects that have no local path yet; DownloadInfo.Create puts a new
        /// project's folder beneath it.
        /// </summary>
        private readonly string _rootDownloadDirectory = PathUtil.GetFullUserStoragePath("ExplorerLesson");
        /// <summary>
        /// Staging folder for partial downloads and for each project's tracking JSON. A language's
        /// files move from here into the project folder only after all of them are ready.
        /// </summary>
        private readonly string _tempDownloadDirectory = PathUtil.GetFullUserStoragePath("TEMP_DOWNLOAD");

        private readonly SerializationManager _serializationManager;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly FileManifestCache _fileManifestCache;
        private readonly ICommonPopupHandler _popupHandler;
        private readonly PopupController _popupController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ProjectsHelper _projectHelper;
        private readonly PortalHelper _portalHelper;

        /// <summary>
        /// Ring buffer of the latest 100 bytes-per-second samples, averaged to give the shown rate.
        /// _sampleIndex counts every sample taken and is not reset between downloads.
        /// </summary>
        private readonly double[] _samples = new double[100];
        
        /// <summary>
        /// Replaced at the start of each DownloadProject run. It must be loaded before GetInfo or
        /// Save is used.
        /// </summary>
        private DownloadTracker _downloadTracker;
        /// <summary>
        /// View state, display text and size progress raise dirty flags through the subscriptions
        /// in Initialize. Rate and file index are read only when the progress string is rebuilt.
        /// </summary>
        private readonly ReactiveProperty<ViewState> _viewState = new ReactiveProperty<ViewState>();
        private readonly ReactiveProperty<string> _displayText = new ReactiveProperty<string>();
        private readonly ReactiveProperty<int> _currentFileIndex = new ReactiveProperty<int>();
        private readonly ReactiveProperty<long> _downloadRate = new ReactiveProperty<long>();
        private readonly ReactiveProperty<long> _downloadSizeProgress = new ReactiveProperty<long>();
        /// <summary>
        /// LocalPaths already handled in the current run. All languages share one download folder,
        /// so a file listed by several language manifests is downloaded, counted and moved only for
        /// the first language that lists it.
        /// </summary>
        private readonly HashSet<string> _uniqueLocalPathsDownloaded = new HashSet<string>();

        /// <summary>
        /// The continue and cancel subjects carry popup button presses to whichever step is
        /// awaiting them. _completeStream fires once when DownloadProject ends, whatever the
        /// outcome.
        /// </summary>
        private readonly Subject _completeStream = new Subject();
        private readonly Subject _continueStream = new Subject();
        private readonly Subject _cancelStream = new Subject();

        /// <summary>
        /// Popups that Tick updates. RegisterView adds to this list and ResetAndClosePopups removes
        /// from it, so a popup is updated only between those calls.
        /// </summary>
        private readonly List<ProjectDownloadPopup> _activeViews = new List<ProjectDownloadPopup>();

        /// <summary>
        /// Set by the reactive subscriptions, or by hand before a forced Tick. Tick clears all
        /// three together once the popups are updated.
        /// </summary>
        private bool _viewStateDirty;
        private bool _isDownloadProgressDirty;
        private bool _isDirty;
        /// <summary>
        /// Totals for the current run, computed in DownloadProject from the fetched manifests after
        /// removing duplicate LocalPaths. They are zero until then, which Tick shows as zero
        /// progress.
        /// </summary>
        private long _totalDownloadSize;
        private int _totalFiles;
        private int _sampleIndex;

        public ProjectDownloadController(
            SerializationManager serializationManager,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            FileManifestCache fileManifestCache,
            ICommonPopupHandler popupHandler,
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            ProjectsHelper projectHelper,
            PortalHelper portalHelper)
        {
            _serializationManager = serializationManager;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _fileManifestCache = fileManifestCache;
            _popupHandler = popupHandler;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _projectHelper = projectHelper;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// The subscriptions only mark work for Tick. The popups are touched only inside Tick, so
        /// several changes within one frame become one update per popup.
        /// </summary>
        public void Initialize()
        {
            _viewState
                .Subscribe(_ => _viewStateDirty = true)
                .AddTo(this);

            _displayText
                .Subscribe(_ => _isDirty = true)
                .AddTo(this);

            _downloadSizeProgress
                .Subscribe(_ => _isDownloadProgressDirty = true)
                .AddTo(this);
        }

        /// <summary>
        /// Returns early when nothing changed. When progress moved, the progress string replaces
        /// the current message, including one just set by SetState. The message text is written to
        /// every popup on each non-idle tick, while state and progress bar are written only when
        /// their own flag is set.
        /// </summary>
        public void Tick()
        {
            if (!_isDirty && !_isDownloadProgressDirty && !_viewStateDirty)
            {
                return;
            }

            if (_isDownloadProgressDirty)
            {
                _displayText.Value = GetDownloadProgressString();
            }

            foreach (var activeView in _activeViews)
            {
                if (_viewStateDirty)
                {
                    activeView.SetState(_viewState.Value);
                }

                if (_isDownloadProgressDirty)
                {
                    // Fraction of bytes done; for example, 50 MB of 200 MB gives 0.25. The zero
                    // check covers the start of a run, before any manifest has been read.
                    var progress = _totalDownloadSize != 0
                        ? (float)_downloadSizeProgress.Value / _totalDownloadSize
                        : 0;

                    activeView.Panel.DownloadProjectProgressPanel.Progressbar.Value = progress;
                }

                activeView.Panel.DownloadProjectProgressPanel.MessageText.Text = _displayText.Value;
            }

            _viewStateDirty = false;
            _isDownloadProgressDirty = false;
            _isDirty = false;
        }

        /// <summary>
        /// Turns the view's submit and cancel presses into events on the continue and cancel
        /// streams. These subscriptions are tied to the view's lifetime by AddTo(view), not to
        /// UnregisterView.
        /// </summary>
        public void RegisterView(ProjectDownloadPopup view)
        {
            _activeViews.Add(view);

            view.OnSubmitSubject
                .Subscribe((Action)OnContinueClicked)
                .AddTo(view);

            view.OnCancelSubject
                .Subscribe((Action)OnCloseClicked)
                .AddTo(view);
        }

        public void UnregisterView(ProjectDownloadPopup view)
        {
            _activeViews.Remove(view);
        }

        public Task<DownloadResult> StartAnonymousProjectDownload(
            ProjectsHelper.ProjectModel projectModel, 
            bool skipPrompt, 
            bool languageSelectionRequired,
            CancellationToken token)
        {
            // Treated as a deep link. The language page then waits for the user whenever a partial
            // language exists, and the later cleanup of unused files is skipped. isUpdateRequired
            // is fixed to true and only reaches the popups. skipPrompt false shows the download or
            // update prompt first.
            var downloadInfo = DownloadInfo.Create(
                projectModel, 
                true, 
                true, 
                !skipPrompt, 
                languageSelectionRequired,
                _rootDownloadDirectory);

            return StartProjectDownloadInternal(downloadInfo, token);
        }

        public Task<DownloadResult> StartProjectDownloadWithConfirmation(
            ProjectsHelper.ProjectModel projectModel,
            bool isUpdateRequired,
            bool languageSelectionRequired,
            CancellationToken token)
        {
            // Always prompts before publishing. isUpdateRequired is only passed on to the popups.
            var downloadInfo = DownloadInfo.Create(
                projectModel,
                false,
                isUpdateRequired,
                true,
                languageSelectionRequired,
                _rootDownloadDirectory);

            return StartProjectDownloadInternal(downloadInfo, token);
        }

        public Task<DownloadResult> StartProjectDownloadNoConfirmation(
            ProjectsHelper.ProjectModel projectModel,
            bool languageSelectionRequired,
            CancellationToken token)
        {
            // No prompt and no deep-link behaviour. Language selection still runs when requested
            // or when the project has more than one language.
            var downloadInfo = DownloadInfo.Create(
                projectModel,
                false,
                false,
                false,
                languageSelectionRequired,
                _rootDownloadDirectory);

            return StartProjectDownloadInternal(downloadInfo, token);
        }

        /// <summary>
        /// The "Languages" choice of the projects menu: a project with no online copy shows its
        /// downloaded languages; an online one opens the download popup at language selection.
        /// </summary>
        public async Task DisplayLanguages(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            // A null model also takes the offline path, where DisplayLanguagesOffline logs an
            // error and returns.
            if (projectModel == null || !projectModel.IsOnline || _sceneSettings.Server.OfflineMode)
            {
                await DisplayLanguagesOffline(projectModel, token);
                return;
            }

            // The download result is not used here.
            await StartProjectDownloadNoConfirmation(projectModel, true, token);
        }

        /// <summary>
        /// Updates the project's local copy with no prompt; true when the download succeeded.
        /// </summary>
        public async Task<bool> StartUpdateProjectNoConfirmation(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            var result = await StartProjectDownloadNoConfirmation(projectModel, false, token);
            return result.Status == DownloadStatuses.Succeeded;
        }

        public bool AddLocalProjectNoConfirmation(string localPath)
        {
            return _projectHelper.AddLocalProject(localPath);
        }

        /// <summary>
        /// Deletes the project's local folder and its recent-projects entry; a null project (the
        /// selection was cleared) deletes nothing.
        /// </summary>
        public bool DeleteProjectNoConfirmation(ProjectsHelper.ProjectModel projectModel)
        {
            if (projectModel == null || string.IsNullOrEmpty(projectModel.LocalPath))
            {
                return false;
            }

            return _projectHelper.RemoveLocalProject(projectModel.LocalPath);
        }

        /// <summary>
        /// Lists only languages that have a manifest in the local folder, marked up to date and not
        /// interactive. For a project with no online copy their support level becomes Unknown,
        /// which removes them from SelectLanguages' partial check, so that case always gets the
        /// one-second message. The selection result is ignored before the popups close.
        /// </summary>
        public async Task DisplayLanguagesOffline(ProjectsHelper.ProjectModel projectModel, CancellationToken token)
        {
            if (projectModel == null)
            {
                Log.Error(("Project model is null while trying to display languages offline."));
                return;
            }

            var isModelOffline = !projectModel.IsOnline;
            var languageModels = GenerateLanguages(projectModel.CommonLanguages, projectModel.AllLanguages);
            var downloadedLanguages = _fileManifestCache.GetDownloadedLanguagesFromManifestsInDir(projectModel.LocalPath);
            var displayLanguages = languageModels.Where(x => downloadedLanguages.Contains(x.Code)).ToList();

            foreach (var language in displayLanguages)
            {
                language.State.Value = ModelLocalState.CurrentUpToDate;
                language.IsInteractable.Value = false;

                if (isModelOffline)
                {
                    language.SupportLevel = LanguageSupportLevel.Unknown;
                }
            }

            var popups = _popupController.GetProjectDownloadPopups();

            foreach (var popup in popups)
            {
                RegisterView(popup);
                popup.Show(displayLanguages, projectModel.Name, false, false, true);
            }

            // Forces an update so the language list and state appear at once rather than on the
            // next frame.
            _isDirty = true;
            _viewStateDirty = true;
            Tick();

            await SelectLanguages(false, languageModels, token);
            ResetAndClosePopups(popups);
        }

        /// <summary>
        /// Order matters. The project is resolved, popups are shown and counters reset, then the
        /// prompt and language choice happen before anything is published. Publishing and
        /// downloading happen last, and the model is updated only on success. Every early return
        /// closes the popups first so no view stays registered.
        /// </summary>
        private async Task<DownloadResult> StartProjectDownloadInternal(DownloadInfo downloadInfo, CancellationToken token)
        {
            // Fresh project data from the portal supplies the language lists and the ID used for
            // the rest of the run. The caller's model contributes its OnlineId, name and local
            // path.
            var project = await _portalHelper.ParseProjectId(downloadInfo.Project.OnlineId, default(CancellationToken));

            if (project == null)
            {
                Log.Error($"Could not parse project data while downloading the project with ID '{downloadInfo.Project.OnlineId}'");
                return new DownloadResult { Status = DownloadStatuses.Failed, Reason = DownloadFailures.ProjectNotFound };
            }

            // Language models are rebuilt from the server's lists, then those already present in
            // the local folder are marked up to date.
            var languageModels = GenerateLanguages(project.CommonLanguages.ToHashSet(), project.AllLanguages.ToHashSet());
            RefreshLanguageDownloadStatus(downloadInfo, languageModels);

            var popups = _popupController.GetProjectDownloadPopups();

            foreach (var popup in popups)
            {
                RegisterView(popup);
                popup.Show(languageModels, downloadInfo.Project.Name, downloadInfo.IsUpdateRequired, downloadInfo.IsDeepLink, false);
            }

            _isDirty = true;
            _isDownloadProgressDirty = true;
            _viewStateDirty = true;

            // Clears progress bookkeeping left by an earlier run. The forced Tick shows zeroed
            // progress on the popups just shown.
            _totalDownloadSize = 0;
            _totalFiles = 0;

            _downloadSizeProgress.Value = 0;
            _downloadRate.Value = 0;
            _currentFileIndex.Value = 0;
            _uniqueLocalPathsDownloaded.Clear();
            Tick();

            // Platform fixes which manifest and hash file names are read and written during this
            // run.
            var projectInfo = new ProjectInfo
            {
                Id = project.Id,
                Name = project.Name,
                ProjectPath = downloadInfo.FilePath,
                Platform = _sceneSettings.Project.PublishPlatform,
                SyncSuccessful = false
            };

            DownloadResult result;
            List<LanguageModel> chosenLanguages;

            if (downloadInfo.ShowConfirmationPrompt)
            {
                // Cancelling here returns before any publish is requested from the server.
                if (!await PromptForDownload(projectInfo, downloadInfo.HasLocalPath, downloadInfo.IsUpdateRequired, token))
                {
                    ResetAndClosePopups(popups);
                    result = new DownloadResult { Status = DownloadStatuses.Cancelled };
                    return result;
                }
            }

            chosenLanguages = languageModels;

            // Runs when the caller asks or the project has several languages. Languages present
            // locally are marked again before the selection page is shown.
            if (downloadInfo.LanguageSelectionRequired || project.HasMoreThanOneLanguage)
            {
                RefreshLanguageDownloadStatus(downloadInfo, languageModels);
                chosenLanguages = await SelectLanguages(downloadInfo.IsDeepLink, languageModels, token);

                // A null list means the cancel button won in SelectLanguages.
                if (chosenLanguages == null)
                {
                    ResetAndClosePopups(popups);
                    result = new DownloadResult { Status = DownloadStatuses.Cancelled };
                    return result;
                }
            }

            // The outcome is written into projectInfo rather than returned.
            await DownloadProjectForLanguages(projectInfo, downloadInfo.IsDeepLink, chosenLanguages, token);

            if (projectInfo.SyncSuccessful)
            {
                // Local and online publish IDs are both set to the publish just downloaded, which
                // marks the local copy as current before the helper stores the model.
                downloadInfo.Project.LocalPath = projectInfo.ProjectPath;
                downloadInfo.Project.LocalPublishId = projectInfo.PublishId;
                downloadInfo.Project.OnlinePublishId = projectInfo.PublishId;
                downloadInfo.Project.DownloadStatus.Value = ProjectsHelper.ProjectModel.Status.None;
                _projectHelper.UpdateOnlineProject(downloadInfo.Project);
            }

            ResetAndClosePopups(popups);
            // May carry a failure reason from one language even when Status is Succeeded.
            return projectInfo.Result;
        }

        /// <summary>
        /// Only projects with a local folder can have downloaded languages. A language counts as
        /// downloaded when the cache finds its manifest in that folder.
        /// </summary>
        private void RefreshLanguageDownloadStatus(DownloadInfo downloadInfo, List<LanguageModel> languageModels)
        {
            if (downloadInfo.HasLocalPath)
            {
                var languages = _fileManifestCache.GetDownloadedLanguagesFromManifestsInDir(downloadInfo.FilePath);

                foreach (var languageModel in languageModels.Where(x => languages.Contains(x.Code)))
                {
                    languageModel.State.Value = ModelLocalState.CurrentUpToDate;
                }
            }
        }

        /// <summary>
        /// Resets the shared state to None with empty text so the next run starts clean. Each popup
        /// is then unregistered, its language rows cleared and the popup closed.
        /// </summary>
        private void ResetAndClosePopups(List<ProjectDownloadPopup> popups)
        {
            SetState(ViewState.None, string.Empty);

            foreach (var popup in popups)
            {
                UnregisterView(popup);
                popup.Panel.DownloadLanguagesListPanel.LanguagesList.ClearRows();
                popup.Close(true);
            }
        }

        /// <summary>
        /// isProjectUpdate receives HasLocalPath, so an existing local copy gets the update
        /// wording. Both subjects are subscribed before waiting, and First takes only the next
        /// press, so a press made before the prompt appears is not seen. The result is true only
        /// when continue fires first.
        /// </summary>
        private async Task<bool> PromptForDownload(
            ProjectInfo projectInfo, 
            bool isProjectUpdate,
            bool isUpdateRequired, 
            CancellationToken token)
        {
            if (isProjectUpdate)
            {
                SetState(ViewState.PromptUpdate,
                    $"The project '{projectInfo.Name}' has an update available.\nWould you like to update it?");
            }
            else
            {
                SetState(ViewState.PromptDownload,
                    $"The project '{projectInfo.Name}' doesn't exist locally if you'd like to download it. Would you like to download it?");
            }

            var continueTask = _continueStream.First().ToTask(token);
            var finishedTask = await Task.WhenAny(continueTask, _cancelStream.First().ToTask(token));
            return finishedTask == continueTask;
        }

        /// <summary>
        /// Races the download against the cancel button. If cancel wins, the linked token is
        /// cancelled and the method returns at once without waiting for the download to stop. If
        /// the download wins it is awaited to surface its exception; for example, an exception
        /// thrown inside DownloadProject becomes Failed with reason Generic.
        /// </summary>
        private async Task DownloadProjectForLanguages(
            ProjectInfo projectInfo,
            bool isDeepLink,
            List<LanguageModel> selectedLanguages,
            CancellationToken token)
        {
            var downloadTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            var cancelTask = _cancelStream.First().ToTask(token);
            var downloadTask = DownloadProject(projectInfo, isDeepLink, selectedLanguages, downloadTokenSource.Token);

            var finishedTask = await Task.WhenAny(downloadTask, cancelTask);

            if (finishedTask != downloadTask)
            {
                downloadTokenSource.Cancel();
                projectInfo.Result.Status = DownloadStatuses.Cancelled;
                return;
            }

            try
            {
                await downloadTask;
            }
            catch (OperationCanceledException)
            {
                projectInfo.Result.Status = DownloadStatuses.Cancelled;
                return;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to download the project with ID '{projectInfo.Id}'.\nError: {ex}");
                projectInfo.Result.Status = DownloadStatuses.Failed;
                projectInfo.Result.Reason = DownloadFailures.Generic;
                return;
            }

            // DownloadProject has already set Status. Only Succeeded, including the case where
            // some languages failed, lets the caller update the project model.
            projectInfo.SyncSuccessful = projectInfo.Result.Status == DownloadStatuses.Succeeded;
        }

        /// <summary>
        /// Returns the languages to download, or null when cancel wins.
        /// </summary>
        private async Task<List<LanguageModel>> SelectLanguages(bool isDeepLink, List<LanguageModel> languageModels, CancellationToken token)
        {
            SetState(ViewState.SelectLanguage, "Select languages to download");

            // Waits only when the popup may offer a choice (deep link or the project setting) and
            // some language with a known support level is partial. Example: en (All) and fr
            // (Partial) with a deep link waits; en (All) alone shows the message and returns every
            // language.
            if ((isDeepLink || _sceneSettings.Project.ShowLanguageToggleButton) &&
                languageModels.Where(x => x.SupportLevel != LanguageSupportLevel.Unknown).Any(x => x.SupportLevel != LanguageSupportLevel.All))
            {
                var continueTask = _continueStream.First().ToTask(token);
                var finishedTask = await Task.WhenAny(continueTask, _cancelStream.First().ToTask(token));

                if (finishedTask != continueTask)
                {
                    return null;
                }

                // Besides the user's selection, languages flagged IsDownloaded are kept. This list
                // is what CleanupProjectFiles later treats as the languages to keep.
                return languageModels.Where(x => x.IsSelected || x.IsDownloaded).ToList();
            }

            SetState(ViewState.SelectLanguage, "Continuing to download all available languages");
            // A pause so the message can be read; cancelling the token ends the wait with an
            // exception instead of a result.
            await Task.Delay(1000, token);
            return languageModels;
        }

        /// <summary>
        /// Publishes, fetches a manifest and hashes per language, sizes the whole job, downloads
        /// language after language, then classifies the outcome and tidies up. Failures are counted
        /// per language rather than thrown, and the totals, file index and progress are shared
        /// across languages.
        /// </summary>
        private async Task DownloadProject(
            ProjectInfo projectInfo,
            bool isDeepLink,
            List<LanguageModel> languages,
            CancellationToken token)
        {
            var count = 0;
            var errors = 0;

            // Keyed by project ID, so each project has its own tracking file in the temp folder.
            // The per-language overload loads it.
            _downloadTracker = new DownloadTracker(_tempDownloadDirectory, projectInfo.Id);

            var fileManifests = new Dictionary<string, FileManifest>();
            var productionsHashes = new Dictionary<string, ProductionHashes>();

            // The server publishes first; the manifests and hashes fetched below belong to that
            // publish.
            await WaitForPublishOutcome(projectInfo, token);

            // FileManifest and Production Hashes provided by server corresponds to the latest publish
            foreach (var language in languages)
            {
                // Covers a failed or refused publish. Every language counts as an error, so the
                // run ends Failed with whatever reason publishing set.
                if (projectInfo.PublishId == null)
                {
                    errors++;
                    continue;
                }

                var fileManifest = await DownloadFileManifest(projectInfo, language.Code, token);

                if (fileManifest == null)
                {
                    errors++;
                    continue;
                }

                fileManifests[language.Code] = fileManifest;

                // Missing hashes are not an error; that language then downloads without hash
                // comparisons.
                var productionHashes = await DownloadProductionHashes(projectInfo, language.Code, token);

                if (productionHashes != null)
                {
                    productionsHashes[language.Code] = productionHashes;
                }
            }

            // Files shared by languages are counted once. Example: English lists a.bin (10) and
            // b.bin (5), French lists a.bin (10) and c.bin (2); total 17 bytes over 3 files.
            _totalDownloadSize = fileManifests.Values
                .SelectMany(entry => entry.Files)
                .Where(entry => !string.IsNullOrEmpty(entry.LocalPath))
                .DistinctBy(entry => entry.LocalPath)
                .Sum(entry => entry.FileSize.GetValueOrDefault());

            _totalFiles = fileManifests.Values
                .SelectMany(entry => entry.Files)
                .Where(entry => !string.IsNullOrEmpty(entry.LocalPath))
                .DistinctBy(entry => entry.LocalPath)
                .Count();

            // Progress restarts from zero now that the totals are known.
            _downloadSizeProgress.Value = 0;
            _downloadRate.Value = 0;
            _currentFileIndex.Value = 0;
            _uniqueLocalPathsDownloaded.Clear();

            // Multiple languages are downloaded into the same download folder to dedup common files
            foreach (var language in fileManifests.Keys)
            {
                var productionHashes = productionsHashes.TryGetValue(language);

                // Languages run one after another into the same temp and project folders. One
                // language failing does not stop the rest.
                if (!await DownloadProject(projectInfo, fileManifests[language], language, productionHashes, token))
                {
                    Log.Error($"Failed to download project. Id: '{projectInfo.Id}', Language: '{language}'");
                    errors++;
                    continue;
                }

                count++;
            }

            // Example: three languages with one manifest failing gives count 2 and errors 1, which
            // is still Succeeded but with a warning. Zero successes gives Failed.
            if (errors == 0)
            {
                var msg = $"Successfully finished downloading the project for '{count}' language(s)";
                Log.Info(msg);
                SetState(ViewState.Complete, msg);

                // Deep-link downloads keep files belonging to languages not chosen this time.
                if (!isDeepLink)
                {
                    if (!await CleanupProjectFiles(projectInfo, languages))
                    {
                        Log.Error("Unable to delete unused project files");
                    }
                }

                // Entries still tracked after every language succeeded belong to no pending
                // download. Their temp files are deleted and their entries dropped, and Save
                // removes the tracking file once it is empty.
                var downloadInfos = _downloadTracker.DownloadInfos.ToList();

                if (downloadInfos.Count > 0)
                {
                    Log.Info($"Cleaning up the temporary downloads folder.\nFiles: {string.Join("\n", downloadInfos)}");

                    foreach (var info in downloadInfos)
                    {
                        // Only paths that resolve inside the temp folder are deleted; the entry is
                        // dropped either way.
                        if (IsInsideDirectory(_tempDownloadDirectory, info.Value.LocalPath))
                        {
                            var filePath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, info.Value.LocalPath);
                            DeleteFile(filePath, false);
                        }

                        _downloadTracker.Untrack(info.Key);
                    }

                    _downloadTracker.Save();
                }

                projectInfo.Result.Status = DownloadStatuses.Succeeded;
                _completeStream.OnNext(Unit.Default);
            }
            else
                if (count > 0)
                {
                    // Partial success still reports Succeeded, so the project model is updated
                    // with the languages that arrived.
                    var msg = $"Successfully downloaded '{count}' languages but '{errors}' failed to download";
                    Log.Warn(msg);
                    SetState(ViewState.Complete, msg);
                    projectInfo.Result.Status = DownloadStatuses.Succeeded;
                    _completeStream.OnNext(Unit.Default);
                }
                else
                {
                    var msg = "Failed to download any of the selected project languages";
                    Log.Error(msg);
                    SetState(ViewState.Complete, msg);
                    projectInfo.Result.Status = DownloadStatuses.Failed;
                    _completeStream.OnNext(Unit.Default);
                }
        }

        /// <summary>
        /// Asks the server to publish, then polls until the publish leaves Pending or InProgress.
        /// The outcome is expressed through projectInfo.PublishId: left null on any request or
        /// polling failure, set for a finished publish even when it had errors.
        /// </summary>
        private async Task WaitForPublishOutcome(ProjectInfo projectInfo, CancellationToken token)
        {
            SetState(ViewState.Publishing, "Connecting to the server to start a publish...");
            var publishCreateResult = await _portalHelper.PostPublish(projectInfo.Id, token);

            // Returns with PublishId still null and Status untouched; DownloadProject later turns
            // this into Failed.
            if (!publishCreateResult.Succeeded || publishCreateResult.Publish == null)
            {
                Log.Error($"Failed the POST Publish command for projectId '{projectInfo.Id}'.\n" +
                    $"Error: {publishCreateResult.Exception}");
                SetState(ViewState.Complete, $"Failed to request publish for project id '{projectInfo.Id}'");
                return;
            }

            var projectPublish = publishCreateResult.Publish;
            var existingPublishId = projectPublish.id;

            var status = projectPublish.GetPublishStatus();

            // Polls every three seconds. A failed poll ends the wait with PublishId still null.
            while (status == PortalHelper.Publish.PublishStatus.Pending ||
                   status == PortalHelper.Publish.PublishStatus.InProgress)
            {
                // Display view while publishing
                if (status == PortalHelper.Publish.PublishStatus.Pending)
                {
                    SetState(ViewState.Publishing, "Waiting on the server to start building the project...");
                }
                else if (status == PortalHelper.Publish.PublishStatus.InProgress)
                {
                    SetState(ViewState.Publishing, "Waiting on the server to finish building the project...");
                }

                // Wait for 3 seconds, then poll for publish status again.
                await Awaiters.Seconds(3f);

                // Checked after the delay because the wait itself takes no token.
                token.ThrowIfCancellationRequested();

                var publishResult = await _portalHelper.GetPublish(projectPublish.id, token);

                if (!publishResult.Succeeded || publishResult.Publish == null)
                {
                    Log.Error($"Failed to poll the server for the publish with the ID '{projectInfo.Id}'");
                    SetState(ViewState.Complete, "Failed to poll the server for the publish");
                    return;
                }

                projectPublish = publishResult.Publish;
                status = projectPublish.GetPublishStatus();
            }

            token.ThrowIfCancellationRequested();
            // existingPublishId is the ID from the initial POST. It is used for the log link and
            // becomes PublishId.
            var logLink = _portalHelper.GetPublishLogLink(existingPublishId);
            Log.Info($"Publish log after publish with id '{existingPublishId}' finished. Log can be found here: {logLink}" );

            // FinishedWithErrors still leads to a download. Every other final status except
            // Failure takes the default branch.
            switch (status)
            {
                case PortalHelper.Publish.PublishStatus.Failure:
                    SetState(ViewState.Complete, "Server failed to publish the project");
                    projectInfo.Result.Status = DownloadStatuses.Failed;
                    projectInfo.Result.Reason = DownloadFailures.PublishFailed;
                    projectInfo.PublishId = null;
                    break;
                case PortalHelper.Publish.PublishStatus.FinishedWithErrors:
                    SetState(ViewState.Publishing, "Server finished building the project but with errors");
                    projectInfo.PublishId = existingPublishId;
                    break;
                default:
                    SetState(ViewState.Publishing, "Server successfully finished building the project");
                    projectInfo.PublishId = existingPublishId;
                    break;
            }
        }

        /// <summary>
        /// Returns null on failure, with two kinds of failure. A web-service exception is reported
        /// as platform incompatibility, and a manifest that will not deserialize as a
        /// serialization-version problem. Each sets a reason but leaves Status to DownloadProject.
        /// </summary>
        private async Task<FileManifest> DownloadFileManifest(ProjectInfo projectInfo, string language, CancellationToken token)
        {
            SetState(ViewState.Downloading, $"Downloading file manifest for language '{language}' ...");

            PortalHelper.FileManifestResult fileManifestResult;

            try
            {
                fileManifestResult = await _portalHelper.GetPublishFileManifest(
                    projectInfo.PublishId,
                    _sceneSettings.Project.PublishPlatform,
                    language,
                    token);

                if (!fileManifestResult.Succeeded || string.IsNullOrEmpty(fileManifestResult.FileManifest))
                {
                    var msg = $"Failed to download file manifest for publish ID '{projectInfo.PublishId}' and language '{language}'.";
                    Log.Error($"{msg} Error: {fileManifestResult.Exception}");
                    SetState(ViewState.Complete, msg);
                    return null;
                }
            }
            catch (JsonWebServiceException ex)
            {
                SetState(ViewState.Complete, "Download failed. Project is not compatible with the current platform. Contact project owner.");
                Log.Error($"Error occurred when trying to GetPublishFileManifest()." +
                          $"PublishID: {projectInfo.PublishId}, " +
                          $"Platform: {_sceneSettings.Project.PublishPlatform}, " +
                          $"Language: {language}. Message: {ex.Message}");
                projectInfo.Result.Reason = DownloadFailures.PlatformCompatibility;
                return null;
            }

            try
            {
                var key = $"ProjectDownload FileManifest {projectInfo.PublishId}";
                var fileManifest = _serializationManager.DeserializeFromXml<FileManifest>(fileManifestResult.FileManifest, null, key);
                SetState(ViewState.Downloading, "Downloaded the file manifest successfully.");
                return fileManifest;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to deserialize the file manifest given by the server for language '{language}'. Error: {ex}");
                SetState(ViewState.Complete, "Download failed. Project was created in a future version. Update the Software and try again.");
                projectInfo.Result.Reason = DownloadFailures.SerializationVersion;
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure, which the caller treats as "no hashes". The hashes map a
        /// relative path to a content hash.
        /// </summary>
        private async Task<ProductionHashes> DownloadProductionHashes(ProjectInfo projectInfo, string language, CancellationToken token)
        {
            SetState(ViewState.Downloading, "Looking for outdated files...");

            PortalHelper.ProductionHashesResult productionHashesResult;

            try
            {
                productionHashesResult = await _portalHelper.GetProductionHashes(
                    projectInfo.PublishId, 
                    _sceneSettings.Project.PublishPlatform,
                    language,
                    token);

                if (!productionHashesResult.Succeeded || productionHashesResult.PathHashLookupString == null)
                {
                    var msg = $"Failed to download production hashes for project {projectInfo.Id}'.";
                    Log.Error($"{msg} Error: {productionHashesResult.Exception}");
                    return null;
                }
            }
            catch (JsonWebServiceException ex)
            {
                Log.Error($"Error occurred when trying to DownloadProductionHashes. Project {projectInfo.Id}. Message: {ex.Message}");
                return null;
            }

            try
            {
                var key = $"ProjectDownload ProductionHashes {projectInfo.PublishId}";
                var productionHashes = _serializationManager.DeserializeFromXml<ProductionHashes>(productionHashesResult.PathHashLookupString, null, key);

                var newProductionHashes = new ProductionHashes
                {
                    PathHashLookup = new Dictionary<string, string>()
                };

                // Keys are rebuilt with normalized separators, because lookups elsewhere pass
                // paths through NormalizeDirectorySeparators and would otherwise miss.
                foreach (var keyValuePair in productionHashes.PathHashLookup)
                {
                    newProductionHashes.PathHashLookup[PathUtil.NormalizeDirectorySeparators(keyValuePair.Key)] = keyValuePair.Value;
                }

                return newProductionHashes;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to deserialize the production hashes given by the server for project '{projectInfo.Id}'. Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Downloads one language. It picks which manifest files need work, stages them in the temp
        /// folder, moves them into the project, then writes the manifest and hash XML that the next
        /// update compares against. Returns false on the first failure, leaving unfinished files
        /// tracked so a later run can resume them.
        /// </summary>
        private async Task<bool> DownloadProject(
            ProjectInfo projectInfo,
            FileManifest fileManifest,
            string language,
            ProductionHashes hashes,
            CancellationToken cancellationToken)
        {
            // Reloaded for each language, so tracking saved by an earlier language or an
            // interrupted run is picked up.
            _downloadTracker.Load();

            // Hashes saved from this language's previous download. Comparing them with the
            // server's tells which local files changed.
            ProductionHashes localProductionHashes = null;
            var localProductionHashesPath = PathUtil.Combine(
                projectInfo.ProjectPath, 
                $"productionhashes_{projectInfo.Platform}_{language}.xml");

            if (File.Exists(localProductionHashesPath))
            {
                localProductionHashes = await _fileManifestCache.LoadProductionHashes(localProductionHashesPath);
            }

            // Current local file manifest that will be compared against the provided production hashes
            var currentFileManifestForProject = await _fileManifestCache.Lookup(projectInfo.ProjectPath, language);

            // Built from the previous local hashes and the new server hashes; either may be null,
            // which disables hash comparisons.
            var fileComparison = new FileComparisonChecker(localProductionHashes, hashes);
            var filesToDownload = new List<FileManifestEntry>();

            // Reset download info if it is not valid anymore
            foreach (var file in fileManifest.Files)
            {
                // Skips entries with no LocalPath and files already handled for an earlier
                // language in this run.
                if (string.IsNullOrEmpty(file.LocalPath) || _uniqueLocalPathsDownloaded.Contains(file.LocalPath))
                {
                    continue;
                }

                // The path must resolve inside both the temp folder and the project folder. For
                // example, "../x" is rejected, and any such entry aborts the whole language.
                if (!IsInsideDirectory(_tempDownloadDirectory, file.LocalPath) ||
                    !IsInsideDirectory(projectInfo.ProjectPath, file.LocalPath))
                {
                    var msg = $"File manifest entry '{file.LocalPath}' points outside the project folder";
                    Log.Error(msg);
                    SetState(ViewState.Complete, msg);
                    return false;
                }

                // An existing entry is kept for resuming when its temp file is at least as long as
                // recorded. Example: recorded 4 MB but the file holds 3 MB, so tracking resets to
                // 0 and the file downloads from the start.
                if (_downloadTracker.DownloadInfos.TryGetValue(file.Key, out var info))
                {
                    var tempFilePath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, file.LocalPath);

                    if (!File.Exists(tempFilePath) || new FileInfo(tempFilePath).Length < info.DownloadedLength)
                    {
                        _downloadTracker.ResetTracking(file);
                    }
                }
                else
                {
                    _downloadTracker.Track(file);
                }

                filesToDownload.Add(file);
            }

            // Save what files that will be downloaded
            _downloadTracker.Save();

            // The tracker was saved just before this call, so an interruption leaves a record of
            // which files were in flight.
            if (!await DownloadProjectFiles(currentFileManifestForProject, projectInfo, filesToDownload, fileComparison, cancellationToken))
            {
                return false;
            }

            // Entries are untracked only after their files have moved into the project folder.
            _downloadTracker.Untrack(filesToDownload.Select(x => (Guid)x.Key));
            _downloadTracker.Save();

            SetState(ViewState.Downloading, "Generating file manifest ...");
            // The project's manifest file for this platform and language. Creating its directory
            // covers a brand-new project folder.
            var testPath = PathUtil.Combine(projectInfo.ProjectPath, $"filemanifest_{projectInfo.Platform}_{language}.xml");

            if (!CreateDirectory(Path.GetDirectoryName(testPath), true))
            {
                return false;
            }

            XElement xml;

            try
            {
                xml = _serializationManager.SerializeToXml("FileManifest", fileManifest);
            }
            catch (Exception ex)
            {
                var msg = "Failed to serialize file manifest";
                Log.Error($"{msg}\nError: {ex}");
                SetState(ViewState.Complete, msg);
                return false;
            }

            SetState(ViewState.Downloading, "Saving file manifest ...");

            try
            {
                // The manifest and hashes are written as a pair. CleanupProjectFiles keeps exactly
                // these names for each chosen language.
                File.WriteAllText(testPath, xml.ToString());
                localProductionHashesPath = PathUtil.Combine(projectInfo.ProjectPath, $"productionhashes_{projectInfo.Platform}_{language}.xml");

                XElement productionHashesXml = _serializationManager.SerializeToXml("ProductionHashes", hashes);
                File.WriteAllText(localProductionHashesPath, productionHashesXml.ToString());
            }
            catch (Exception ex)
            {
                var reason = ex is UnauthorizedAccessException
                    ? "Unauthorized access"
                    : ex.Message ?? ex.GetType().FullName;

                var msg = $"Failed to write to file '{testPath}' - {reason}";
                Log.Error(msg);
                SetState(ViewState.Complete, msg);
                return false;
            }

            try
            {
                // Reloading the cache lets later lookups, such as cleanup and the next update, see
                // the manifest just written.
                fileManifest = await _fileManifestCache.Reload(projectInfo.ProjectPath, language);
                Assert.IsNotNull(fileManifest, "Reloaded file manifest is empty");
            }
            catch (Exception ex)
            {
                var msg = "Failed to reload the file manifest";
                Log.Error($"{msg}\nError: {ex}");
                SetState(ViewState.Complete, msg);
                return false;
            }

            SetState(ViewState.Downloading, $"Successfully downloaded project files to '{projectInfo.ProjectPath}'");
            return true;
        }

        /// <summary>
        /// Each file ends one of four ways. It is copied from an older local file with the same
        /// hash, left alone because the project copy is current, reused because the temp copy is
        /// complete, or downloaded. Only keys added to downloadKeys are moved into the project
        /// afterwards.
        /// </summary>
        private async Task<bool> DownloadProjectFiles(
            FileManifest oldManifest,
            ProjectInfo projectInfo,
            List<FileManifestEntry> filesToDownload,
            FileComparisonChecker fileComparison,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Throws if cancelled before any file is touched; later cancellation is handled inside
            // DownloadFile.
            SetState(ViewState.Downloading, "Downloading project files");

            // Perform download on temporary folder
            if (!CreateDirectory(_tempDownloadDirectory, true))
            {
                return false;
            }

            var downloadKeys = new List<Guid>();

            foreach (var file in filesToDownload)
            {
                var downloadInfo = _downloadTracker.GetInfo(file.Key);
                // Tracking info is fetched by key, so every file passed in must have been tracked
                // beforehand.
                Assert.IsNotNull(downloadInfo.RemotePath ?? downloadInfo.LocalPath, "File remote and local path must have values");

                if (!IsInsideDirectory(_tempDownloadDirectory, downloadInfo.LocalPath) ||
                    !IsInsideDirectory(projectInfo.ProjectPath, downloadInfo.LocalPath))
                {
                    var msg = $"File path '{downloadInfo.LocalPath}' points outside the project folder";
                    Log.Error(msg);
                    SetState(ViewState.Complete, msg);
                    return false;
                }

                // Temp and project copies share the same relative path.
                var tempLocalPath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, downloadInfo.LocalPath);
                var fileName = Path.GetFileName(tempLocalPath);

                // For local file copy, look in previous versions to try to find file
                // with same hash first before downloading
                var matchingPreviousManifestFile = oldManifest?.Files?.Where(x => !string.IsNullOrEmpty(x.RemotePath) && x.Source == file.Source) ?? Enumerable.Empty<FileManifestEntry>();
                // Looks in the previous manifest for entries with the same Source but a different
                // RemotePath. If the old file's old hash equals the new file's new hash, the local
                // file is copied into the temp folder instead of being downloaded.
                var isFileCopied = false;
                foreach (var fileEntry in matchingPreviousManifestFile)
                {
                    if (null != fileEntry && fileEntry.RemotePath != downloadInfo.RemotePath)
                    {
                        var areFilesSame = fileComparison.TryCompareHashes(
                                PathUtil.NormalizeDirectorySeparators(fileEntry.LocalPath),
                                PathUtil.NormalizeDirectorySeparators(downloadInfo.LocalPath));

                        // A null result (hash unknown) counts as different.
                        if (areFilesSame == true)
                        {
                            var downloadLocalPathWithRoot = PathUtil.CombineAndNormalize(_tempDownloadDirectory, downloadInfo.LocalPath);
                            if (!CreateDirectory(Path.GetDirectoryName(downloadLocalPathWithRoot), true))
                            {
                                return false;
                            }

                            // Removed first because File.Copy without overwrite throws when the
                            // target exists.
                            if (File.Exists(downloadLocalPathWithRoot))
                            {
                                File.Delete(downloadLocalPathWithRoot);
                            }

                            var previousPath = PathUtil.CombineAndNormalize(projectInfo.ProjectPath, fileEntry.LocalPath);

                            if (IsInsideDirectory(projectInfo.ProjectPath, fileEntry.LocalPath) && File.Exists(previousPath))
                            {
                                File.Copy(previousPath, downloadLocalPathWithRoot);
                                Log.Info($"Skipped downloading '{fileName}' as an existing local copy was used.");
                                // The full file size counts as progress although nothing was
                                // transferred, so the bar can still reach the total.
                                _downloadSizeProgress.Value += downloadInfo.TotalLength;
                                downloadKeys.Add(file.Key);
                                isFileCopied = true;
                                break;
                            }
                        }
                    }
                }

                if (isFileCopied)
                {
                    _uniqueLocalPathsDownloaded.Add(file.LocalPath);
                    _currentFileIndex.Value += 1;
                    continue;
                }

                // A current project file is not added to downloadKeys, so MoveFilesToDestination
                // leaves it untouched.
                if (!fileComparison.IsProjectFileDownloadRequired(
                        downloadInfo,
                        projectInfo.ProjectPath,
                        PathUtil.NormalizeDirectorySeparators(downloadInfo.LocalPath)))
                {
                    Log.Info($"Skipped downloading '{fileName}' as the project file is already up to date");
                    _downloadSizeProgress.Value += downloadInfo.TotalLength;
                }
                else if (!IsTempFileDownloadRequired(downloadInfo, tempLocalPath))
                {
                    // A complete temp copy is moved without transferring again.
                    Log.Info($"Skipped downloading '{fileName}' as the downloaded file already exists");
                    _downloadSizeProgress.Value += downloadInfo.TotalLength;
                    downloadKeys.Add(file.Key);
                }
                else
                {
                    SetState(ViewState.Downloading, GetDownloadProgressString());

                    // A failed file aborts the language. Files finished so far stay in the temp
                    // folder and stay tracked for a later resume.
                    if (await DownloadFile(tempLocalPath, projectInfo, downloadInfo, cancellationToken))
                    {
                        downloadKeys.Add(file.Key);
                    }
                    else
                    {
                        Log.Error($"Failed to write to file '{tempLocalPath}'");
                        return false;
                    }
                }

                _uniqueLocalPathsDownloaded.Add(file.LocalPath);
                _currentFileIndex.Value += 1;
            }

            SetState(ViewState.Downloading, "Extracting files from the download directory");

            // Moves only the files collected in downloadKeys.
            if (!MoveFilesToDestination(_tempDownloadDirectory, projectInfo.ProjectPath, downloadKeys))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streams one file into localPath, resuming from the tracked DownloadedLength. It advances
        /// once per frame, feeding progress and rate. Returns false on an exception or an
        /// unfinished transfer, with a message on the popups.
        /// </summary>
        private async Task<bool> DownloadFile(
            string localPath,
            ProjectInfo projectInfo,
            DownloadTracker.DownloadInfo downloadInfo,
            CancellationToken token)
        {
            if (!CreateDirectory(Path.GetDirectoryName(localPath), true))
            {
                return false;
            }

            JsonWebServiceProxy.FileDownloadInfo downloadRequest = null;

            try
            {
                // Passes the bytes already recorded so the transfer continues from there.
                downloadRequest = _portalHelper.StreamPublishedFile(projectInfo.Id, downloadInfo.RemotePath, localPath, downloadInfo.DownloadedLength, token);

                var hasSampled = false;
                long prevSampleSize = 0, sampleBytesDownloaded = 0;
                var prevSampleTime = DateTime.UtcNow;
                var sampleTime = DateTime.UtcNow.AddMilliseconds(_sampleTimeWaitMs);
                // Total progress has to be done here because
                // Each new file starts at 0
                var initialBytesDownloaded = downloadInfo.DownloadedLength;
                
                while (!downloadRequest.Finished)
                {
                    token.ThrowIfCancellationRequested();

                    if (DateTime.UtcNow >= sampleTime)
                    {
                        // Each sample reports its bytes to the rate and to shown progress, then
                        // saves the tracker so an interruption keeps the latest DownloadedLength.
                        CalculateDownloadSpeed(sampleBytesDownloaded, prevSampleTime);
                        _downloadSizeProgress.Value += sampleBytesDownloaded;
                        hasSampled = true;
                        sampleBytesDownloaded = 0;
                        prevSampleTime = DateTime.UtcNow;
                        sampleTime = sampleTime.AddMilliseconds(_sampleTimeWaitMs);

                        _downloadTracker.Save();
                    }

                    // prevSampleSize starts at 0, so the first pass counts the resumed bytes once.
                    // Example: 4 MB already present and 0.1 MB new gives a first delta of 4.1 MB,
                    // which matches the full file size counted toward the total.
                    var bytesDownloaded = initialBytesDownloaded + downloadRequest.Progress;
                    sampleBytesDownloaded += bytesDownloaded - prevSampleSize;
                    prevSampleSize = bytesDownloaded;
                    downloadInfo.DownloadedLength = bytesDownloaded;
                    
                    await Awaiters.NextFrame;
                }

                // Equals the unreported sample bytes plus the bytes received since the last pass.
                // Example: initial 0, sample 1,000, prevSampleSize 5,000, Progress 5,200 gives
                // 1,200.
                var finalBytesDownloaded = (initialBytesDownloaded + sampleBytesDownloaded + downloadRequest.Progress) - prevSampleSize;
                _downloadSizeProgress.Value += finalBytesDownloaded;

                // A file finishing within one interval still contributes a rate sample.
                if (!hasSampled)
                {
                    CalculateDownloadSpeed(finalBytesDownloaded, prevSampleTime);
                }

                if (downloadRequest.Downloaded)
                {
                    // Records the full length so IsTempFileDownloadRequired treats the temp file
                    // as complete on a retry.
                    downloadInfo.DownloadedLength = initialBytesDownloaded + downloadRequest.Progress;
                    _downloadTracker.Save();
                }

                // If there's an error rethrow it so it gets picked up below
                if (downloadRequest.Exception != null)
                {
                    downloadRequest.Exception.Rethrow();
                }
            }
            catch (Exception ex)
            {
                var msg = $"Failed to download the file to '{Path.GetDirectoryName(localPath)}'";
                Log.Error($"{msg}\nError: {ex}");
                SetState(ViewState.Complete, msg);
                return false;
            }
            finally
            {
                if (downloadRequest != null)
                {
                    Log.Info($"'{downloadRequest.Status}' - '{downloadRequest.StatusMessage}'");
                }
            }

            if (downloadRequest.Downloaded)
            {
                _savedSettingsHelper.SaveSettings();
                downloadRequest = null;
                return true;
            }

            // The message depends on whether the device still reports network reachability.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                SetState(ViewState.Complete, "File download failed, internet connection lost");
            }
            else
            {
                SetState(ViewState.Complete, $"File download failed with status code '{downloadRequest.StatusMessage}'");
            }

            return false;
        }

        /// <summary>
        /// Removes files that the chosen languages no longer need. It keeps manifest and hash XML
        /// for those languages and first-level Productions folders that hold manifest files, then
        /// deletes the rest and prunes empty folders. Returns false when the project folder is
        /// missing or a deletion fails.
        /// </summary>
        private async Task<bool> CleanupProjectFiles(ProjectInfo projectInfo, List<LanguageModel> languages)
        {
            if (!Directory.Exists(projectInfo.ProjectPath))
            {
                return false;
            }

            // A first-level folder under Productions is kept only when it equals the folder of
            // some manifest file; otherwise every file beneath it is deleted.
            var validProductionDirectories = new HashSet<string>();
            var validManifestAndHashFiles = new HashSet<string>();

            foreach (var language in languages)
            {
                var manifest = await _fileManifestCache.Lookup(projectInfo.ProjectPath, language.Code);

                if (manifest != null)
                {
                    foreach (var file in manifest.Files)
                    {
                        if (!string.IsNullOrEmpty(file.LocalPath))
                        {
                            var filePath = PathUtil.CombineAndNormalize(projectInfo.ProjectPath, file.LocalPath);
                            validProductionDirectories.Add(Path.GetDirectoryName(filePath));
                        }
                    }

                    validManifestAndHashFiles.Add(
                        PathUtil.CombineAndNormalize(projectInfo.ProjectPath, $"filemanifest_{projectInfo.Platform}_{language.Code}.xml"));

                    validManifestAndHashFiles.Add(
                        PathUtil.CombineAndNormalize(projectInfo.ProjectPath, $"productionhashes_{projectInfo.Platform}_{language.Code}.xml"));

                    _fileManifestCache.Unload(projectInfo.ProjectPath);
                }
            }

            // If there is a production in the project that doesn't have a special
            // name, that production will have a directory named after the production ID
            // so we get all first levels in the `Productions` folder, and remove the ones we know are in use,
            // without needing to keep track of the names of the new productions
            var productionsPath = Path.Combine(projectInfo.ProjectPath, "Productions");
            // Without a Productions folder there is nothing there to check.
            var productionDirectories = Directory.Exists(productionsPath)
                ? Directory.GetDirectories(productionsPath)
                : new string[0];

            // Check for stale files because language seletions may have changed
            var projectFiles = Directory.GetFiles(projectInfo.ProjectPath, "*.xml");

            // A set, so a file found by both searches is deleted once.
            var filesToDelete = new HashSet<string>();

            foreach (var dir in productionDirectories)
            {
                if (!validProductionDirectories.Contains(dir))
                {
                    filesToDelete.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
                }
            }

            // Check if the found XML files are needed still (i.e. the user may have changed the language settings)
            foreach (var file in projectFiles)
            {
                if (!validManifestAndHashFiles.Contains(file))
                {
                    filesToDelete.Add(file);
                }
            }

            // Nothing stale, so nothing is deleted.
            if (filesToDelete.IsEmpty())
            {
                return true;
            }

            Log.Info($"Cleaning up the project.\nFiles: {string.Join("\n", filesToDelete)}");

            foreach (var file in filesToDelete)
            {
                if (!DeleteFile(file, true))
                {
                    return false;
                }
            }

            // Removes folders emptied by the deletions; the project folder itself stays.
            if (!DeleteEmptyDirectoriesInDir(projectInfo.ProjectPath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when relativePath resolves inside baseDirectory. The trailing separator stops
        /// "C:/Temp2/x" from matching base "C:/Temp", and "../x" resolves outside and fails. An
        /// empty base means the current directory, and any exception from path resolution returns
        /// false.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string relativePath)
        {
            try
            {
                var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(PathUtil.CombineAndNormalize(baseDirectory, relativePath));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the temp file is missing, was not fully recorded, or its size differs.
        /// Example: total 10 MB, recorded 10 MB, file 9 MB gives true.
        /// </summary>
        private bool IsTempFileDownloadRequired(DownloadTracker.DownloadInfo downloadInfo, string tempFilePath)
        {
            return
                !File.Exists(tempFilePath) ||
                downloadInfo.DownloadedLength != downloadInfo.TotalLength ||
                new FileInfo(tempFilePath).Length != downloadInfo.TotalLength;
        }

        /// <summary>
        /// Rate is bytes scaled to one second. Example: 20,000 bytes over 100 ms gives 200,000 B/s.
        /// The shown rate averages the filled slots; samples of 1,000, 2,000 and 3,000 give 6,000 /
        /// 3 = 2,000 until the buffer fills.
        /// </summary>
        private void CalculateDownloadSpeed(long sampleBytesDownloaded, DateTime prevSampleTime)
        {
            var elapsedMs = (DateTime.UtcNow - prevSampleTime).TotalMilliseconds;
            var downloadRate = sampleBytesDownloaded * (1000.0 / elapsedMs);
            _samples[_sampleIndex % _samples.Length] = downloadRate;
            _sampleIndex++;

            _downloadRate.Value = (long)(_samples.Sum() / Math.Min(_sampleIndex, _samples.Length));
        }

        /// <summary>
        /// For each key, an existing target is deleted, its folder created and the temp file moved.
        /// Any failure stops the move and returns false.
        /// </summary>
        private bool MoveFilesToDestination(string fromDir, string toDir, IEnumerable<Guid> relativeFiles)
        {
            foreach (var key in relativeFiles)
            {
                var info = _downloadTracker.GetInfo(key);
                var fromPath = PathUtil.CombineAndNormalize(fromDir, info.LocalPath);
                var toPath = PathUtil.CombineAndNormalize(toDir, info.LocalPath);

                if (File.Exists(toPath) && !DeleteFile(toPath, true))
                {
                    return false;
                }

                if (!CreateDirectory(Path.GetDirectoryName(toPath), true))
                {
                    return false;
                }

                if (!MoveFile(fromPath, toPath, true))
                {
                    return false;
                }

                // Setting the manifest's time lets the timestamp fallback in
                // IsProjectFileDownloadRequired see the file as current next time.
                File.SetLastWriteTimeUtc(toPath, info.LastModified);
            }

            // Delete empty directories after moving so we don't have a bunch of empty
            // folders sitting around in our temp download dir
            DeleteEmptyDirectoriesInDir(fromDir);
            // Pruning the temp folder does not affect the result.
            return true;
        }

        /// <summary>
        /// Like the other file helpers below, turns exceptions into false with a readable reason,
        /// optionally shown on the popups as Complete.
        /// </summary>
        private bool MoveFile(string fromPath, string toPath, bool setStateOnFailure)
        {
            try
            {
                File.Move(fromPath, toPath);
                return true;
            }
            catch (Exception ex)
            {
                var reason =
                    ex is DirectoryNotFoundException
                    ? "Either the target or source directory was not found"
                    : ex is UnauthorizedAccessException
                        ? "Unauthorized access"
                        : ex.Message ?? ex.GetType().FullName;

                var msg = $"Failed to move '{fromPath}' to '{toPath}' - {reason}";
                Log.Error($"{msg}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, msg);
                }

                return false;
            }
        }

        private bool CreateDirectory(string fullDirectoryPath, bool setStateOnFailure)
        {
            try
            {
                Directory.CreateDirectory(fullDirectoryPath);
                return true;
            }
            catch (Exception ex)
            {
                var reason =
                    ex is DirectoryNotFoundException
                        ? "Directory not found"
                        : ex is UnauthorizedAccessException
                            ? "Unauthorized access"
                            : ex.Message ?? ex.GetType().FullName;

                // The message names the parent of the folder that could not be created.
                var msg = $"Failed to create folder '{Path.GetDirectoryName(fullDirectoryPath)}' - {reason}";
                Log.Error($"{msg}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, msg);
                }

                return false;
            }
        }

        private bool DeleteDirectory(string fullDirectoryPath, bool recursive, bool setStateOnFailure)
        {
            try
            {
                Directory.Delete(fullDirectoryPath, recursive);
                return true;
            }
            catch (Exception ex)
            {
                var reason = ex is UnauthorizedAccessException
                    ? "Unauthorized access"
                    : ex.Message ?? ex.GetType().FullName;

                var msg = $"Failed to delete '{fullDirectoryPath}' - {reason}";
                Log.Error($"{msg}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, msg);
                }

                return false;
            }
        }

        private bool DeleteFile(string fullFilePath, bool setStateOnFailure)
        {
            try
            {
                File.Delete(fullFilePath);
                return true;
            }
            catch (Exception ex)
            {
                var reason = ex is UnauthorizedAccessException
                    ? "Unauthorized access"
                    : ex.Message ?? ex.GetType().FullName;

                var msg = $"Failed to delete '{fullFilePath}' - {reason}";
                Log.Error($"{msg}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, msg);
                }

                return false;
            }
        }

        /// <summary>
        /// Depth first, so children are pruned before their parent is checked and chains of empty
        /// folders collapse. startDirPath itself is never deleted. A missing or empty path returns
        /// true.
        /// </summary>
        private bool DeleteEmptyDirectoriesInDir(string startDirPath)
        {
            if (string.IsNullOrEmpty(startDirPath) || !Directory.Exists(startDirPath))
            {
                return true;
            }

            foreach (var dir in Directory.GetDirectories(startDirPath))
            {
                DeleteEmptyDirectoriesInDir(dir);

                if (Directory.GetFiles(dir).Length == 0 &&
                    Directory.GetDirectories(dir).Length == 0 &&
                    !DeleteDirectory(dir, false, false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Common languages become fully supported, and the rest of the full list partially
        /// supported. The preferred language, or its fallback, starts selected, and the project's
        /// default language is flagged. Example: common {en}, all {en, fr} gives en as All and fr
        /// as Partial.
        /// </summary>
        private List<LanguageModel> GenerateLanguages(HashSet<string> fullySupportedLanguages, HashSet<string> allLanguages)
        {
            // A null full list leaves no partial languages.
            var partiallySupportedLanguages = (IEnumerable<string>)allLanguages?.Except(fullySupportedLanguages) 
                ?? Enumerable.Empty<string>();

            var languageToSelect = LanguageHelper.TryGetPreferredLanguageOrFallback(
                fullySupportedLanguages.Concat(partiallySupportedLanguages).ToList(), 
                _sceneSettings.LanguageInfo.UserPreferredLanguage);

            var defaultLanguage = _sceneSettings.Project.Language;
            var languages = new List<LanguageModel>();

            foreach (var language in LanguageHelper.GetLanguageInfoFromNames(fullySupportedLanguages))
            {
                languages.Add(LanguageModel.Create(
                    language.Name,
                    language.DisplayName, 
                    LanguageSupportLevel.All,
                    language.Name.Equals(languageToSelect),
                    language.Name.Equals(defaultLanguage)));
            }

            foreach (var language in LanguageHelper.GetLanguageInfoFromNames(partiallySupportedLanguages))
            {
                languages.Add(LanguageModel.Create(
                    language.Name, 
                    language.DisplayName, 
                    LanguageSupportLevel.Partial, 
                    language.Name.Equals(languageToSelect),
                    language.Name.Equals(defaultLanguage)));
            }

            // If there's only one language available disable the ability
            // to choose the language since it will be completely overriden later
            if (languages.Count == 1)
            {
                // With a single language there is nothing to choose, so it is shown as downloading
                // and cannot be toggled.
                languages[0].State.Value = ModelLocalState.NoneIsDownloading;
                languages[0].IsInteractable.Value = false;
            }
            return languages;
        }

        private void OnContinueClicked()
        {
            _continueStream.OnNext(Unit.Default);
        }

        private void OnCloseClicked()
        {
            _cancelStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Both values change together; Tick forwards them on the next update.
        /// </summary>
        private void SetState(ViewState newState, string newMessage)
        {
            _viewState.Value = newState;
            _displayText.Value = newMessage;
        }

        /// <summary>
        /// Built as current of total with the rate per second, then the file index over the file
        /// total.
        /// </summary>
        private string GetDownloadProgressString()
        {
            var speed = $"{HumanReadableUtil.GetBytes(_downloadRate.Value, 2)}";

            var current = HumanReadableUtil.GetBytes(_downloadSizeProgress.Value, 2);
            var total = HumanReadableUtil.GetBytes(_totalDownloadSize, 2);

            return $"{current} of {total} ({speed}/S)" +
                $"\n{_currentFileIndex.Value}/{_totalFiles} Total Files";
        }

        /// <summary>
        /// Per-project resume records in a JSON file in the temp folder, keyed by manifest entry
        /// Guid. Each record holds how much of a file has arrived. Load must precede other use, and
        /// Save deletes the file when nothing is tracked.
        /// </summary>
        private class DownloadTracker
        {
            private readonly string _tempPath;
            private readonly string _projectId;
            private Dictionary<Guid, DownloadInfo> _downloadInfo;

            public IReadOnlyDictionary<Guid, DownloadInfo> DownloadInfos => _downloadInfo;

            private string TrackedFilePath => PathUtil.CombineAndNormalize(_tempPath, $"download_tracking_{_projectId}.json");

            public DownloadTracker(string tempPath, string projectId)
            {
                _tempPath = tempPath;
                _projectId = projectId;
            }

            public DownloadInfo GetInfo(Guid key)
            {
                return _downloadInfo[key];
            }

            /// <summary>
            /// A missing file or a JSON null leaves an empty dictionary, so later calls never see
            /// null.
            /// </summary>
            public void Load()
            {
                var trackedFilePath = TrackedFilePath;

                if (PathUtil.PathExists(trackedFilePath))
                {
                    var json = File.ReadAllText(trackedFilePath);
                    _downloadInfo = JsonConvert.DeserializeObject<Dictionary<Guid, DownloadInfo>>(json);
                }

                if (_downloadInfo == null)
                {
                    _downloadInfo = new Dictionary<Guid, DownloadInfo>();
                }
            }

            /// <summary>
            /// Writes to a random temp file first and then moves it over the tracking file, so a
            /// crash mid-write does not replace the previous tracking file with a partial one.
            /// </summary>
            public void Save()
            {
                if (_downloadInfo.Count == 0)
                {
                    File.Delete(TrackedFilePath);
                    return;
                }

                Directory.CreateDirectory(_tempPath);
                var tempFilePath = PathUtil.CombineAndNormalize(_tempPath, Path.GetRandomFileName());
                File.WriteAllText(tempFilePath, JsonConvert.SerializeObject(_downloadInfo, Formatting.Indented));
                PathUtil.MoveConsistent(tempFilePath, TrackedFilePath);
            }

            /// <summary>
            /// Drops any progress for the entry and tracks it again from zero.
            /// </summary>
            public void ResetTracking(FileManifestEntry fileEntry)
            {
                _downloadInfo.Remove(fileEntry.Key);
                Track(fileEntry);
            }

            /// <summary>
            /// Dictionary.Add throws on a duplicate key, so callers check first or use
            /// ResetTracking. Missing size and time default to 0 and DateTime's default.
            /// </summary>
            public void Track(FileManifestEntry fileEntry)
            {
                _downloadInfo.Add(fileEntry.Key, new DownloadInfo
                {
                    DownloadedLength = 0,
                    LocalPath = PathUtil.NormalizeDirectorySeparators(fileEntry.LocalPath),
                    RemotePath = fileEntry.RemotePath,
                    TotalLength = fileEntry.FileSize.GetValueOrDefault(),
                    LastModified = fileEntry.LastModified.GetValueOrDefault()
                });
            }

            public void Untrack(Guid key)
            {
                _downloadInfo.Remove(key);
            }

            public void Untrack(IEnumerable<Guid> keys)
            {
                foreach (var key in keys)
                {
                    _downloadInfo.Remove(key);
                }
            }

            /// <summary>
            /// Serialized as part of the tracking JSON. DownloadedLength grows during streaming and
            /// is compared with TotalLength to tell complete files from partial ones.
            /// </summary>
            public class DownloadInfo
            {
                public string RemotePath;
                public string LocalPath;
                public long DownloadedLength;
                public long TotalLength;
                public DateTime LastModified;
            }
        }

        /// <summary>
        /// Compares the hashes saved with the local copy against the server's new hashes. When
        /// hashes are unavailable it falls back to file timestamp and size.
        /// </summary>
        private class FileComparisonChecker
        {
            private readonly Dictionary<string, string> _oldProductionHashes;
            private readonly Dictionary<string, string> _newProductionHashes;

            public FileComparisonChecker(ProductionHashes oldProductionHashes, ProductionHashes newProductionHashes)
            {
                _oldProductionHashes = oldProductionHashes?.PathHashLookup;
                _newProductionHashes = newProductionHashes?.PathHashLookup;
            }

            /// <summary>
            /// True when the project file is missing or differs from the new version.
            /// </summary>
            public bool IsProjectFileDownloadRequired(
                DownloadTracker.DownloadInfo downloadInfo,
                string projectPath,
                string localPath)
            {
                var localFilePath = PathUtil.CombineAndNormalize(projectPath, localPath);

                if (!File.Exists(localFilePath))
                {
                    return true;
                }

                // The same relative path is looked up in both the old and new hashes.
                var areSameByHash = TryCompareHashes(localPath, localPath);

                if (areSameByHash.HasValue)
                {
                    return !areSameByHash.Value;
                }

                // Used when hashes cannot decide. MoveFilesToDestination sets the write time to
                // the manifest's, so a file moved earlier compares equal here.
                var lastModified = File.GetLastWriteTimeUtc(localFilePath);
                var fileSize = new FileInfo(localFilePath).Length;
                return downloadInfo.LastModified != lastModified || fileSize != downloadInfo.TotalLength;
            }

            /// <summary>
            /// Null when either lookup is missing or the path is absent from either one; otherwise
            /// whether the two hashes are equal.
            /// </summary>
            public bool? TryCompareHashes(string oldFilePath, string newFilePath)
            {
                if (_oldProductionHashes == null || _newProductionHashes == null)
                {
                    return null;
                }

                if (_oldProductionHashes.TryGetValue(oldFilePath, out var oldHash) &&
                    _newProductionHashes.TryGetValue(newFilePath, out string newHash))
                {
                    return oldHash == newHash;
                }

                return null;
            }
        }
    }
}
