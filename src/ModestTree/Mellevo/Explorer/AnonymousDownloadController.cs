/*
 * Manages a download panel that can appear in any number of registered views. Pressing the
 * download button while _allowInput is true emits one notification on _startDownloadStream.
 * DownloadAnonymousProject asks the project download controller for an anonymous download and
 * reports whether it succeeded. A failure caused by the serialization version, outside the editor,
 * first starts the product version flow against the configured server API URL.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousDownloadController : DisposableCollectorBase
    {
        private readonly ProjectDownloadController _projectDownloadController;
        private readonly AnonymousLessonController _lessonController;
        private readonly ProductVersionController _productVersionController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly ProjectsHelper _projectHelper;
        private readonly SignalBus _signalBus;

        private readonly List<AnonymousDownloadView> _activeViews = new List<AnonymousDownloadView>();
        /// <summary>
        /// Carries no value; each accepted button press pushes one notification.
        /// </summary>
        private readonly Subject _startDownloadStream = new Subject();

        private bool _allowInput;

        public AnonymousDownloadController(ProjectDownloadController projectDownloadController,
            AnonymousLessonController lessonController, ProductVersionController productVersionController,
            ProductSceneSettings sceneSettings, ProjectsHelper projectHelper, SignalBus signalBus)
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
            view.Panel.DownloadButton.Events.ControlPress.Subscribe(_ =>
                OnDownloadButtonPressed()).AddTo(view);
        }

        public void UnregisterView(AnonymousDownloadView view)
        {
            _activeViews.Remove(view);
        }

        private async Task<bool> DownloadAnonymousProject(ProjectsHelper.ProjectModel project, bool autoStart,
            CancellationToken token)
        {
            var result =
                await _projectDownloadController.StartAnonymousProjectDownload(project, autoStart, false, token);
            // Launch is true only for the Succeeded status. It is taken before the version step,
            // so that step never changes the result.
            var launch = result.Status == ProjectDownloadController.DownloadStatuses.Succeeded;

            // A version step is started only when all three conditions hold: the download failed,
            // the failure reason is the serialization version, and the code is running outside the
            // editor.
            if (result.Status == ProjectDownloadController.DownloadStatuses.Failed
                && result.Reason == ProjectDownloadController.DownloadFailures.SerializationVersion
                && !UnityPlatformHelper.IsEditor)
            {
                await _productVersionController.StartProductVersion(_sceneSettings.Server.ApiUrl, false, true, true,
                    token);
            }

            return launch;
        }


        private void OnDownloadButtonPressed()
        {
            // Presses are ignored until input has been allowed.
            if (!_allowInput)
            {
                return;
            }

            _startDownloadStream.OnNext();
        }
    }
}
