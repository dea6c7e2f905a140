/*
 * Runs a modal dialog that downloads a portal project, or syncs one, into local storage. Each
 * dialog first looks the project up by ID and needs at least one common language, or it stops
 * early. It then builds a popup and a downloader and keeps the screen awake. PollProgress copies
 * the downloader's state into the popup every 0.05 seconds. The dialog waits until either the
 * shared _resultStream yields a result or the downloader reaches Success. Closing the popup goes
 * through CancelDownload, which asks the user to confirm if a download is running and then feeds
 * the outcome back into _resultStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.FrontendUtils
{
    public class ProjectDownloadHelper
    {
        readonly PortalHelper _portalHelper;
        readonly AsyncProcessor _asyncProcessor;
        readonly ICommonPopupHandler _popupHandler;
        readonly ProjectDownloader.Factory _projectDownloaderFactory;
        readonly ProjectDownloaderPopup.Factory _projectDownloaderPopupFactory;
        /// <summary>
        /// Shared by both dialog methods and fed only by CancelDownload, with the downloader's
        /// IsDownloadSuccessful value as the payload.
        /// </summary>
        readonly Subject<bool> _resultStream = new Subject<bool>();
        /// <summary>
        /// New downloads go to this root combined with the project name. Sync uses the caller's
        /// fullProjectPath instead.
        /// </summary>
        string _rootDownloadDirectory
            = PathUtil.GetFullUserStoragePath("ExplorerLesson");

        public IObservableRx<bool> ResultStream
        {
            get {
                return _resultStream;
            }
        }

        [Inject]
        public ProjectDownloadHelper(
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor,
            ICommonPopupHandler popupHandler,
            ProjectDownloader.Factory projectDownloaderFactory,
            ProjectDownloaderPopup.Factory projectDownloaderPopupFactory)
        {
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
            _popupHandler = popupHandler;
            _projectDownloaderFactory = projectDownloaderFactory;
            _projectDownloaderPopupFactory = projectDownloaderPopupFactory;
        }

        public async Task<ProjectDownloader.ProjectInfo> DownloadProjectDialog(
            string publishPlatform, string projectName, int projectId, bool autoComplete)
        {
            // ParseProjectId takes a string, so the numeric ID is converted. A null result is
            // logged and returns null before any popup or screen setting is touched.
            var project = await _portalHelper.ParseProjectId(projectId.ToString());

            if (project == null)
            {
                Log.Error(string.Format("Could not parse project data while downloading the project with ID '{0}'", projectId));
                return null;
            }

            // There is no popup yet at this point, so the user is told through a separate message
            // box; the method then returns null.
            if (project.CommonLanguages == null || project.CommonLanguages.Length == 0)
            {
                await _popupHandler.DisplayMessageAsync(
                    "Project Download Failed",
                    "A common language that supports all lessons could not be found. Contact lesson creator to resolve the issue");

                Log.Error(string.Format("A common language that supports all lessons could not be found. Contact lesson creator to resolve the issue. ProjectID: '{0}'", projectId));
                return null;
            }

            var popup = _projectDownloaderPopupFactory.Create(autoComplete, ProjectDownloaderPopup.State.PromptToDownload, project.CommonLanguages.ToList());

            var downloadTarget = Path.Combine(_rootDownloadDirectory, projectName);
            var projectDownloader = _projectDownloaderFactory.Create(autoComplete, downloadTarget, publishPlatform, projectId);

            // Keeps the device awake for the whole dialog. The early returns above run before this
            // line, so they never need to restore the setting; the restore happens just before the
            // popup closes.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            popup.SetTitle("Download project");
            popup.WindowWidth = 800f;
            popup.WindowHeight = 340f;
            popup.ProjectName = projectName;
            projectDownloader.StateMessage = "Do you want to proceed downloading\n{0}?".Fmt(projectName);

            // With autoComplete and exactly one language, the download starts at once with that
            // language. With two or more languages, or without autoComplete, it starts only when
            // the popup emits StartDownloadSubject.
            if (autoComplete && project.CommonLanguages.Length == 1)
            {
                _asyncProcessor.Process(projectDownloader.StartDownload(
                    new List<string> {project.CommonLanguages[0]}));
            }

            popup.Show();

            // Keeps looping until the popup is closed, so the popup.Close call at the end of this
            // method also ends polling.
            _asyncProcessor.Process(PollProgress(popup, projectDownloader));

            // AddTo(popup) ties the subscription's lifetime to the popup, so it ends when the
            // popup is disposed.
            popup.StartDownloadSubject.Subscribe(languages =>
            {
                // don't await the FilesDownloadOperation
                // this get's the progress themselves
                _asyncProcessor.Process(projectDownloader.StartDownload(languages));
            }).AddTo(popup);

            // Every close request goes through CancelDownload, which may ask the user to confirm
            // before cancelling.
            popup.ClosePopupSubject.Subscribe(_ =>
            {
                // if we are still downloading, stop this thing
                _asyncProcessor.Process(CancelDownload(projectDownloader));
            }).AddTo(popup);

            bool isResultOk = false;

            var result = _resultStream.AsTask();
            // Built from a check that is true once DownloadState is Success. If this task finishes
            // first, the result counts as OK without any value from _resultStream.
            var result2 = _asyncProcessor.ProcessAsync(() => projectDownloader.DownloadState == ProjectDownloader.ProjectDownloadState.Success);

            var finishedTask = await Task.WhenAny(result, result2);

            // When the stream wins, its value decides. For example, cancelling mid-download pushes
            // IsDownloadSuccessful as false, so the popup closes immediately with no delay.
            if (finishedTask == result)
                isResultOk = result.Result;
            else if (finishedTask == result2)
                isResultOk = true;

            // On success the popup stays open for two more seconds, during which PollProgress
            // keeps showing the Complete state.
            if (isResultOk) await Awaiters.Seconds(2f);

            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            popup.Close(true);
            // Returns the downloader's info even after a cancel or failure; only the two early
            // exits return null.
            return projectDownloader.GetProjectInfo();
        }

        /// <summary>
        /// Follows the same flow as DownloadProjectDialog, but writes into the existing
        /// fullProjectPath, opens in PromptToUpdate, uses a fixed status message and defaults
        /// autoComplete to false.
        /// </summary>
        public async Task<ProjectDownloader.ProjectInfo> SyncProjectDialog(
            string fullProjectPath, string publishPlatform, string projectName, int projectId, bool autoComplete = false)
        {
            var project = await _portalHelper.ParseProjectId(projectId.ToString());

            if (project == null)
            {
                Log.Error(string.Format("Could not parse project data while downloading the project with ID '{0}'", projectId));
                return null;
            }

            if (project.CommonLanguages == null || project.CommonLanguages.Length == 0)
            {
                await _popupHandler.DisplayMessageAsync(
                    "Project Update Failed",
                    "A common language that supports all lessons could not be found. Contact lesson creator to resolve the issue");

                Log.Error(string.Format("A common language that supports all lessons could not be found. Contact lesson creator to resolve the issue. ProjectID: '{0}'", projectId));
                return null;
            }

            var popup = _projectDownloaderPopupFactory.Create(autoComplete, ProjectDownloaderPopup.State.PromptToUpdate, project.CommonLanguages.ToList());

            var projectDownloader = _projectDownloaderFactory.Create(autoComplete, fullProjectPath, publishPlatform, projectId);

            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            popup.SetTitle("Sync project");
            popup.WindowWidth = 800f;
            popup.WindowHeight = 340f;
            popup.ProjectName = projectName;
            projectDownloader.StateMessage = "Syncing the project";

            if(autoComplete && project.CommonLanguages.Length == 1)
            {
                _asyncProcessor.Process(projectDownloader.StartDownload(new List<string> { project.CommonLanguages[0] }));
            }

            popup.Show();

            _asyncProcessor.Process(PollProgress(popup, projectDownloader));

            popup.StartDownloadSubject.Subscribe(languages =>
            {
                // don't await the FilesDownloadOperation
                // this get's the progress themselves
                _asyncProcessor.Process(projectDownloader.StartDownload(languages));
            }).AddTo(popup);

            popup.ClosePopupSubject.Subscribe(_ =>
            {
                // if we are still downloading, stop this thing
                _asyncProcessor.Process(CancelDownload(projectDownloader));
            }).AddTo(popup);

            bool isResultOk = false;

            var result = _resultStream.AsTask();
            var result2 = _asyncProcessor.ProcessAsync(() => projectDownloader.DownloadState == ProjectDownloader.ProjectDownloadState.Success);

            var finishedTask = await Task.WhenAny(result, result2);

            if (finishedTask == result)
                isResultOk = result.Result;
            else if (finishedTask == result2)
                isResultOk = true;

            if (isResultOk) await Awaiters.Seconds(2f);

            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            popup.Close(true);
            return projectDownloader.GetProjectInfo();
        }

        // Cancel the download when the user presses the 'x' button
        async Task CancelDownload(ProjectDownloader projectDownloader)
        {
            // Confirmation is asked only while the downloader is running. A finished or idle
            // downloader is cancelled and reported straight away.
            if (projectDownloader.IsRunning)
            {
                int choice = await _popupHandler.GetChoiceAsync("Stop the download", "There is currently a download going on. " +
                    "Are you sure you want to stop it?\n", new string[] { "Yes" });

                // bail out if the user decided not to stop the download
                if (choice == 1)
                    return;
            }

            // Reached when nothing was running or the user did not pick choice 1. Pushing
            // IsDownloadSuccessful ends a dialog that is waiting on the stream, and counts as OK
            // only if the download had already succeeded.
            projectDownloader.CancelDownload();
            _resultStream.OnNext(projectDownloader.IsDownloadSuccessful);
        }

        /// <summary>
        /// Maps the downloader's flags onto popup states: Downloading while a file transfer is
        /// active, Publishing while it runs without one, and Complete after success or error.
        /// </summary>
        async Task PollProgress(ProjectDownloaderPopup popup, ProjectDownloader downloadState)
        {
            // wait until we close the popup manually, or in case of auto complete option
            // do a bit of an awkward while loop
            while (popup != null && !popup.IsClosed)
            {
                // Refreshed on every tick whatever the state, so status text changes show even
                // when no other branch applies.
                popup.Message = downloadState.StateMessage;

                if (downloadState.IsRunning) {

                    if (downloadState.IsFileDownloadActive)
                    { 
                        popup.CurrentState = ProjectDownloaderPopup.State.Downloading;
                        // The file name shown is the downloader's StateMessage, the same text as
                        // Message above.
                        popup.FileName = downloadState.StateMessage;
                        popup.FileCount = downloadState.FileCount;
						popup.CurrentFileProgress = downloadState.DownloadingFileProgress;
						popup.CurrentFileSize = downloadState.DownloadingFileSize;
						popup.DownloadRate = downloadState.DownloadRate;
						popup.TotalProgress = downloadState.Progress.PercentCompleted;

					}					
					else 
					{
						popup.CurrentState = ProjectDownloaderPopup.State.Publishing;
					}
							
                }
                else if (downloadState.IsDownloadSuccessful || downloadState.IsDownloadError) {
                    // If the downloader is neither running nor finished, as before a language is
                    // chosen, the popup keeps its current state, such as the prompt.
                    popup.CurrentState = ProjectDownloaderPopup.State.Complete;
                }

                // A 0.05 second wait gives about twenty popup refreshes per second until the popup
                // closes.
                await Awaiters.Seconds(0.05f);
            }
        }
    }
}
