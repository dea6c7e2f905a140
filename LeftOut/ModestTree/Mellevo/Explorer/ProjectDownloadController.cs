/*
 * Downloads an online project into a local folder. It resolves the project, asks the server to
 * publish it, and fetches a file manifest and an optional hash table for each language. Each file
 * is then downloaded or reused into a staging folder and moved into the project folder, with the
 * manifest written beside them. A JSON tracking file in the staging folder records per-file
 * progress so an interrupted file resumes from its saved length. Progress and state live in
 * reactive properties whose subscriptions only raise dirty flags, and Tick redraws every
 * registered popup when a flag is set; popups must be registered before the language rows are
 * built, since rows are added only to popups already in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public partial class ProjectDownloadController : DisposableCollectorBase, IInitializable, ITickable
    {
        /// <summary>
        /// Status reported to the caller; Succeeded is also used when only some of the selected
        /// languages downloaded.
        /// </summary>
        public enum DownloadStatuses
        {
            None,
            Cancelled,
            Succeeded,
            Failed
        }

        /// <summary>
        /// Reason is set separately from Status, so a run can end Failed with Reason still None, or
        /// Succeeded with a Reason left by a language that failed.
        /// </summary>
        public enum DownloadFailures
        {
            None,
            Generic,
            ProjectNotFound,
            PublishFailed,
            NoCommonLanguages,
            PlatformCompatibility,
            SerializationVersion,
            WriteAccess
        }

        /// <summary>
        /// Its default value is Status None and Reason None, which is what a run returns when no
        /// step writes to it, for example when no download is started.
        /// </summary>
        public struct DownloadResult
        {
            public DownloadStatuses Status;
            public DownloadFailures Reason;
        }

        /// <summary>
        /// Selects the panel each popup shows through SetState; most failure paths move to Complete
        /// with the error text as the message.
        /// </summary>
        public enum ViewState
        {
            PromptToDownload,
            PromptToUpdate,
            SelectLanguage,
            Publishing,
            Downloading,
            Complete
        }

        /// <summary>
        /// Interval between speed samples in DownloadFile; each sample also saves the tracker, so
        /// this sets how often the resume point reaches disk.
        /// </summary>
        private const double _sampleTimeWaitMs = 250.0;

        /// <summary>
        /// Parent folder for projects that have no LocalPath yet; each project gets a subfolder
        /// named after it.
        /// </summary>
        private readonly string _rootDownloadDirectory = PathUtil.GetFullUserStoragePath("ExplorerLesson");

        /// <summary>
        /// Staging folder: files land here first and are moved into the project only after every
        /// file of a language is ready; it also holds the per-project tracking JSON.
        /// </summary>
        private readonly string _tempDownloadDirectory = PathUtil.GetFullUserStoragePath("TEMP_DOWNLOAD");

        /// <summary>
        /// Ring buffer of bytes-per-second samples averaged into _downloadRate; 40 samples at one
        /// per 250 ms span about ten seconds.
        /// </summary>
        private readonly double[] _samples = new double[40];

        private readonly SerializationManager _serializationManager;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly FileManifestCache _fileManifestCache;
        private readonly PopupController _popupController;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ProjectsHelper _projectHelper;
        private readonly PortalHelper _portalHelper;

        /// <summary>
        /// Only the properties subscribed in Initialize raise dirty flags; _currentLength has no
        /// subscription and is read only when some other flag causes a redraw.
        /// </summary>
        private readonly ReactiveProperty<ViewState> _viewState = new ReactiveProperty<ViewState>();
        private readonly ReactiveProperty<string> _displayText = new ReactiveProperty<string>();
        private readonly ReactiveProperty<string> _currentFileCount = new ReactiveProperty<string>();
        private readonly ReactiveProperty<long> _currentFileProgress = new ReactiveProperty<long>();
        private readonly ReactiveProperty<long> _currentFileSize = new ReactiveProperty<long>();
        private readonly ReactiveProperty<long> _downloadRate = new ReactiveProperty<long>();
        private readonly ReactiveProperty<float> _currentLength = new ReactiveProperty<float>();
        /// <summary>
        /// _completeStream fires once at the end of each download run whatever the outcome;
        /// _continueStream and _cancelStream carry button presses from every registered popup.
        /// </summary>
        private readonly Subject<Unit> _completeStream = new Subject<Unit>();
        private readonly Subject<Unit> _continueStream = new Subject<Unit>();
        private readonly Subject<Unit> _cancelStream = new Subject<Unit>();

        /// <summary>
        /// Popups receiving updates in Tick; language rows are added only to popups already in this
        /// list when PopulateLanguages runs.
        /// </summary>
        private readonly List<ProjectDownloadPopup> _activeViews = new List<ProjectDownloadPopup>();
        /// <summary>
        /// Shared by all popups, so a selection made in one popup shows in the others; rebuilt for
        /// each run and disposed at its end.
        /// </summary>
        private readonly List<LanguageModel> _languageModels = new List<LanguageModel>();

        /// <summary>
        /// Recreated per run in the outer DownloadProject, keyed by project id so each project has
        /// its own tracking file.
        /// </summary>
        private DownloadTracker _downloadTracker;
        /// <summary>
        /// _viewStateDirty makes Tick push the view state, _isFileDirty refreshes message, file
        /// name and count text, and _isDirty covers progress values; the progress bar and speed
        /// line are redrawn whenever any flag is set.
        /// </summary>
        private bool _viewStateDirty;
        private bool _isFileDirty;
        private bool _isDirty;
        /// <summary>
        /// Sum of FileSize over every entry with a LocalPath across the selected languages;
        /// denominator of the overall percentage shown in Tick.
        /// </summary>
        private long _totalLength;
        /// <summary>
        /// Running file count across languages so the counter keeps rising, e.g. after a 5-file
        /// first language the second language's first file shows 6/12.
        /// </summary>
        private int _totalFiles;
        /// <summary>
        /// Total samples taken; never reset, so it tells how many ring slots are filled and the
        /// speed average carries over between files and runs.
        /// </summary>
        private int _sampleIndex;

        public ProjectDownloadController(
            SerializationManager serializationManager,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            FileManifestCache fileManifestCache,
            PopupController popupController,
            AsyncProcessor asyncProcessor,
            ProjectsHelper projectHelper,
            PortalHelper portalHelper)
        {
            _serializationManager = serializationManager;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _fileManifestCache = fileManifestCache;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
            _projectHelper = projectHelper;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// UniRx ReactiveProperty emits its current value on subscribe and later only on changed
        /// values, so each flag starts true and assigning an identical value does not cause a
        /// redraw. Subscriptions are disposed with this controller.
        /// </summary>
        public void Initialize()
        {
            _viewState
                .Subscribe(_ => _viewStateDirty = true)
                .AddTo(this);

            _displayText
                .Subscribe(_ => _isFileDirty = true)
                .AddTo(this);

            _currentFileCount
                .Subscribe(_ => _isFileDirty = true)
                .AddTo(this);

            _currentFileProgress
                .Subscribe(_ => _isDirty = true)
                .AddTo(this);

            _currentFileSize
                .Subscribe(_ => _isDirty = true)
                .AddTo(this);

            _downloadRate
                .Subscribe(_ => _isDirty = true)
                .AddTo(this);
        }

        /// <summary>
        /// Called every frame but redraws only when a flag is set; the speed line is rebuilt on
        /// each redraw because it mixes rate, overall percentage and per-file sizes.
        /// </summary>
        public void Tick()
        {
            if (_isDirty || _isFileDirty || _viewStateDirty)
            {
                // Rate is the averaged bytes per second, formatted with two decimals like the
                // other byte counts.
                var rate = $"{HumanReadableUtil.GetBytes(_downloadRate.Value, 2)}/s";

                var downloaded = HumanReadableUtil.GetBytes(_currentFileProgress.Value, 2) ?? string.Empty;

                var progress = 0.0f;
                var info = string.Empty;

                // A zero size means no file is currently being sized, so only rate and downloaded
                // bytes are shown and the bar is empty.
                if (_currentFileSize.Value > 0)
                {
                    var total = HumanReadableUtil.GetBytes(_currentFileSize.Value, 2) ?? string.Empty;

                    // Per-file fraction, e.g. 512 of 2048 bytes gives 0.25; the percentage in the
                    // text is overall instead, e.g. 3 MB done of 12 MB total gives 25.0 %.
                    progress = _currentFileProgress.Value / (float)_currentFileSize.Value;
                    info = $"{rate} ({_currentLength.Value / _totalLength * 100:0.0} %) | {downloaded} of {total}";
                }
                else
                {
                    progress = 0;
                    info = $"{rate} | {downloaded}";
                }

                // Flags are read per popup but cleared only after the loop, so every popup gets
                // the same updates.
                foreach (var popup in _activeViews)
                {
                    if (_viewStateDirty)
                    {
                        popup.SetState(_viewState.Value);
                    }

                    if (_isFileDirty)
                    {
                        popup.Panel.MessageField.Text = _displayText.Value;
                        popup.Panel.FileName.SetTextWithEllipsis(_displayText.Value);
                        popup.Panel.FileCount.SetTextWithEllipsis(_currentFileCount.Value);
                    }

                    popup.Panel.Progressbar.Value = progress;
                    popup.Panel.SpeedAndTimeLeft.Text = info;
                }

                _viewStateDirty = false;
                _isFileDirty = false;
                _isDirty = false;
            }
        }

        /// <summary>
        /// Update, left, centre download and download-language presses push to _continueStream;
        /// cancel-update, right, cancel-language, cancel and close push to _cancelStream.
        /// Subscriptions are tied to the view, so unregistering does not remove them.
        /// </summary>
        public void RegisterView(ProjectDownloadPopup view)
        {
            _activeViews.Add(view);

            view.Panel.UpdateProjectButton.Events.ControlPress
                .Subscribe(_ => OnContinueClicked())
                .AddTo(view);

            view.Panel
                .CancelUpdateButton.Events.ControlPress
                .Subscribe(_ => OnCloseClicked())
                .AddTo(view);

            view.Panel
                .LeftButton.Events.ControlPress
                .Subscribe(_ => OnContinueClicked())
                .AddTo(view);

            view.Panel
                .RightButton.Events.ControlPress
                .Subscribe(_ => OnCloseClicked())
                .AddTo(view);

            view.Panel
                .DownloadLanguageButtonCenter.Events.ControlPress
                .Subscribe(_ => OnContinueClicked())
                .AddTo(view);

            view.Panel
                .DownloadLanguageButton.Events.ControlPress
                .Subscribe(_ => OnContinueClicked())
                .AddTo(view);

            view.Panel
                .CancelLanguageButton.Events.ControlPress
                .Subscribe(_ => OnCloseClicked())
                .AddTo(view);

            // The cancel button listens to PointerClick rather than ControlPress like the other
            // buttons.
            view.Panel
                .CancelButton.Events
                .PointerClick
                .Subscribe(_ => OnCloseClicked())
                .AddTo(view);

            view.CloseButton.Events.ControlPress
                .Subscribe(_ => OnCloseClicked())
                .AddTo(view);
        }

        /// <summary>
        /// Only stops Tick updates for this popup; its button subscriptions live until the view is
        /// disposed.
        /// </summary>
        public void UnregisterView(ProjectDownloadPopup view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Deep-link entry: marks an update as required, puts language selection into single-choice
        /// mode, and lets skipPrompt bypass the prompt.
        /// </summary>
        public Task<DownloadResult> StartAnonymousProjectDownload(ProjectsHelper.ProjectModel projectModel, bool skipPrompt, CancellationToken token)
        {
            var downloadInfo = new DownloadInfo
            {
                Project = projectModel,
                IsDeepLink = true,
                HasLocalPath = !string.IsNullOrEmpty(projectModel.LocalPath),
                IsUpdateRequired = true,
                SkipPrompt = skipPrompt
            };

            return StartProjectDownload(downloadInfo, token);
        }

        /// <summary>
        /// Regular entry: never skips the prompt, and the caller decides whether an update is
        /// required.
        /// </summary>
        public Task<DownloadResult> StartProjectDownload(ProjectsHelper.ProjectModel projectModel, bool isUpdateRequired, CancellationToken token)
        {
            var downloadInfo = new DownloadInfo
            {
                Project = projectModel,
                IsDeepLink = false,
                HasLocalPath = !string.IsNullOrEmpty(projectModel.LocalPath),
                IsUpdateRequired = isUpdateRequired,
                SkipPrompt = false
            };

            return StartProjectDownload(downloadInfo, token);
        }

        /// <summary>
        /// Validates the project, shows popups, builds the language list, prompts and selects,
        /// downloads, then updates the project model and tears popups and language models down.
        /// Both early failure returns happen before any popup is registered, so they need no
        /// teardown.
        /// </summary>
        private async Task<DownloadResult> StartProjectDownload(DownloadInfo downloadInfo, CancellationToken token)
        {
            // An existing LocalPath is reused; otherwise a project named 'Demo' goes to the Demo
            // subfolder of _rootDownloadDirectory.
            if (downloadInfo.HasLocalPath)
            {
                downloadInfo.Path = downloadInfo.Project.LocalPath;
            }
            else
            {
                downloadInfo.Path = Path.Combine(_rootDownloadDirectory, downloadInfo.Project.Name);
            }

            // A null parse result ends the run as ProjectNotFound without showing any popup.
            var project = await _portalHelper.ParseProjectId(downloadInfo.Project.OnlineId);
            if (project == null)
            {
                Log.Error($"Could not parse project data while downloading the project with ID '{downloadInfo.Project.OnlineId}'");
                return new DownloadResult
                {
                    Status = DownloadStatuses.Failed,
                    Reason = DownloadFailures.ProjectNotFound
                };
            }

            // Without a common language no manifest can be requested, so the user gets a blocking
            // popup and the run fails.
            if (project.CommonLanguages == null || project.CommonLanguages.Length == 0)
            {
                await _popupController.ShowPopupOneButton(
                    "Project Update Failed", "A common language that supports all lessons could not be found. Contact lesson creator to resolve the issue", "OK", token);

                Log.Error(
                    $"A common language that supports all lessons could not be found. Contact lesson creator to resolve the issue. ProjectID: '{downloadInfo.Project.OnlineId}'");

                return new DownloadResult
                {
                    Status = DownloadStatuses.Failed,
                    Reason = DownloadFailures.NoCommonLanguages
                };
            }

            // Registration must come before PopulateLanguages, which adds rows only to registered
            // popups.
            var popups = _popupController.GetProjectDownloadPopups();
            foreach (var popup in popups)
            {
                RegisterView(popup);

                popup.Show(project.Name, downloadInfo.IsDeepLink);
            }

            // Forcing every flag and ticking draws the freshly shown popups at once instead of
            // waiting for a value change.
            _isDirty = true;
            _isFileDirty = true;
            _viewStateDirty = true;
            Tick();

            PopulateLanguages(downloadInfo.IsDeepLink, project.CommonLanguages);

            var projectInfo = new ProjectInfo()
            {
                Id = project.Id,
                Name = project.Name,
                ProjectPath = downloadInfo.Path,
                Platform = _sceneSettings.Project.PublishPlatform,
                SyncSuccessful = false
            };

            // With a skipped prompt and one language, that language is already selected and locked
            // by PopulateLanguages, so the whole model list is passed without a selection step.
            if (downloadInfo.SkipPrompt && project.CommonLanguages.Length == 1)
            {
                await DownloadProjectForLanguages(projectInfo, downloadInfo, _languageModels, token);
            }
            else
            {
                // SkipPrompt short-circuits the prompt, but with several languages the user still
                // picks them.
                var enableProject = downloadInfo.SkipPrompt || await PromptForDownload(projectInfo, downloadInfo.HasLocalPath, downloadInfo.IsUpdateRequired, token);
                if (enableProject)
                {
                    // For an existing project, languages that already have a manifest on disk are
                    // preselected in addition to the defaults.
                    if (downloadInfo.HasLocalPath)
                    {
                        var languages = _fileManifestCache.GetLanguagesFromExistingManifestsInDir(downloadInfo.Path);
                        foreach (var model in _languageModels.Where(x => languages.Contains(x.Code)))
                        {
                            model.IsSelected.Value = true;
                        }
                    }

                    var selectedLanguages = await SelectLanguages(downloadInfo, token);
                    // A null selection means nothing is downloaded and the result keeps whatever
                    // value it has.
                    if (selectedLanguages != null)
                    {
                        await DownloadProjectForLanguages(projectInfo, downloadInfo, selectedLanguages, token);
                    }
                }
            }

            // Only a successful sync gives the project model the new path and publish id; the
            // local and online publish ids get the same value.
            if (projectInfo.SyncSuccessful)
            {
                downloadInfo.Project.LocalPath = projectInfo.ProjectPath;
                downloadInfo.Project.LocalPublishId = projectInfo.PublishId;
                downloadInfo.Project.OnlinePublishId = projectInfo.PublishId;
                downloadInfo.Project.DownloadStatus.Value = ProjectsHelper.ProjectModel.Status.None;

                _projectHelper.UpdateOnlineProject(downloadInfo.Project);
            }

            // Teardown runs for every outcome that reaches here; an exception thrown above, such
            // as a cancellation, skips it.
            foreach (var popup in popups)
            {
                UnregisterView(popup);
                popup.Panel.LanguagesList.ClearRows();
                popup.Close(true);
            }

            // PopulateLanguages clears the list without disposing, so disposal happens here, which
            // also drops the deep-link subscriptions added to each model.
            foreach (var model in _languageModels)
            {
                model.Dispose();
            }
            _languageModels.Clear();

            // Result was filled in place by the download steps; see DownloadResult for its
            // default.
            return projectInfo.Result;
        }

        /// <summary>
        /// Publishes once, fetches the manifest and hashes per language, downloads files per
        /// language, then reports the outcome. Errors are counted per language; each failing step
        /// has already logged and set the view state.
        /// </summary>
        private async Task DownloadProject(
            ProjectInfo projectInfo,
            DownloadInfo downloadInfo,
            List<LanguageModel> languages,
            CancellationToken token)
        {
            _totalFiles = 0;
            int count = 0;
            int errors = 0;

            // The new tracker starts unloaded; Load in the per-language DownloadProject fills it
            // from disk.
            _downloadTracker = new DownloadTracker(_tempDownloadDirectory, projectInfo.Id);

            var fileManifests = new Dictionary<string, FileManifest>();
            var productionsHashes = new Dictionary<string, ProductionHashes>();

            // One publish serves all languages; on failure PublishId stays null.
            await WaitForPublishOutcome(projectInfo, token);

            foreach (var language in languages)
            {
                // With no publish id every language counts as an error, so the run ends in the
                // all-failed branch.
                if (projectInfo.PublishId == null) // an error occurred while getting the publish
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

                // Hashes are optional; without them files are compared by modification time and
                // size only.
                var hashes = await DownloadProductionHashes(projectInfo, language.Code, token);
                if (hashes != null)
                {
                    productionsHashes[language.Code] = hashes;
                }
            }

            // Entries without a LocalPath are never downloaded, so they are left out, and a
            // missing FileSize counts as 0: files of 10 MB and 5 MB plus one path-less entry give
            // 15 MB.
            var totalLength = fileManifests.Values
                .SelectMany(x => x.Files.Where(y => !string.IsNullOrEmpty(y.LocalPath)))
                .Sum(x => x.FileSize ?? 0L);

            _totalLength = totalLength;

            // Overall progress and speed display start from zero for this run.
            _currentLength.Value = 0;
            _downloadRate.Value = 0;

            foreach (var language in fileManifests.Keys)
            {
                // Languages whose hash request failed have no entry in productionsHashes.
                var hashes = productionsHashes.TryGetValue(language);

                var result = await DownloadProject(projectInfo, fileManifests[language], language, hashes, token);
                if (!result)
                {
                    Log.Error($"Failed to download project. Id: '{projectInfo.Id}', Language: '{language}'");
                    errors++;
                }
                else
                {
                    count++;
                }
            }

            // Only a fully successful run cleans up unused project files and leftover staging
            // files.
            if (errors == 0)
            {
                var message = $"Successfully finished downloading the project for '{count}' language(s)";
                Log.Info(message);
                SetState(ViewState.Complete, message);

                // Deep-link downloads skip cleanup, so files of languages not selected this time
                // stay in the project.
                if (!downloadInfo.IsDeepLink)
                {
                    if (!await CleanupProjectFiles(projectInfo, languages))
                    {
                        Log.Error($"Unable to delete unused project files");
                    }
                }

                // This run's files were untracked after each language succeeded, so entries still
                // here belong to other runs; their staging files are deleted.
                var untracked = _downloadTracker.DownloadInfos.ToList();
                if (untracked.Count > 0)
                {
                    Log.Info(
                        $"Cleaning up the temporary downloads folder.\n" +
                        $"Files: {string.Join("\n", untracked)}");

                    foreach (var pair in untracked)
                    {
                        var fullPath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, pair.Value.LocalPath);
                        // Failures here are only logged, so a stuck staging file does not turn a
                        // successful download into an error state.
                        DeleteFile(fullPath, setStateOnFailure: false);
                        _downloadTracker.Untrack(pair.Key);
                    }
                    _downloadTracker.Save();
                }

                projectInfo.Result.Status = DownloadStatuses.Succeeded;
                _completeStream.OnNext(Unit.Default);
            }
            else if (count > 0)
            {
                var message = $"Successfully downloaded '{count}' languages but '{errors}' failed to download";
                Log.Warn(message);
                SetState(ViewState.Complete, message);

                projectInfo.Result.Status = DownloadStatuses.Succeeded;
                _completeStream.OnNext(Unit.Default);
            }
            else
            {
                var message = $"Failed to download any of the selected project languages";
                Log.Error(message);
                SetState(ViewState.Complete, message);

                projectInfo.Result.Status = DownloadStatuses.Failed;
                _completeStream.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// Asks the server to publish and polls every 3 seconds while the publish is Pending or
        /// Processing. PublishId is set only when the publish ends in Complete_Warning or another
        /// status that is not Failed; request failures return early, leaving PublishId null and
        /// Result untouched.
        /// </summary>
        private async Task WaitForPublishOutcome(ProjectInfo projectInfo, CancellationToken token)
        {
            SetState(ViewState.Publishing, $"Connecting to the server to start a publish...");

            var publishResult = await _portalHelper.PostPublish(projectInfo.Id, token);
            if (!publishResult.Succeeded || publishResult.Publish == null)
            {
                Log.Error(
                    $"Failed the POST Publish command for projectId '{projectInfo.Id}'.\n" +
                    $"Error: {publishResult.Exception}");

                SetState(ViewState.Complete, $"Failed to request publish for project id '{projectInfo.Id}'");
                return;
            }

            var postedPublish = publishResult.Publish;
            var publishId = postedPublish.id;
            var publishStatus = (PortalHelper.Publish.PublishStatus)postedPublish.status;

            while (publishStatus == PortalHelper.Publish.PublishStatus.Pending || publishStatus == PortalHelper.Publish.PublishStatus.Processing)
            {
                if (publishStatus == PortalHelper.Publish.PublishStatus.Pending)
                {
                    SetState(ViewState.Publishing, $"Waiting on the server to start building the project...");
                }
                else if (publishStatus == PortalHelper.Publish.PublishStatus.Processing)
                {
                    SetState(ViewState.Publishing, $"Waiting on the server to finish building the project...");
                }

                // Cancellation is checked after each wait and throws OperationCanceledException
                // out of the whole run.
                await Awaiters.Seconds(3.0f);
                token.ThrowIfCancellationRequested();

                publishResult = await _portalHelper.GetPublish(postedPublish.id, token);
                if (!publishResult.Succeeded || publishResult.Publish == null)
                {
                    Log.Error($"Failed to poll the server for the publish with the ID '{projectInfo.Id}'");
                    SetState(ViewState.Complete, $"Failed to poll the server for the publish");
                    return;
                }
                postedPublish = publishResult.Publish;
                publishStatus = (PortalHelper.Publish.PublishStatus)postedPublish.status;
            }

            token.ThrowIfCancellationRequested();
            var publishLogLink = _portalHelper.GetPublishLogLink(publishId);
            Log.Info($"Publish log after publish with id '{publishId}' finished. Log can be found here: {publishLogLink}");

            // Failed is the only status that writes Result here; Complete_Warning and any other
            // final status keep ViewState.Publishing so downloading continues.
            switch (publishStatus)
            {
                case PortalHelper.Publish.PublishStatus.Failed:
                    {
                        SetState(ViewState.Complete, $"Server failed to publish the project");
                        projectInfo.Result.Status = DownloadStatuses.Failed;
                        projectInfo.Result.Reason = DownloadFailures.PublishFailed;
                        projectInfo.PublishId = null;
                        break;
                    }
                case PortalHelper.Publish.PublishStatus.Complete_Warning:
                    {
                        SetState(ViewState.Publishing, $"Server finished building the project but with errors");
                        projectInfo.PublishId = publishId;
                        break;
                    }
                default:
                    {
                        SetState(ViewState.Publishing, $"Server successfully finished building the project");
                        projectInfo.PublishId = publishId;
                        break;
                    }
            }
        }

        /// <summary>
        /// Fetches the manifest XML text for the publish, platform and language, then deserializes
        /// it. Returns null on any failure, which the caller counts as a language error; Reason is
        /// set only in the two exception cases.
        /// </summary>
        private async Task<FileManifest> DownloadFileManifest(ProjectInfo projectInfo, string language, CancellationToken token)
        {
            SetState(ViewState.Downloading, $"Downloading file manifest for language '{language}' ...");

            PortalHelper.FileManifestResult result;
            try
            {
                result = await _portalHelper.GetPublishFileManifest(
                    projectInfo.PublishId, _sceneSettings.Project.PublishPlatform, language, token);
                if (!result.Succeeded || string.IsNullOrEmpty(result.FileManifest))
                {
                    var message = $"Failed to download file manifest for publish ID '{projectInfo.PublishId}' and language '{language}'.";
                    Log.Error($"{message} Error: {result.Exception}");
                    SetState(ViewState.Complete, message);
                    return null;
                }
            }
            catch (JsonWebServiceException ex)
            {
                SetState(ViewState.Complete, "Download failed. Project is not compatible with the current platform. Contact project owner.");
                Log.Error($"Error occurred when trying to GetPublishFileManifest()." +
                          $"PublishID: {projectInfo.PublishId}, " +
                          $"Platform: {_sceneSettings.Project.PublishPlatform}, " +
                          $"Language: {language}. " +
                          $"Message: {ex.Message}");

                projectInfo.Result.Reason = DownloadFailures.PlatformCompatibility;

                return null;
            }

            try
            {
                var fullName = "ProjectDownload FileManifest " + projectInfo.PublishId;
                var fileManifest = _serializationManager.DeserializeFromXml<FileManifest>(
                    result.FileManifest, null, fullName);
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
        /// Fetches the path-to-hash table; failures only log and return null without changing the
        /// view state, so the download goes on without hash comparison.
        /// </summary>
        private async Task<ProductionHashes> DownloadProductionHashes(ProjectInfo projectInfo, string language, CancellationToken token)
        {
            SetState(ViewState.Downloading, "Looking for outdated files...");

            PortalHelper.ProductionHashesResult result;
            try
            {
                result = await _portalHelper.GetProductionHashes(
                    projectInfo.PublishId, _sceneSettings.Project.PublishPlatform, language, token);
                if (!result.Succeeded || result.PathHashLookupString == null)
                {
                    var message = $"Failed to download production hashes for project {projectInfo.Id}'.";
                    Log.Error($"{message} Error: {result.Exception}");
                    return null;
                }
            }
            catch (JsonWebServiceException ex)
            {
                Log.Error($"Error occurred when trying to DownloadProductionHashes. " +
                          $"Project {projectInfo.Id}" +
                          $". Message: {ex.Message}");
                return null;
            }

            try
            {
                var fullName = "ProjectDownload ProductionHashes " + projectInfo.PublishId;
                var productionHashes = _serializationManager.DeserializeFromXml<ProductionHashes>(
                    result.PathHashLookupString, null, fullName);

                // Convert the path lookup to normalized paths in case the server gave a non 'backslash'-path
                var normalizedHashes = new ProductionHashes();
                normalizedHashes.PathHashLookup = new Dictionary<string, string>();
                foreach (var pair in productionHashes.PathHashLookup)
                {
                    // Keys are normalized so lookups by normalized LocalPath in
                    // FileComparisonChecker match; if two server keys normalize alike, the later
                    // one wins, and only PathHashLookup is carried into the copy.
                    normalizedHashes.PathHashLookup[PathUtil.NormalizeDirectorySeparators(pair.Key)] = pair.Value;
                }

                return normalizedHashes;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to deserialize the production hashes given by the server for project '{projectInfo.Id}'. Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Downloads one language: validates and tracks every manifest entry, downloads or reuses
        /// the files into staging, and moves them into the project. It then writes the manifest and
        /// hash files and reloads the manifest cache, returning false at the first failing step.
        /// </summary>
        private async Task<bool> DownloadProject(
            ProjectInfo projectInfo,
            FileManifest fileManifest,
            string language,
            ProductionHashes hashes,
            CancellationToken cancellationToken)
        {
            // Reloads tracking from disk so progress saved by an earlier, interrupted run of this
            // project is reused.
            _downloadTracker.Load();

            ProductionHashes localProductionHashes = null;
            // Hash table saved by the previous download of this language, compared against the new
            // one to skip unchanged files.
            var projectProductionsHashesPath = PathUtil.Combine(
                projectInfo.ProjectPath, $"productionhashes_{projectInfo.Platform}_{language}.xml");
            if (File.Exists(projectProductionsHashesPath))
            {
                localProductionHashes = await _fileManifestCache.LoadProductionHashes(projectProductionsHashesPath);
            }

            // Previous manifest, used to find existing project files whose content can be copied
            // instead of downloaded.
            var oldFileManifest = await _fileManifestCache.Lookup(projectInfo.ProjectPath, language);

            var fileComparison = new FileComparisonChecker(localProductionHashes, hashes);

            var filesToDownload = new List<FileManifestEntry>();

            foreach (var file in fileManifest.Files)
            {
                if (!string.IsNullOrEmpty(file.LocalPath))
                {
                    // Each entry must resolve inside both the staging and the project folder, so a
                    // path such as '../x' is rejected, and one bad entry fails the language.
                    if (!IsInsideDirectory(_tempDownloadDirectory, file.LocalPath) ||
                        !IsInsideDirectory(projectInfo.ProjectPath, file.LocalPath))
                    {
                        var message = $"File manifest entry '{file.LocalPath}' points outside the project folder";
                        Log.Error(message);
                        SetState(ViewState.Complete, message);
                        return false;
                    }

                    DownloadTracker.DownloadInfo info;
                    // A tracked entry means a partial or finished staging copy may exist from an
                    // earlier run.
                    if (_downloadTracker.DownloadInfos.TryGetValue((Guid)file.Key, out info))
                    {
                        // do a sanity check in case the temp file was modified/deleted between runs.
                        var tempFilePath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, file.LocalPath);

                        // A staging file that is missing or shorter than the recorded length
                        // cannot be resumed, so its tracking restarts at zero.
                        if (!File.Exists(tempFilePath) || new FileInfo(tempFilePath).Length < info.DownloadedLength)
                        {
                            _downloadTracker.ResetTracking(file);
                        }
                    }
                    else
                    {
                        // New entries start at zero downloaded bytes.
                        _downloadTracker.Track(file);
                    }

                    filesToDownload.Add(file);
                }
            }

            // Persisting before any transfer lets an interruption during download resume these
            // entries.
            _downloadTracker.Save();

            // The counter is blank while the other steps run and shows only during file transfers.
            _currentFileCount.Value = string.Empty;
            var filesDownloaded = await DownloadProjectFiles(oldFileManifest, projectInfo, filesToDownload, fileComparison, cancellationToken);
            _currentFileCount.Value = string.Empty;

            if (!filesDownloaded)
            {
                return false;
            }

            // Files are untracked only after they were moved, so a failed language keeps its
            // resume data.
            _downloadTracker.Untrack(filesToDownload.Select(x => (Guid)x.Key));
            _downloadTracker.Save();

            SetState(ViewState.Downloading, "Generating file manifest ...");

            var localFileManifestPath = PathUtil.Combine(
                projectInfo.ProjectPath, $"filemanifest_{projectInfo.Platform}_{language}.xml");

            // Manifest and hash files are written only after the files are in place.
            if (!CreateDirectory(Path.GetDirectoryName(localFileManifestPath), setStateOnFailure: true))
            {
                return false;
            }

            XElement root;
            try
            {
                root = _serializationManager.SerializeToXml("FileManifest", fileManifest);
            }
            catch (Exception ex)
            {
                var message = "Failed to serialize file manifest";
                Log.Error($"{message}\nError: {ex}");
                SetState(ViewState.Complete, message);

                return false;
            }

            SetState(ViewState.Downloading, $"Saving file manifest ...");
            try
            {
                // The manifest is written first; if writing the hashes then fails, the manifest
                // stays on disk and the language still fails.
                File.WriteAllText(localFileManifestPath, root.ToString());

                var projectProductionHashesPath = PathUtil.Combine(projectInfo.ProjectPath, $"productionhashes_{projectInfo.Platform}_{language}.xml");
                var productionHashesRoot = _serializationManager.SerializeToXml("ProductionHashes", hashes);
                File.WriteAllText(projectProductionHashesPath, productionHashesRoot.ToString());
            }
            catch (Exception ex)
            {
                var error = (ex is UnauthorizedAccessException) ? "Unauthorized access" : (ex.Message ?? ex.GetType().FullName);
                var message = $"Failed to write to file '{localFileManifestPath}' - {error}";
                Log.Error(message);
                SetState(ViewState.Complete, message);

                return false;
            }

            try
            {
                // Refreshes the cached manifest for this project and language from the file just
                // written; a null reload is turned into a failure through the assert inside the
                // try.
                fileManifest = await _fileManifestCache.Reload(projectInfo.ProjectPath, language);
                Assert.IsNotNull(fileManifest, "Reloaded file manifest is empty");
            }
            catch (Exception ex)
            {
                var message = "Failed to reload the file manifest";
                Log.Error($"{message}\nError: {ex}");
                SetState(ViewState.Complete, message);

                return false;
            }

            SetState(ViewState.Downloading, $"Successfully downloaded project files to '{projectInfo.ProjectPath}'");
            return true;
        }

        /// <summary>
        /// Tries four options for each file, in order: copy identical content already in the
        /// project under another remote path, skip an up-to-date project file, reuse a complete
        /// staging file, or download it. Only copied, reused and downloaded files are moved into
        /// the project afterwards; skipped files stay untouched.
        /// </summary>
        private async Task<bool> DownloadProjectFiles(
            FileManifest oldManifest,
            ProjectInfo projectInfo,
            List<FileManifestEntry> filesToDownload,
            FileComparisonChecker fileComparison,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SetState(ViewState.Downloading, $"Downloading project files");

            if (!CreateDirectory(_tempDownloadDirectory, setStateOnFailure: true))
            {
                return false;
            }

            // index continues from the totals of previous languages.
            var index = _totalFiles;
            _totalFiles += filesToDownload.Count();

            var filesDownloaded = new List<Guid>();

            foreach (var file in filesToDownload)
            {
                ++index;

                // Info comes from the tracker filled by the caller, with a normalized LocalPath.
                var info = _downloadTracker.GetInfo((Guid)file.Key);
                Assert.IsNotNull(info.RemotePath ?? info.LocalPath, "File remote and local path must have values");
                var tempFilePath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, info.LocalPath);
                var fileName = Path.GetFileName(tempFilePath);

                // Candidates are previous-manifest entries with the same Source; with no previous
                // manifest there are none.
                var matches = (oldManifest?.Files.Where(x => !string.IsNullOrEmpty(x.RemotePath) && x.Source == file.Source) ?? Enumerable.Empty<FileManifestEntry>());
                var hasManifestMatch = false;
                foreach (var match in matches)
                {
                    // do a check if remote path isn't equiv incase they don't delete the file and sync (e.g. reimport all textures into the project)
                    if (match != null && match.RemotePath != info.RemotePath && !string.IsNullOrEmpty(match.LocalPath) && IsInsideDirectory(projectInfo.ProjectPath, match.LocalPath) && fileComparison.TryCompareHashes(PathUtil.NormalizeDirectorySeparators(match.LocalPath), PathUtil.NormalizeDirectorySeparators(info.LocalPath)) == true)
                    {
                        // Reached when the match has a different remote path, lies inside the
                        // project, and its old hash equals the new hash for this entry's path, so
                        // the content is the same.
                        var localPath = PathUtil.CombineAndNormalize(_tempDownloadDirectory, info.LocalPath);

                        if (!CreateDirectory(Path.GetDirectoryName(localPath), setStateOnFailure: true))
                        {
                            return false;
                        }

                        if (File.Exists(localPath))
                        {
                            // File.Copy without overwrite throws if the target exists, hence the
                            // delete first.
                            File.Delete(localPath);
                        }

                        File.Copy(PathUtil.CombineAndNormalize(projectInfo.ProjectPath, match.LocalPath), localPath);
                        Log.Info($"Skipped downloading '{fileName}' as an existing local copy was used.");

                        // Copied bytes count toward overall progress as if downloaded.
                        _currentLength.Value += info.TotalLength;

                        filesDownloaded.Add((Guid)file.Key);

                        hasManifestMatch = true;

                        break;
                    }
                }

                if (hasManifestMatch)
                {
                    continue;
                }

                // An up-to-date project file is neither downloaded nor moved.
                if (!fileComparison.IsProjectFileDownloadRequired(info, projectInfo.ProjectPath, PathUtil.NormalizeDirectorySeparators(info.LocalPath)))
                {
                    Log.Info($"Skipped downloading '{fileName}' as the project file is already up to date");

                    _currentLength.Value += info.TotalLength;

                    continue;
                }

                // A complete staging file from an earlier run is moved like a fresh download.
                if (!IsTempFileDownloadRequired(info, tempFilePath))
                {
                    Log.Info($"Skipped downloading '{fileName}' as the downloaded file already exists");

                    _currentLength.Value += info.TotalLength;
                    filesDownloaded.Add((Guid)file.Key);
                }
                else
                {
                    _currentFileCount.Value = $"{index}/{_totalFiles}";
                    _currentFileSize.Value = info.TotalLength;

                    _currentLength.Value = 0;

                    SetState(ViewState.Downloading, $"Downloading '{fileName}'");

                    // The transfer resumes from the tracked length; one failed file fails the
                    // whole language before anything is moved.
                    if (await DownloadFile(tempFilePath, projectInfo, info, cancellationToken))
                    {
                        filesDownloaded.Add((Guid)file.Key);
                    }
                    else
                    {
                        Log.Error($"Failed to write to file '{tempFilePath}'");
                        return false;
                    }
                }
            }

            SetState(ViewState.Downloading, $"Extracting files from the download directory");

            // Nothing is moved until every file of the language is in staging.
            if (!MoveFilesToDestination(_tempDownloadDirectory, projectInfo.ProjectPath, filesDownloaded))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streams one file into staging from the tracked length and reads its progress once per
        /// frame. Every 250 ms it records a speed sample, adds the bytes since the last sample to
        /// overall progress and saves the tracker, so the resume point on disk is refreshed each
        /// interval.
        /// </summary>
        private async Task<bool> DownloadFile(string localPath, ProjectInfo projectInfo, DownloadTracker.DownloadInfo downloadInfo, CancellationToken token)
        {
            if (!CreateDirectory(Path.GetDirectoryName(localPath), setStateOnFailure: true))
            {
                return false;
            }

            JsonWebServiceProxy.FileDownloadInfo fileDownloadInfo = null;

            try
            {
                fileDownloadInfo = _portalHelper.StreamPublishedFile(
                    projectInfo.Id, downloadInfo.RemotePath, localPath, downloadInfo.DownloadedLength, token);

                var saveBytesSignaled = false;
                var fileProgress = 0L;
                // Holds the next sampling deadline, 250 ms from now; advancing it from itself
                // keeps a fixed cadence, and after a long frame the following frames sample until
                // it catches up.
                var prevSampleTime = DateTime.UtcNow.AddMilliseconds(_sampleTimeWaitMs);

                var sampleTime = DateTime.UtcNow;
                // Bytes already on disk before this session; the stream's Progress is added to it
                // to get the file position.
                var sampleProgress = downloadInfo.DownloadedLength;

                _currentFileProgress.Value = 0;

                while (!fileDownloadInfo.Finished)
                {
                    token.ThrowIfCancellationRequested();

                    if (DateTime.UtcNow >= prevSampleTime)
                    {
                        CalculateDownloadSpeed(fileProgress, sampleTime);

                        _currentLength.Value += fileProgress;
                        saveBytesSignaled = true;
                        fileProgress = 0;
                        sampleTime = DateTime.UtcNow;
                        prevSampleTime = prevSampleTime.AddMilliseconds(_sampleTimeWaitMs);

                        _downloadTracker.Save();
                    }

                    // Because _currentFileProgress starts at 0, the first delta includes the
                    // resumed bytes: resuming at 1000, readings of 300 then 700 add 1300 then 400
                    // to fileProgress.
                    var progress = sampleProgress + fileDownloadInfo.Progress;
                    fileProgress += progress - _currentFileProgress.Value;

                    _currentFileProgress.Value = progress;
                    // Updated every frame so the next Save records the latest resume point.
                    downloadInfo.DownloadedLength = progress;

                    await Awaiters.NextFrame;
                }

                // Bytes seen since the last sample are fileProgress plus the growth of Progress
                // after the last frame: fileProgress 400, last reading 700 and final 900 give 600.
                var leftoverBytes = sampleProgress + fileProgress + fileDownloadInfo.Progress - _currentFileProgress.Value;
                _currentLength.Value += leftoverBytes;

                // A file that finished before the first sample still yields one speed sample.
                if (!saveBytesSignaled)
                {
                    CalculateDownloadSpeed(leftoverBytes, sampleTime);
                }

                if (fileDownloadInfo.Downloaded)
                {
                    downloadInfo.DownloadedLength = sampleProgress + fileDownloadInfo.Progress;
                    _downloadTracker.Save();
                }

                // A stream error stored on the download object is rethrown into the catch below.
                fileDownloadInfo.Exception?.Rethrow();
            }
            catch (Exception ex)
            {
                var message = $"Failed to download the file to '{Path.GetDirectoryName(localPath)}'";
                Log.Error($"{message}\nError: {ex}");
                SetState(ViewState.Complete, message);

                return false;
            }
            finally
            {
                if (fileDownloadInfo != null)
                {
                    Log.Info($"'{fileDownloadInfo.Status}' - '{fileDownloadInfo.StatusMessage}'");
                }
            }

            // After the stream finishes, only Downloaded counts as success; otherwise the message
            // distinguishes lost connectivity from a server status.
            if (fileDownloadInfo.Downloaded)
            {
                _savedSettingsHelper.SaveSettings();
                fileDownloadInfo = null;

                return true;
            }

            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                SetState(ViewState.Complete, $"File download failed, internet connection lost");
            }
            else
            {
                SetState(ViewState.Complete, $"File download failed with status code '{fileDownloadInfo.StatusMessage}'");
            }

            return false;
        }

        /// <summary>
        /// Deletes files no selected language still uses: top-level folders under Productions that
        /// are not the folder of some manifest file, and root XML files other than the selected
        /// manifests and hash files. It then removes empty folders, returning false if the project
        /// folder is missing or a delete fails.
        /// </summary>
        private async Task<bool> CleanupProjectFiles(ProjectInfo projectInfo, List<LanguageModel> languages)
        {
            if (!Directory.Exists(projectInfo.ProjectPath))
            {
                return false;
            }

            var validProductionDirectories = new HashSet<string>();
            var validManifestAndHashFiles = new HashSet<string>();

            // Track all files still in use
            foreach (var language in languages)
            {
                // The FileManifest may not be cached at this point (after the cleanup), so load it if it's missing
                var fileManifest = await _fileManifestCache.Lookup(projectInfo.ProjectPath, language.Code);
                if (fileManifest == null)
                {
                    // A language with no manifest contributes nothing, so its files count as
                    // unused.
                    continue;
                }

                foreach (var fileEntry in fileManifest.Files)
                {
                    if (!string.IsNullOrEmpty(fileEntry.LocalPath))
                    {
                        var fullPath = PathUtil.CombineAndNormalize(projectInfo.ProjectPath, fileEntry.LocalPath);

                        validProductionDirectories.Add(Path.GetDirectoryName(fullPath));
                    }
                }

                validManifestAndHashFiles.Add(PathUtil.CombineAndNormalize(
                    projectInfo.ProjectPath, $"filemanifest_{projectInfo.Platform}_{language.Code}.xml"));

                validManifestAndHashFiles.Add(PathUtil.CombineAndNormalize(
                    projectInfo.ProjectPath, $"productionhashes_{projectInfo.Platform}_{language.Code}.xml"));

                // incase the file manifest changes later on, unload it from the cache so we could load the new version later on
                _fileManifestCache.Unload(projectInfo.ProjectPath);
            }

            // Get all subdirectories in the Production folder
            var productionSubDirectories = Directory.GetDirectories(Path.Combine(projectInfo.ProjectPath, "Productions"));

            // Get all the xml files in the project folder root
            var projectFiles = Directory.GetFiles(projectInfo.ProjectPath, "*.xml");

            // Find files that are no longer in use
            var invalidFiles = new HashSet<string>();

            // Comparison is exact string equality on full paths, so a top-level folder is kept
            // only if some manifest file sits directly in it.
            foreach (var folder in productionSubDirectories)
            {
                if (!validProductionDirectories.Contains(folder))
                {
                    invalidFiles.AddRange(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
                }
            }

            // Any other root XML file, including those of unselected languages or other platforms,
            // is deleted.
            foreach (var file in projectFiles)
            {
                if (!validManifestAndHashFiles.Contains(file))
                {
                    invalidFiles.Add(file);
                }
            }

            if (invalidFiles.IsEmpty())
            {
                return true;
            }

            Log.Info(
                $"Cleaning up the project.\n" +
                $"Files: {string.Join("\n", invalidFiles)}");

            // Stops at the first failing delete, leaving the remaining files in place.
            foreach (var file in invalidFiles)
            {
                if (!DeleteFile(file, setStateOnFailure: true))
                {
                    return false;
                }
            }

            if (!DeleteEmptyDirectoriesInDir(projectInfo.ProjectPath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the relative path against the base and checks the result still starts with the
        /// base plus a trailing separator, so '/p/proj' rejects '/p/project2/x' and '../x' escaping
        /// the base fails. The check ignores case, and an empty base means the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string relativePath)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(fullBase, PathUtil.NormalizeDirectorySeparators(relativePath)));
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A staging file is reusable only if it exists, the tracker marks it complete, and its
        /// size matches the expected total.
        /// </summary>
        private bool IsTempFileDownloadRequired(DownloadTracker.DownloadInfo downloadInfo, string tempFilePath)
        {
            return !File.Exists(tempFilePath) ||
                downloadInfo.DownloadedLength != downloadInfo.TotalLength ||
                new FileInfo(tempFilePath).Length != downloadInfo.TotalLength;
        }

        /// <summary>
        /// Converts bytes since the previous sample to bytes per second and averages the ring
        /// buffer: 50,000 bytes over 250 ms gives 200,000 B/s.
        /// </summary>
        private void CalculateDownloadSpeed(long sampleBytesDownloaded, DateTime prevSampleTime)
        {
            var delta = (DateTime.UtcNow - prevSampleTime).TotalMilliseconds;
            var rate = sampleBytesDownloaded * (1000.0 / delta);

            _samples[_sampleIndex % _samples.Length] = rate;
            _sampleIndex++;

            // Before the buffer fills, empty slots are zero and the divisor is the sample count,
            // so samples 100, 200 and 300 average to 200.
            _downloadRate.Value = (long)(_samples.Sum() / Math.Min(_sampleIndex, _samples.Length));
        }

        /// <summary>
        /// Messages are upper-cased for display; popups redraw the text only when it differs from
        /// the previous value.
        /// </summary>
        private void SetState(ViewState newState, string newMessage)
        {
            _viewState.Value = newState;
            _displayText.Value = newMessage.ToUpper();
        }

        /// <summary>
        /// For each file, replaces any existing target, ensures its folder, moves it, and sets its
        /// write time to the manifest value, which FileComparisonChecker's time-and-size check
        /// later compares against. Empty staging folders are removed afterwards, and that result is
        /// ignored.
        /// </summary>
        private bool MoveFilesToDestination(string fromDir, string toDir, IEnumerable<Guid> relativeFiles)
        {
            foreach (var fileId in relativeFiles)
            {
                var info = _downloadTracker.GetInfo(fileId);
                var fromPath = PathUtil.CombineAndNormalize(fromDir, info.LocalPath);
                var toPath = PathUtil.CombineAndNormalize(toDir, info.LocalPath);

                if (File.Exists(toPath) && !DeleteFile(toPath, setStateOnFailure: true))
                {
                    return false;
                }

                if (!CreateDirectory(Path.GetDirectoryName(toPath), setStateOnFailure: true))
                {
                    return false;
                }

                if (!MoveFile(fromPath, toPath, setStateOnFailure: true))
                {
                    return false;
                }

                File.SetLastWriteTimeUtc(toPath, info.LastModified);
            }

            DeleteEmptyDirectoriesInDir(fromDir);

            return true;
        }

        /// <summary>
        /// Like the file helpers below, catches every exception, logs a readable reason, optionally
        /// switches popups to Complete with the message, and returns false instead of throwing.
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
                var error = (ex is DirectoryNotFoundException) ? "Either the target or source directory was not found"
                    : ((ex is UnauthorizedAccessException) ? "Unauthorized access" : (ex.Message ?? ex.GetType().FullName));
                var message = $"Failed to move '{fromPath}' to '{toPath}' - {error}";
                Log.Error($"{message}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, message);
                }

                return false;
            }
        }

        /// <summary>
        /// Directory.CreateDirectory succeeds when the folder already exists, so callers use this
        /// to make sure a folder exists.
        /// </summary>
        private bool CreateDirectory(string fullDirectoryPath, bool setStateOnFailure)
        {
            try
            {
                Directory.CreateDirectory(fullDirectoryPath);
                return true;
            }
            catch (Exception ex)
            {
                var error = (ex is DirectoryNotFoundException) ? "Directory not found" : ((ex is UnauthorizedAccessException) ? "Unauthorized access" : (ex.Message ?? ex.GetType().FullName));
                var message = $"Failed to create folder '{Path.GetDirectoryName(fullDirectoryPath)}' - {error}";
                Log.Error($"{message}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, message);
                }

                return false;
            }
        }

        /// <summary>
        /// Called non-recursively by DeleteEmptyDirectoriesInDir, so deleting a folder that is not
        /// empty fails.
        /// </summary>
        private bool DeleteDirectory(string fullDirectoryPath, bool recursive, bool setStateOnFailure)
        {
            try
            {
                Directory.Delete(fullDirectoryPath, recursive);
                return true;
            }
            catch (Exception ex)
            {
                var error = ((ex is UnauthorizedAccessException) ? "Unauthorized access" : (ex.Message ?? ex.GetType().FullName));
                var message = $"Failed to delete '{fullDirectoryPath}' - {error}";
                Log.Error($"{message}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, message);
                }

                return false;
            }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, but it does when the parent folder is
        /// missing.
        /// </summary>
        private bool DeleteFile(string fullFilePath, bool setStateOnFailure)
        {
            try
            {
                File.Delete(fullFilePath);
                return true;
            }
            catch (Exception ex)
            {
                var error = ((ex is UnauthorizedAccessException) ? "Unauthorized access" : (ex.Message ?? ex.GetType().FullName));
                var message = $"Failed to delete '{fullFilePath}' - {error}";
                Log.Error($"{message}\nError: {ex}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, message);
                }

                return false;
            }
        }

        /// <summary>
        /// Children are emptied first so nested empty folders collapse bottom up: with a/b/c all
        /// empty, c goes, then b, then a, while the start folder stays. A failing child walk is
        /// ignored, but a failed delete at this level returns false.
        /// </summary>
        private bool DeleteEmptyDirectoriesInDir(string startDirPath)
        {
            if (string.IsNullOrEmpty(startDirPath))
            {
                return true;
            }

            if (!Directory.Exists(startDirPath))
            {
                return true;
            }

            foreach (var subDir in Directory.GetDirectories(startDirPath))
            {
                DeleteEmptyDirectoriesInDir(subDir);

                if (Directory.GetFiles(subDir).Length == 0 &&
                    Directory.GetDirectories(subDir).Length == 0)
                {
                    // delete the directory
                    if (!DeleteDirectory(subDir, recursive: false, setStateOnFailure: false))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one shared model per available language, sets default selections, and adds a row
        /// for each model to every registered popup.
        /// </summary>
        private void PopulateLanguages(bool isDeepLink, string[] availableLanguages)
        {
            _languageModels.Clear();

            var languages = LanguageHelper.GetLanguageInfoFromNames(availableLanguages);
            foreach (var info in languages)
            {
                var model = new LanguageModel
                {
                    Code = info.Name,
                    DisplayName = info.DisplayName
                };
                _languageModels.Add(model);

                // Deep links allow only one selected language; the handler clears the others
                // whenever one is selected.
                if (isDeepLink)
                {
                    model.IsSelected
                        .Subscribe(args => OnIsSelectedChanged(model, args))
                        .AddTo(model);
                }
            }

            // A single language is forced on and locked, so clicks on it are ignored.
            if (_languageModels.Count == 1)
            {
                _languageModels[0].IsSelected.Value = true;
                _languageModels[0].IsInteractable.Value = false;
            }
            else
            {
                foreach (var model in _languageModels)
                {
                    model.IsInteractable.Value = true;

                    // Both the project language and the user's preferred language are preselected;
                    // under a deep link the later one in the list stays, since each selection
                    // clears the others.
                    if (model.Code == _sceneSettings.Project.Language || model.Code == _sceneSettings.LanguageInfo.UserPreferredLanguage)
                    {
                        model.IsSelected.Value = true;
                    }
                }
            }

            // add to all popups since the models are shared
            foreach (var popup in _activeViews)
            {
                foreach (var languageModel in _languageModels)
                {
                    var rowModel = popup.Panel.LanguagesList.AddRow(languageModel);

                    // Row views are created when a row's view attaches, not here.
                    rowModel.ViewAttachedStream
                        .Subscribe(
                            () =>
                            {
                                OnViewAttached(languageModel, rowModel);
                            })
                        .AddTo(rowModel);
                }
            }
        }

        /// <summary>
        /// ToggleOnClick is off so the toggle only mirrors IsSelected, and clicks go through
        /// OnLanguageRowClicked, which respects IsInteractable. The subscriptions are tied to the
        /// row's view disposables.
        /// </summary>
        private void OnViewAttached(LanguageModel languageModel, IMgListRowModel rowModel)
        {
            var view = rowModel.View.Registry.CreateView<ProjectDownloadPopup.LanguageView>();
            view.Toggle.ToggleOnClick = false;

            view.Toggle.Events.ControlPress
                .Subscribe(_ => OnLanguageRowClicked(languageModel))
                .AddTo(rowModel.ViewDisposables);

            view.LanguageRowButton.Events.ControlPress
                .Subscribe(_ => OnLanguageRowClicked(languageModel))
                .AddTo(rowModel.ViewDisposables);

            view.LanguageName.SetTextWithEllipsis(languageModel.DisplayName);

            languageModel.IsSelected
                .Subscribe(value => ProjectDownloadPopup.LanguageView.UpdateSelectedState(view, value))
                .AddTo(rowModel.ViewDisposables);

            languageModel.IsInteractable
                .Subscribe(value => ProjectDownloadPopup.LanguageView.UpdateInteractableState(view, value))
                .AddTo(rowModel.ViewDisposables);
        }

        /// <summary>
        /// Clicks on locked rows are ignored; otherwise the selection flips.
        /// </summary>
        private void OnLanguageRowClicked(LanguageModel languageModel)
        {
            if (!languageModel.IsInteractable.Value)
            {
                return;
            }

            languageModel.IsSelected.Value = !languageModel.IsSelected.Value;
        }

        /// <summary>
        /// Only a true value acts; clearing the others fires their false values, which return at
        /// once.
        /// </summary>
        private void OnIsSelectedChanged(LanguageModel model, bool isSelected)
        {
            // ensure a single is selected if we are given a deeplink
            if (!isSelected)
            {
                return;
            }

            foreach (var otherModel in _languageModels)
            {
                if (otherModel != model)
                {
                    otherModel.IsSelected.Value = false;
                }
            }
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
        /// Keeps per-file resume data keyed by manifest entry Guid and persists it as a JSON file
        /// named after the project in the staging folder. Load must run before any other member,
        /// because the dictionary is null until then.
        /// </summary>
        private class DownloadTracker
        {
            private readonly string _tempPath;
            private readonly string _projectId;

            private Dictionary<Guid, DownloadInfo> _downloadInfo;

            public IReadOnlyDictionary<Guid, DownloadInfo> DownloadInfos
            {
                get { return _downloadInfo; }
            }

            private string TrackedFilePath
            {
                get
                {
                    return PathUtil.CombineAndNormalize(_tempPath, $"download_tracking_{_projectId}.json");
                }
            }

            public DownloadTracker(string tempPath, string projectId)
            {
                _tempPath = tempPath;
                _projectId = projectId;
            }

            /// <summary>
            /// Throws KeyNotFoundException for an untracked key; callers ask only for keys tracked
            /// in the current language.
            /// </summary>
            public DownloadInfo GetInfo(Guid key)
            {
                return _downloadInfo[key];
            }

            /// <summary>
            /// Without a tracking file the current dictionary is kept, or an empty one is made if
            /// there is none; a file that deserializes to null also yields an empty dictionary.
            /// </summary>
            public void Load()
            {
                var path = TrackedFilePath;
                if (PathUtil.PathExists(path))
                {
                    var text = File.ReadAllText(path);
                    _downloadInfo = JsonConvert.DeserializeObject<Dictionary<Guid, DownloadInfo>>(text);
                }

                if (_downloadInfo == null)
                {
                    _downloadInfo = new Dictionary<Guid, DownloadInfo>();
                }
            }

            // NB: this should be called very infrequently as writing to the disk is expensive
            public void Save()
            {
                // With nothing tracked, the tracking file is removed instead of written.
                if (_downloadInfo.Count == 0)
                {
                    File.Delete(TrackedFilePath);
                    return;
                }

                Directory.CreateDirectory(_tempPath);

                // The JSON is written under a random name in the same folder and then moved onto
                // the tracking path with PathUtil.MoveConsistent, so the tracking file is not
                // rewritten in place.
                var tempTrackingFilePath = PathUtil.CombineAndNormalize(_tempPath, Path.GetRandomFileName());
                File.WriteAllText(tempTrackingFilePath, JsonConvert.SerializeObject(_downloadInfo, Formatting.Indented));

                PathUtil.MoveConsistent(tempTrackingFilePath, TrackedFilePath);
            }

            /// <summary>
            /// Removes first because Track uses Dictionary.Add, which throws on an existing key.
            /// </summary>
            public void ResetTracking(FileManifestEntry fileEntry)
            {
                _downloadInfo.Remove((Guid)fileEntry.Key);
                Track(fileEntry);
            }

            /// <summary>
            /// A missing size becomes 0 and a missing date becomes default(DateTime); the path is
            /// stored normalized.
            /// </summary>
            public void Track(FileManifestEntry fileEntry)
            {
                _downloadInfo.Add(
                    (Guid)fileEntry.Key,
                    new DownloadInfo
                    {
                        DownloadedLength = 0,
                        LocalPath = PathUtil.NormalizeDirectorySeparators(fileEntry.LocalPath),
                        RemotePath = fileEntry.RemotePath,
                        TotalLength = fileEntry.FileSize ?? 0,
                        LastModified = fileEntry.LastModified ?? default(DateTime)
                    });
            }

            public void Untrack(Guid key)
            {
                _downloadInfo.Remove(key);
            }

            /// <summary>
            /// Dictionary.Remove ignores keys that are not present.
            /// </summary>
            public void Untrack(IEnumerable<Guid> keys)
            {
                foreach (var key in keys)
                {
                    _downloadInfo.Remove(key);
                }
            }

            /// <summary>
            /// DownloadedLength is the resume offset and equals TotalLength once the staging copy
            /// is complete.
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
        /// Compares files through the previous and the new path-to-hash tables; either table may be
        /// null, and then no hash comparison is possible.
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
            /// Returns true when the project file is missing and false when the old and new hashes
            /// for its path match; otherwise it falls back to comparing write time and size with
            /// the manifest values.
            /// </summary>
            public bool IsProjectFileDownloadRequired(DownloadTracker.DownloadInfo downloadInfo, string projectPath, string localPath)
            {
                // The project file doesn't exist yet
                var fullPath = PathUtil.CombineAndNormalize(projectPath, localPath);
                if (!File.Exists(fullPath))
                {
                    return true;
                }

                // Skip existing project files that have the same hash
                var result = TryCompareHashes(localPath, localPath);
                if (result != null)
                {
                    // Different hashes force a download even if time and size match.
                    return !result.Value;
                }

                // No hashes to compare, so check the modification time and the size
                return downloadInfo.LastModified != File.GetLastWriteTimeUtc(fullPath) ||
                    new FileInfo(fullPath).Length != downloadInfo.TotalLength;
            }

            /// <summary>
            /// Returns null when a table or either path is missing, otherwise whether the two
            /// hashes are equal; separate paths let content at one path be matched against another.
            /// </summary>
            public bool? TryCompareHashes(string oldFilePath, string newFilePath)
            {
                if (_oldProductionHashes == null || _newProductionHashes == null)
                {
                    return null;
                }

                string oldFileHash;
                string newFileHash;
                if (_oldProductionHashes.TryGetValue(oldFilePath, out oldFileHash) &&
                    _newProductionHashes.TryGetValue(newFilePath, out newFileHash))
                {
                    return oldFileHash == newFileHash;
                }

                return null;
            }
        }

        /// <summary>
        /// Per-call options; inside the controller this name means this class, while the tracker's
        /// record is written DownloadTracker.DownloadInfo.
        /// </summary>
        private class DownloadInfo
        {
            public ProjectsHelper.ProjectModel Project;
            public string Path;
            public bool IsDeepLink;
            public bool IsUpdateRequired;
            public bool HasLocalPath;
            public bool SkipPrompt;
        }

        /// <summary>
        /// Disposing the model disposes the subscriptions added to it, such as the deep-link
        /// handler.
        /// </summary>
        private class LanguageModel : DisposableCollectorBase
        {
            public string Code;
            public string DisplayName;
            public ReactiveProperty<bool> IsSelected = new ReactiveProperty<bool>();
            public ReactiveProperty<bool> IsInteractable = new ReactiveProperty<bool>();
        }

        /// <summary>
        /// Result is a struct field of a class, so steps can assign projectInfo.Result.Status in
        /// place; PublishId stays null when publishing failed.
        /// </summary>
        private class ProjectInfo
        {
            public string Id;
            public string Name;
            public string PublishId;
            public string ProjectPath;
            public string Platform;
            public bool SyncSuccessful;
            public DownloadResult Result;
        }
    }
}
