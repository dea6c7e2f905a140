/*
 * Runs a modal popup that downloads a new project or syncs an existing one, and hands back the
 * outcome once the user closes it. Each dialog method builds a popup and a ProjectDownloader,
 * keeps the screen awake, and starts a loop that copies the downloader's state into the popup
 * every 0.05 seconds. The Start button begins the work and the close button ends the dialog. Both
 * dialog methods wait on the shared _resultStream subject, so whatever value RightButtonClicked
 * pushes next completes whichever dialog is awaiting it. After that they restore the sleep setting
 * and close the popup, which also stops the polling loop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Frontend
{
    public class ProjectDownloadHelper
    {
        /// <summary>
        /// Emits true or false each time a dialog is closed through the close button.
        /// </summary>
        public IObservableRx<bool> ResultStream => _resultStream;

        readonly ICommonPopupHandler _popupHandler;
        readonly PopupTwoButtons.Factory _twoButtonPopupFactory;
        readonly ProjectDownloader.Factory _projectDownloaderFactory;
        readonly ProjectDownloaderPopup.Factory _projectDownloaderPopupFactory;
        readonly Subject<bool> _resultStream = new Subject<bool>();
        readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Base folder for new downloads; DownloadProjectDialog appends the project name, so "Demo"
        /// becomes this path plus "Demo".
        /// </summary>
        string _rootDownloadDirectory = PathUtil.GetFullUserStoragePath("ExplorerLesson");

        [Inject]
        public ProjectDownloadHelper(
            ICommonPopupHandler popupHandler,
            PopupTwoButtons.Factory twoButtonPopupFactory,
            ProjectDownloader.Factory projectDownloaderFactory,
            ProjectDownloaderPopup.Factory projectDownloaderPopupFactory,
            AsyncProcessor asyncProcessor)
        {
            _popupHandler = popupHandler;
            _twoButtonPopupFactory = twoButtonPopupFactory;
            _projectDownloaderFactory = projectDownloaderFactory;
            _projectDownloaderPopupFactory = projectDownloaderPopupFactory;
            _asyncProcessor = asyncProcessor;
        }

        /// <summary>
        /// Use this when the project exists but we want to download the latest
        /// copy
        /// </summary>
        public async Task<bool> SyncProjectDialog(string fullProjectPath, string projectName, int projectId)
        {
            var popup = _projectDownloaderPopupFactory.Create();
            var projectDownloader = _projectDownloaderFactory.Create(fullProjectPath, projectId);

            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            popup.SetTitle(projectName);
            popup.WindowWidth = 800;
            popup.WindowHeight = 340;
            popup.ProjectName = projectName;
            projectDownloader.StateMessage = "Syncing the project";
            popup.Show();

            // Nothing is synced yet; the sync begins only when the user confirms with the Start
            // button. Monitor the downloader's state meanwhile.
            _asyncProcessor.Process(PollProgress(popup, projectDownloader));

            // AddTo ties both subscriptions to the popup, so they are disposed with it rather than
            // left on the shared subject.
            popup.StartDownloadSubject.Subscribe(_ => LeftButtonClickedSync(projectDownloader)).AddTo(popup);
            popup.ClosePopupSubject.Subscribe(_ => _asyncProcessor.Process(RightButtonClicked(projectDownloader))).AddTo(popup);
            
            // The pushed value is ignored here; the return reads IsDownloadSuccessful again after
            // the popup is closed.
            await _resultStream.First();

            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            popup.Close(true);

            return projectDownloader.IsDownloadSuccessful;
        }

        /// <summary>
        /// Popup dialog for downloading a new project
        /// To be used from the Explore Samples and Explore My Projects screens
        /// </summary>
        public async Task<string> DownloadProjectDialog(string projectName, int projectId)
        {
            var popup = _projectDownloaderPopupFactory.Create();

            // A project with the same name maps to the same folder under the root directory.
            var fullProjectPath = Path.Combine(_rootDownloadDirectory, projectName);

            var projectDownloader = _projectDownloaderFactory.Create(fullProjectPath, projectId);

            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            popup.SetTitle(projectName);
            popup.WindowWidth = 800;
            popup.WindowHeight = 340;
            popup.ProjectName = projectName;
            projectDownloader.StateMessage = "Do you want to proceed downloading\n{0}?".Fmt(projectName);
            popup.Show();

            _asyncProcessor.Process(PollProgress(popup, projectDownloader));

            popup.StartDownloadSubject.Subscribe(_ => LeftButtonClicked(projectDownloader)).AddTo(popup);
            popup.ClosePopupSubject.Subscribe(_ => _asyncProcessor.Process(RightButtonClicked(projectDownloader))).AddTo(popup);

            var result = await _resultStream.First();

            // let the screen sleep again
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            popup.Close(true);

            // Return the downloaded project path to the caller, true for download successfull
            return result ? fullProjectPath : null;
        }

        void LeftButtonClickedSync(ProjectDownloader projectDownloader)
        {
            projectDownloader.StartSync();
        }

        void LeftButtonClicked(ProjectDownloader projectDownloader)
        {
            projectDownloader.StartDownload();
        }

        async Task RightButtonClicked(ProjectDownloader projectDownloader)
        {
            if (projectDownloader.IsRunning)
            {
                // A choice of 1 returns without cancelling or pushing a result, so the download
                // keeps running and the dialog stays open.
                if (await _popupHandler.GetChoiceAsync("Stop the download",
                    "There is currently a download going on. Are you sure you want to stop it?",
                    "Yes", "No") == 1)
                {
                    return;
                }
                projectDownloader.CancelDownload();
            }

            // Only this push ends a dialog, and it happens only from the close button, never when
            // a download finishes by itself.
            _resultStream.OnNext(projectDownloader.IsDownloadSuccessful);
        }

        async Task PollProgress(ProjectDownloaderPopup popup, ProjectDownloader downloadState)
        {
            // Ends once the awaiting dialog calls Close on the popup, after which the loop writes
            // no more to it.
            while (popup != null && !popup.IsClosed)
            {
                popup.Message = downloadState.StateMessage;

                if (downloadState.IsRunning)
                {
                    if (downloadState.IsFileDownloadActive)
                    {
                        popup.CurrentState = ProjectDownloaderPopup.State.Downloading;
                        // During a file transfer the state message doubles as the file name shown.
                        popup.FileName = downloadState.StateMessage;
                        popup.CurrentFileProgress = downloadState.DownloadingFileProgress;
                        popup.CurrentFileSize = downloadState.DownloadingFileSize;
                        popup.DownloadRate = downloadState.DownloadRate;
                    }
                    else
                    {
                        popup.CurrentState = ProjectDownloaderPopup.State.Publishing;
                    }
                }
                else if (downloadState.IsDownloadSuccessful || downloadState.IsDownloadError)
                {
                    popup.CurrentState = ProjectDownloaderPopup.State.Complete;
                }

                // Polls about twenty times a second; a longer delay makes the progress display
                // lag.
                await Awaiters.Seconds(0.05f);
            }
        }
    }
}
