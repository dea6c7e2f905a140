/*
 * Lets an anonymous user run a lesson and, on request, download the anonymous lesson project.
 * StartAnonymousDownload sets up a one-time listener on a download stream and then awaits the
 * lesson. The download starts only after a download button press sends a value on that stream. The
 * method returns whatever the launch flag holds when the lesson task ends. The flag is false
 * unless the download continuation has set it by then.
 */
using UniRx;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Zenject;

using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousDownloadController : DisposableCollectorBase
    {
        private readonly List<AnonymousDownloadView> _activeViews = new List<AnonymousDownloadView>();
        /// <summary>
        /// Its first value starts the download. Later values have no effect for a given
        /// StartAnonymousDownload call because of FirstOrDefault.
        /// </summary>
        private readonly Subject _startDownloadStream = new Subject();

        private readonly ProjectDownloadController _projectDownloadController;
        private readonly AnonymousLessonController _lessonController;
        private readonly ProductVersionController _productVersionController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly ProjectsHelper _projectHelper;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Checked by the download button handler. It defaults to false.
        /// </summary>
        private bool _allowInput;

        public AnonymousDownloadController(
            ProjectDownloadController projectDownloadController,
            AnonymousLessonController lessonController,
            ProductVersionController productVersionController,
            ProductSceneSettings sceneSettings,
            ProjectsHelper projectHelper,
            SignalBus signalBus)
        {
            _projectDownloadController = projectDownloadController;
            _lessonController = lessonController;
            _productVersionController = productVersionController;
            _sceneSettings = sceneSettings;
            _projectHelper = projectHelper;
            _signalBus = signalBus;
        }

        public void RegisterView(AnonymousDownloadView view)
        {
            _activeViews.Add(view);

            // The subscription is tied to the view, so it ends with the view and not with
            // UnregisterView.
            view.Panel.DownloadButton.Events.ControlPress.Subscribe(_ => OnDownloadButtonPressed()).AddTo(view);
        }

        public void UnregisterView(AnonymousDownloadView view)
        {
            _activeViews.Remove(view);
        }

        public async Task<bool> StartAnonymousDownload(CancellationToken token)
        {
            var launch = false;

#pragma warning disable 4014
            // The continuation is not awaited, so the method moves on to the lesson right away and
            // the download runs alongside it.
            _startDownloadStream
                .FirstOrDefault()
                .ToTask(token)
                .ContinueWith(async task =>
                {
                    var project = _projectHelper.AnonymousLessonProject;

                    launch = await DownloadAnonymousProject(project, true, token);
                });
#pragma warning restore 4014

            await _lessonController.StartMarcherLesson(token);

            return launch;
        }

        /// <summary>
        /// Returns true only when the download status is Succeeded. A failure caused by the
        /// serialization version, outside the editor, runs the product version flow with skipping
        /// disabled and forced, and then still returns false.
        /// </summary>
        private async Task<bool> DownloadAnonymousProject(ProjectsHelper.ProjectModel project, bool autoStart, CancellationToken token)
        {
            var result = await _projectDownloadController.StartAnonymousProjectDownload(project, autoStart, token);
            var launchProject = result.Status == ProjectDownloadController.DownloadStatuses.Succeeded;

            if (result.Status == ProjectDownloadController.DownloadStatuses.Failed
                && result.Reason == ProjectDownloadController.DownloadFailures.SerializationVersion
                && !UnityPlatformHelper.IsEditor)
            {
                await _productVersionController.StartProductVersion(
                    _sceneSettings.Server.ApiUrl, allowSkip: false, isAnonymous: true, force: true, token: token);
            }

            return launchProject;
        }

        private void OnDownloadButtonPressed()
        {
            if (!_allowInput)
                return;

            // Sends a single value on the stream, which completes the listener set up in
            // StartAnonymousDownload.
            UniRx.Observable.OnNext(_startDownloadStream);
        }
    }
}
