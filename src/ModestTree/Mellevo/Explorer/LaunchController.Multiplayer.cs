using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniRx;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo.Explorer
{
    // The multiplayer half of LaunchController: hosting a room and joining one.
    public partial class LaunchController
    {
        /// <summary>
        /// Asks the host whom to invite, then creates the room for the lesson on the portal.
        /// Returns the room id, or null when the host closes the popup or no room could be made.
        /// </summary>
        async Task<string> StartMultiplayerRoom(
            ProjectsHelper.ProjectModel projectModel,
            LessonsHelper.LessonModel lessonModel,
            CancellationToken token)
        {
            var users = (await _portalHelper.ParseProjectUsers(projectModel.OnlineId))?.ToList() ?? new List<string>();
            token.ThrowIfCancellationRequested();

            var choice = await _popupController.ShowHostRoomPopup(projectModel.Name, lessonModel.Path, users);
            if (choice.Item1 != EntryPointHostRoomPopup.SelectedActions.Join)
            {
                return null;
            }

            if (!int.TryParse(projectModel.OnlineId, out var projectId))
            {
                Log.Warn($"Cannot host a room for project '{projectModel.Name}': its id '{projectModel.OnlineId}' is not a number");
                return null;
            }

            // The host is always one of the room's users.
            var invited = choice.Item2 ?? new List<string>();
            if (!invited.Contains(ApiHelper.UserId))
            {
                invited.Add(ApiHelper.UserId);
            }

            var room = await _portalHelper.CreateRoom(projectId, invited.ToArray(), lessonModel.Key.ToString());
            if (room == null)
            {
                _signalBus.Fire(new FrontendToastMessageSignal("Failed to Launch Multiplayer", "The room could not be created", ToastHandler.Types.Error));
                return null;
            }
            return room.id;
        }

        /// <summary>
        /// Checks the licence, connects to the room's server and loads the lesson that the server
        /// names in its first lesson command. False when the licence or the room is refused.
        /// </summary>
        public async Task<bool> TryLaunchMultiplayer(
            ProjectsHelper.ProjectModel projectModel,
            string roomId,
            CancellationToken token)
        {
            _sceneSettings.Server.MultiplayerRoomId = roomId;
            _sceneSettings.Server.OnlineProjectId = projectModel.OnlineId;
            ShowClickBlocker();

            await _vrSelectionHandler.AwaitCurrentDetectionTask();

            if (!await GetLicenseAndCheckForValidation(projectModel.LocalPath, projectModel.OnlineId, false, token))
            {
                HideClickBlocker();
                return false;
            }

            // Listened to before connecting, so the server's first lesson command is not missed.
            var lessonNameTask = _loadLessonStream.First().ToTask(token);

            if (!await ConnectToServer(roomId))
            {
                HideClickBlocker();
                return false;
            }

            var lessonName = await lessonNameTask;
            if (!Guid.TryParse(lessonName, out var lessonKey))
            {
                Log.Warn($"Room '{roomId}' named a lesson that is no lesson key: '{lessonName}'");
                HideClickBlocker();
                return false;
            }

            await LoadLesson((SourceKey)lessonKey, null, projectModel.LocalPath);
            return true;
        }
    }
}
