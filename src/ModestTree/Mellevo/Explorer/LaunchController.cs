/*
 * Launches lessons in single-player and multiplayer modes. A launch blocks input through the
 * registered views, checks or obtains a license, preloads the lesson and fires signals that show
 * the loading screen and load the scene. For multiplayer, it polls the portal for a room and
 * connects the explorer client to that room's server; once connected, it joins voice chat and
 * enables command processing. Disconnects and errors drop voice, save the VR choices and raise a
 * critical error signal. Initialize must run before connection events are observed, and Dispose
 * saves VR choices and removes the lesson command handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenject;
using ModestTree.DorriZa;
using UniRx;
using ModestTree.Common;
using ModestTree.Util;
using ModestTree.Mellevo.Explorer;
using ModestTree.Frontend;
using System.IO;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public partial class LaunchController : DisposableCollectorBase, IInitializable
    {
        readonly DevicePermissionManager _devicePermissionManager;
        readonly IExplorerPlayerManager _playerManager;
        readonly ProductSceneSettings _sceneSettings;
        readonly FileDownloadHelper _fileDownloadHelper;
        readonly VrSelectionHandler _vrSelectionHandler;
        readonly FileManifestCache _fileManifestCache;
        readonly PopupController _popupController;
        readonly ExplorerClient _explorerClient;
        readonly LicenseHelper _licenseHelper;
        readonly PortalHelper _portalHelper;
        readonly IVoipClient _voipClient;
        readonly SignalBus _signalBus;

        private bool? _isMicrophoneAvailable = null;
        /// <summary>
        /// Room from the latest ConnectToServer poll. It is reset to null at the start of each
        /// attempt and read by OnConnected for the voice server details.
        /// </summary>
        private PortalHelper.ApiRoom _room = null;

        /// <summary>
        /// Views that act as click blockers. ShowClickBlocker and HideClickBlocker call Show or
        /// Hide on each one in registration order.
        /// </summary>
        readonly List<LaunchView> _activeViews = new List<LaunchView>();
        /// <summary>
        /// Receives the lesson name from each Lesson command that OnLessonChanged handles.
        /// </summary>
        readonly Subject<string> _loadLessonStream = new Subject<string>();

        public LaunchController(
            DevicePermissionManager devicePermissionManager,
            IExplorerPlayerManager playerManager,
            ProductSceneSettings sceneSettings,
            FileDownloadHelper fileDownloadHelper,
            VrSelectionHandler vrSelectionHandler,
            FileManifestCache fileManifestCache,
            PopupController popupController,
            ExplorerClient explorerClient,
            LicenseHelper licenseHelper,
            PortalHelper portalHelper,
            IVoipClient voipClient,
            SignalBus signalBus)
        {
            _devicePermissionManager = devicePermissionManager;
            _playerManager = playerManager;
            _sceneSettings = sceneSettings;
            _fileDownloadHelper = fileDownloadHelper;
            _vrSelectionHandler = vrSelectionHandler;
            _fileManifestCache = fileManifestCache;
            _popupController = popupController;
            _explorerClient = explorerClient;
            _licenseHelper = licenseHelper;
            _portalHelper = portalHelper;
            _voipClient = voipClient;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            // AddTo ties these subscriptions to this collector, so base.Dispose releases them.
            _explorerClient.Connected.Subscribe(OnConnected).AddTo(this);

            // Disconnects and errors share one handler, which receives the reason string.
            _explorerClient.DisconnectReceived.Subscribe(OnDisconnectOrError).AddTo(this);
            _explorerClient.ErrorReceived.Subscribe(OnDisconnectOrError).AddTo(this);

            _explorerClient.SubscribeToCommand(CommandTypes.Lesson, OnLessonChanged);
        }

        public override void Dispose()
        {
            // Records the current VR detection and selection into the scene settings before the
            // subscriptions are released.
            SaveSceneSettings();

            // The command subscription is not registered through AddTo, so it has to be removed
            // explicitly here.
            _explorerClient.UnsubscribeFromCommand(CommandTypes.Lesson, OnLessonChanged);

            base.Dispose();
        }

        public void RegisterView(LaunchView view)
        {
            _activeViews.Add(view);
        }

        public void UnregisterView(LaunchView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Blocks clicks, waits for any running VR detection, then checks the project's license as
        /// a non-anonymous user. On success, the lesson loads and the blockers stay shown while the
        /// loading screen follows. On failure, the blockers are hidden and false is returned.
        /// </summary>
        public async Task<bool> TryLaunchSinglePlayer(
            ProjectsHelper.ProjectModel projectModel,
            LessonsHelper.LessonModel lessonModel,
            StateId? stateId,
            CancellationToken token)
        {
            ShowClickBlocker();

            // VR detection must settle before the license check and the lesson load proceed.
            await _vrSelectionHandler.AwaitCurrentDetectionTask();
            
            bool hasLicense = await GetLicenseAndCheckForValidation(projectModel.LocalPath, projectModel.OnlineId, false, token);

            if (hasLicense)
            {
                await LoadLesson((SourceKey)lessonModel.Key, stateId, projectModel.LocalPath);
                return true;
            }

            HideClickBlocker();
            return false;
        }

        /// <summary>
        /// Creates a room for the lesson and, if a room id comes back, hands off to the overload
        /// that joins by room id. A null or empty id hides the click blockers and returns false.
        /// </summary>
        public async Task<bool> TryLaunchMultiplayer(
            ProjectsHelper.ProjectModel projectModel,
            LessonsHelper.LessonModel lessonModel,
            CancellationToken token)
        {
            string roomId = await StartMultiplayerRoom(projectModel, lessonModel, token);
            if (string.IsNullOrEmpty(roomId))
            {
                HideClickBlocker();
                return false;
            }
            return await TryLaunchMultiplayer(projectModel, roomId, token);
        }

        /// <summary>
        /// Polls the portal for the room's server and, if it is found, starts the explorer client
        /// connection with the room's address, port and id plus the signed-in user's credentials.
        /// The method returns true as soon as a room is found. The connection outcome arrives later
        /// through the Connected, DisconnectReceived or ErrorReceived streams. A missing room or an
        /// empty id goes straight to OnDisconnectOrError with "Room not found."
        /// </summary>
        async Task<bool> ConnectToServer(string roomId)
        {
            _room = null;

            Log.Info($"Attempting to connect to a room with the following parameters:\nRoom ID: '{roomId}'\nAPI URL: '{ApiHelper.ApiUrl}'\nUser ID: '{ApiHelper.UserId}'");
            if (!string.IsNullOrEmpty(roomId))
            {
                _room = await _portalHelper.PollMultiplayerServer(roomId);

                if (_room != null)
                {
                    _explorerClient.Connect(_room.ServerAddress, (ushort)_room.ServerPort, _room.Id, ApiHelper.UserId, ApiHelper.AccessToken);
                }
                else
                {
                    Log.Info("Parsed server for room but got null in return");
                    OnDisconnectOrError("Room not found.");
                }
            }
            else
            {
                Log.Info("RoomId is null or empty");
                OnDisconnectOrError("Room not found.");
            }

            return _room != null;
        }

        /// <summary>
        /// Returns true without further work when no license is required or one is already valid.
        /// Otherwise, it tries a local license file first and then an online grant. If both fail,
        /// it fires a warning toast. Anonymous launches show the grant's own message, while named
        /// users get a fixed instruction to contact their license admin.
        /// </summary>
        async Task<bool> GetLicenseAndCheckForValidation(string projectPath, string projectId, bool anon, CancellationToken token)
        {
            var licenseMessage = string.Empty;
            var licenseValid = false;

            if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid)
            {
                // No license information has been loaded.
                if (await CheckLocalLicense(projectPath, token))
                {
                    Log.Info("Successfully loaded local license.");
                    licenseValid = true;
                }
                else
                {
                    var licenseResult = await _licenseHelper.TryGrant(
                        ApiHelper.ApiUrl, ApiHelper.UserId, ApiHelper.AccessToken, projectId, false);
                    // The token is not passed to TryGrant and is checked only after it returns. A
                    // cancellation therefore stops processing before the result is used, not
                    // during the request.
                    token.ThrowIfCancellationRequested();

                    if (anon)
                    {
                        if (licenseResult.Successful)
                        {
                            Log.Info("Successfully granted anonymous license.");
                            licenseValid = true;
                        }
                        else
                        {
                            licenseMessage = licenseResult.Message;
                            Log.Error($"Failed to get a grant for the anonymous license. {licenseResult.Message}");
                        }
                    }
                    else
                    {
                        if (licenseResult.Successful)
                        {
                            Log.Info("Successfully granted license.");
                            licenseValid = true;
                        }
                        else
                        {
                            licenseMessage = "Cannot enter lesson without a valid license. Please contact your license admin.";
                            Log.Error($"Cannot enter lesson without a valid license. {licenseResult.Message}");
                        }
                    }
                }
            }
            else
            {
                licenseValid = true;
            }

            if (!licenseValid)
            {
                _signalBus.Fire(new FrontendToastMessageSignal("Invalid License", licenseMessage, ToastHandler.Types.Warning));
            }
            return licenseValid;
        }

        /// <summary>
        /// Validates a license file against the SHA-256 hash of the project's file manifest. On
        /// WebGL, the manifest name is fixed, and missing files are fetched through the download
        /// helper. Download failures are logged and count as no license. On other platforms, both
        /// files must exist on disk or the check fails.
        /// </summary>
        async Task<bool> CheckLocalLicense(string localPath, CancellationToken token)
        {
            var fileManifestName = UnityPlatformHelper.IsWebGL
                ? "filemanifest.xml"
                : _fileManifestCache.GetNameOfAnyFileManifestInDir(localPath);
            var fileManifestPath = UrlUtil.Combine(localPath, fileManifestName);
            var localLicensePath = UrlUtil.Combine(localPath, "license.mtlic");

            // Both files are required because the manifest's hash is passed along with the license
            // text to TryLocalGrant.
            bool licenseAndFileManifestExist = File.Exists(localLicensePath) && File.Exists(fileManifestPath);

            LicenseGrantResult result = null;

            // In the case of WEBGL we need to download the text and the file manifest, probably already in cache
            if (UnityPlatformHelper.IsWebGL && !licenseAndFileManifestExist)
            {
                try
                {
                    var localLicense = await _fileDownloadHelper.LoadTextFromFile(localLicensePath, null, token);
                    var fileManifest = await _fileDownloadHelper.LoadTextFromFile(fileManifestPath, null, token);
                    result = _licenseHelper.TryLocalGrant(localLicense, HashingUtil.Sha256Hash(fileManifest));
                }
                catch (Exception ex)
                {
                    Log.Warn($"Unable to download license '{localLicensePath}' or manifest '{fileManifestPath}' - {ex.Message ?? ex.GetType().FullName}");
                }
            }
            else if (licenseAndFileManifestExist)
            {
                // Can check as we actually have an offline version of the license.mtlic and filemanifest.xml
                var license = PathUtil.ReadAllText(localLicensePath);
                var fileManifest = PathUtil.ReadAllText(fileManifestPath);
                result = _licenseHelper.TryLocalGrant(license, HashingUtil.Sha256Hash(fileManifest));
            }

            // A null result means neither branch produced a grant, either because the files were
            // absent or because a download threw.
            return result != null && result.Successful;
        }

        /// <summary>
        /// Preloads the manifest and lesson before the loading screen appears. Then it fires the
        /// load signal carrying the key, the optional state and the project path.
        /// </summary>
        async Task LoadLesson(SourceKey lessonKey, StateId? stateId, string projectPath)
        {
            await _playerManager.PreloadManifestAndLesson(projectPath, lessonKey);
            _signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);

            // Wait for VR Detection before performing scene load
            if (UnityPlatformHelper.IsVr)
            {
                // The wait is a fixed half second rather than a wait on a detection result.
                await Awaiters.Seconds(0.5f);
            }
            _signalBus.Fire(new LoadLessonSignal(lessonKey, stateId, projectPath));
        }

        void ShowClickBlocker()
        {
            foreach (var view in _activeViews)
            {
                view.Show();
            }
        }

        void HideClickBlocker()
        {
            foreach (var view in _activeViews)
            {
                view.Hide();
            }
        }

        /// <summary>
        /// Voice chat is joined only when the room has a voice address, using the room id as the
        /// voice room. A voice failure is logged and voice is disconnected. Command processing is
        /// still enabled in every case, because the flag is set after the try block.
        /// </summary>
        void OnConnected()
        {
            try
            {
                Log.Info("Connected");
                if (!string.IsNullOrEmpty(_room?.VoipAddress))
                {
                    // Should be our room id since that's also the voip server room id
                    _voipClient.Connect(_room.VoipAddress, _room.VoipPort, ApiHelper.UserId, _room.VoipPassword, _room.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Voip unable to connect {ex.Message}");
                _voipClient.Disconnect();
            }

            _explorerClient.CanProcessCommands = true;
        }

        /// <summary>
        /// Voice is dropped and settings are saved before the critical error signal fires, matching
        /// the save-first order used in Dispose.
        /// </summary>
        void OnDisconnectOrError(string reason)
        {
            _voipClient.Disconnect();
            SaveSceneSettings();
            _signalBus.Fire(new LoadCriticalErrorSignal($"Cannot Connect to Server: {reason}", false, true));
        }

        /// <summary>
        /// Acknowledges the command, then pauses command processing before publishing the lesson
        /// name. In this class, only OnConnected sets the flag back to true.
        /// </summary>
        void OnLessonChanged(CommandMessage msg)
        {
            _explorerClient.CommandComplete();
            _explorerClient.CanProcessCommands = false;

            _loadLessonStream.OnNext(msg.Name);
        }

        /// <summary>
        /// Copies the VR handler's detection and selection flags into the scene settings. It is
        /// called on dispose and on disconnect or error.
        /// </summary>
        void SaveSceneSettings()
        {
            _sceneSettings.Devices.IsVrDetected = _vrSelectionHandler.IsDeviceDetected;
            _sceneSettings.Project.IsVrSelected = _vrSelectionHandler.UseVr;
        }
    }
}
