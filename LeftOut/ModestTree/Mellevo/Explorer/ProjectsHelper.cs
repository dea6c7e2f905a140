/*
 * Keeps the explorer's in-memory catalogue of projects in two dictionaries: one keyed by server
 * project id, and one keyed by folder path for projects that have no online id. Initialize fills
 * both from the recent-projects list, and RefreshOnlineProjects merges the server's project list
 * into the online dictionary. The add, remove and offline-mode methods keep the recent-projects
 * list, the saved settings and the disk in step with the models. Refresh and add methods return
 * true when models were created, and the online refresh also returns true when models were dropped
 * or marked inaccessible. Status text reaches the frontend as a signal fired on the SignalBus.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using UniRx;
using ModestTree;
using UnityEngine;
using Zenject;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Zenject calls Initialize after injection, so the local projects are loaded from the recent
    /// list at startup.
    /// </summary>
    public class ProjectsHelper : DisposableCollectorBase, IInitializable
    {
        private readonly ProductSceneSettings _sceneSettings;
        private readonly RecentProjectsHelper _recentProjectsHelper;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly FileManifestCache _fileManifestCache;
        private readonly FileSystemAccess _fileSystemAccess;
        private readonly PortalHelper _portalHelper;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Models for projects that have a server id, keyed by OnlineId; a downloaded one also
        /// carries the LocalPath of its folder.
        /// </summary>
        private readonly Dictionary<string, ProjectModel> _onlineModels = new Dictionary<string, ProjectModel>();
        /// <summary>
        /// Models for purely local projects with no online id, keyed by their full folder path.
        /// </summary>
        private readonly Dictionary<string, ProjectModel> _localModels = new Dictionary<string, ProjectModel>();

        public ProjectsHelper(
            ProductSceneSettings sceneSettings,
            RecentProjectsHelper recentProjectsHelper,
            SavedSettingsHelper savedSettingsHelper,
            FileManifestCache fileManifestCache,
            FileSystemAccess fileSystemAccess,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _sceneSettings = sceneSettings;
            _recentProjectsHelper = recentProjectsHelper;
            _savedSettingsHelper = savedSettingsHelper;
            _fileManifestCache = fileManifestCache;
            _fileSystemAccess = fileSystemAccess;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            RefreshLocalProjects();
        }

        /// <summary>
        /// Drops every model without reloading anything, so RefreshLocalProjects or
        /// RefreshOnlineProjects must run again to repopulate.
        /// </summary>
        public void Reset()
        {
            _onlineModels.Clear();
            _localModels.Clear();
        }

        /// <summary>
        /// Checks the local dictionary first and then scans the online models, so an online model
        /// whose LocalPath matches replaces a local hit for the same path. Returns null when
        /// neither dictionary holds the path; the comparison is exact string equality.
        /// </summary>
        public ProjectModel GetProjectByPath(string localPath)
        {
            ProjectModel localProject;
            _localModels.TryGetValue(localPath, out localProject);
            
            foreach (var project in _onlineModels.Values)
            {
                if (project.LocalPath == localPath)
                {
                    localProject = project;
                    break;
                }
            }
            return localProject;
        }

        public ProjectModel GetProjectById(string onlineId)
        {
            ProjectModel onlineProject;
            _onlineModels.TryGetValue(onlineId, out onlineProject);
            return onlineProject;
        }

        /// <summary>
        /// Online models come first, then local ones; the list is new on each call but the models
        /// in it are shared.
        /// </summary>
        public List<ProjectModel> GetAllProjects()
        {
            var allProjects = new List<ProjectModel>();
            allProjects.AddRange(_onlineModels.Values);
            allProjects.AddRange(_localModels.Values);
            return allProjects;
        }

        /// <summary>
        /// Going offline saves the ids of online projects that can still be opened without the
        /// server, then empties the online dictionary. Going online clears that saved list.
        /// RefreshLocalProjects reads the list back to decide which online projects stay accessible
        /// while offline.
        /// </summary>
        public void SetOfflineMode(bool offline)
        {
            if (offline)
            {
                var allSettings = _savedSettingsHelper.GetSettings();
                var offlineProjects = new List<string>();
                foreach (var model in _onlineModels.Values)
                {
                    // An online project whose folder no longer exists is left out here, so later
                    // offline refreshes mark it inaccessible.
                    if (model.IsOnline && model.IsVisible && model.IsAccesable && model.HasValidLocalPath)
                    {
                        offlineProjects.Add(model.OnlineId);
                    }
                }

                allSettings.Frontend.OfflineProjectList = offlineProjects.ToArray();
                _savedSettingsHelper.SaveSettings();

                // Cleared only after saving, so the ids above are captured before the models go
                // away.
                _onlineModels.Clear();
            }
            else
            {
                var allSettings = _savedSettingsHelper.GetSettings();
                allSettings.Frontend.OfflineProjectList = null;
                _savedSettingsHelper.SaveSettings();
            }
        }

        /// <summary>
        /// Returns false without any request in offline server mode or when no access token is set.
        /// Otherwise it fetches the user's projects, then creates or updates one online model per
        /// remote project, then prunes models the server no longer lists. Cancellation is checked
        /// once, after the fetch, and surfaces as an OperationCanceledException.
        /// </summary>
        public async Task<bool> RefreshOnlineProjects(CancellationToken token)
        {
            if (_sceneSettings.Server.OfflineMode)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(ApiHelper.AccessToken))
            {
                SetStatusText("Fetching list of projects...");
                var remoteProjects = await _portalHelper.GetUserProjectsAndPublishes(PortalHelper.JobType.Standalone);
                token.ThrowIfCancellationRequested();

                // A null list means the fetch failed, and existing models are left as they were.
                if (remoteProjects == null)
                {
                    SetStatusText("Failed to fetch a list of projects from the server", true);
                    return false;
                }

                // Default arguments clear the status line.
                SetStatusText();
                var result = false;

                foreach (var newProject in remoteProjects)
                {
                    if (GetOrAddOnlineProject(newProject.Project.Id, out var onlineModel))
                    {
                        result = true;
                    }

                    onlineModel.IsOnline = true;
                    onlineModel.Name = newProject.Project.Name;
                    onlineModel.OnlineId = newProject.Project.Id;
                    onlineModel.OnlinePublishId = newProject.Publish?.id;
                    onlineModel.Author = newProject.Project.OrganizationName;
                    onlineModel.ShortCode = newProject.Project.ShortCode;
                    onlineModel.LastModifiedTime.Value = newProject.Project.LastModifiedDate;
                    onlineModel.IsAccesable = true;
                    // No folder on disk gives Download. A folder that fails IsSynced gives Update;
                    // for example, LocalPublishId a against OnlinePublishId b gives Update.
                    // Otherwise the status is None.
                    if (!onlineModel.HasValidLocalPath)
                    {
                        onlineModel.DownloadStatus.Value = ProjectModel.Status.Download;
                    }
                    else if (!onlineModel.IsSynced)
                    {
                        onlineModel.DownloadStatus.Value = ProjectModel.Status.Update;
                    }
                    else
                    {
                        onlineModel.DownloadStatus.Value = ProjectModel.Status.None;
                    }

                    onlineModel.AllPlatforms = new List<string>(newProject.Project.AllPlatforms);
                    onlineModel.CommonLanguages = new List<string>(newProject.Project.CommonLanguages);
                    // True when this build's publish platform appears among the project's
                    // platforms.
                    onlineModel.IsPlatformSupported = onlineModel.AllPlatforms.Contains(_sceneSettings.Project.PublishPlatform);
                }

                // Ids are collected first and removed afterwards, because a dictionary cannot be
                // changed while it is being enumerated.
                var projectsToRemove = new List<string>();

                foreach (var onlineModel in _onlineModels.Values)
                {
                    if (!remoteProjects.Any(p => p.Project.Id == onlineModel.OnlineId))
                    {
                        // A project that was never downloaded is dropped. A downloaded one stays
                        // listed so its local copy remains reachable, but it is flagged
                        // inaccessible.
                        if (string.IsNullOrEmpty(onlineModel.LocalPath))
                        {
                            projectsToRemove.Add(onlineModel.OnlineId);
                        }
                        else
                        {
                            onlineModel.IsAccesable = false;
                        }
                        result = true;
                    }
                }

                foreach (var onlineId in projectsToRemove)
                {
                    _onlineModels.Remove(onlineId);
                }

                return result;
            }
            return false;
        }

        /// <summary>
        /// Writes the model's path, name, ids and the manifest languages found on disk into the
        /// recent-projects list; the model itself is not changed.
        /// </summary>
        public void UpdateOnlineProject(ProjectModel projectModel)
        {
            var recentProject = new RecentProjectItem()
            {
                FullPath = projectModel.LocalPath,
                DisplayName = projectModel.Name,
                OnlineId = projectModel.OnlineId,
                PublishId = projectModel.LocalPublishId,
                CommonLanguages = _fileManifestCache.GetLanguagesFromExistingManifestsInDir(projectModel.LocalPath),
            };
            _recentProjectsHelper.AddToPublishedProjectsList(recentProject);
        }

        /// <summary>
        /// Registers a folder as a purely local project in both the recent-projects list and the
        /// local dictionary, then fills the model from that entry. Returns true only when a new
        /// local model was created; a second call for the same path updates the existing model.
        /// </summary>
        public bool AddLocalProject(string projectPath)
        {
            // The display name is the path relative to its parent folder; GetDirectoryName returns
            // null for a root path, and then the full path is used.
            var containingFolderPath = Path.GetDirectoryName(projectPath);
            string relativePath;
            if (containingFolderPath != null)
            {
                relativePath = PathUtil.GetRelativePath(projectPath, containingFolderPath);
            }
            else
            {
                relativePath = projectPath;
            }

            var recentProject = new RecentProjectItem()
            {
                FullPath = projectPath,
                DisplayName = relativePath,
                OnlineId = null,
                CommonLanguages = _fileManifestCache.GetLanguagesFromExistingManifestsInDir(projectPath),
            };
            _recentProjectsHelper.AddToPublishedProjectsList(recentProject);

            var result = GetOrAddLocalProject(projectPath, out var localModel);

            localModel.IsOnline = false;
            localModel.IsAccesable = true;
            localModel.IsPlatformSupported = true;
            localModel.Name = recentProject.DisplayName;
            localModel.OnlineId = recentProject.OnlineId;
            localModel.LocalPath = recentProject.FullPath;
            localModel.LocalPublishId = recentProject.PublishId;
            localModel.CommonLanguages.AddRange(recentProject.CommonLanguages);
            // Directory.GetLastWriteTime does not throw for a missing folder; it returns a fixed
            // default time instead.
            localModel.LastModifiedTime.Value = Directory.GetLastWriteTime(localModel.LocalPath);
            
            return result;
        }

        /// <summary>
        /// Builds the same kind of model as AddLocalProject but stores it nowhere and leaves the
        /// recent list alone, so lookups never find it and the caller owns it.
        /// </summary>
        public ProjectModel CreateTempLocalProject(string projectPath)
        {
            var containingFolderPath = Path.GetDirectoryName(projectPath);
            string relativePath;
            if (containingFolderPath != null)
            {
                relativePath = PathUtil.GetRelativePath(projectPath, containingFolderPath);
            }
            else
            {
                relativePath = projectPath;
            }

            var tempLocalModel = new ProjectModel(_fileManifestCache)
            {
                LocalPath = projectPath,
                IsOnline = false,
                IsAccesable = true,
                IsPlatformSupported = true,
                Name = relativePath,
                OnlineId = null,
                LocalPublishId = null
            };
            tempLocalModel.CommonLanguages.AddRange(_fileManifestCache.GetLanguagesFromExistingManifestsInDir(projectPath));
            tempLocalModel.LastModifiedTime.Value = Directory.GetLastWriteTime(tempLocalModel.LocalPath);

            return tempLocalModel;
        }

        /// <summary>
        /// Deletes a recent project's folder and forgets the project. Returns false when the path
        /// is not in the recent list or the entry could not be removed from it. The path must match
        /// FullPath exactly, with case-sensitive comparison.
        /// </summary>
        public bool RemoveLocalProject(string projectPath)
        {
            var recentProjectItems = _recentProjectsHelper.GetRecentFiles();
            var recentProject = recentProjectItems.Where(project => project.FullPath.Equals(projectPath)).FirstOrDefault();

            if (recentProject != null)
            {
                // The folder itself is removed only when everything beneath it was deleted; after
                // a partial failure the project is still unregistered below.
                if (Directory.Exists(projectPath) && DeleteFilesRecursive(projectPath))
                {
                    _fileSystemAccess.DeleteDirectory(projectPath);
                }

                // The online model survives without a local copy: it shows Download when the
                // server lists it and None otherwise.
                if (!string.IsNullOrEmpty(recentProject.OnlineId) && _onlineModels.TryGetValue(recentProject.OnlineId, out var onlineModel))
                {
                    onlineModel.LocalPath = null;
                    onlineModel.LocalPublishId = null;
                    if (onlineModel.IsOnline)
                    {
                        onlineModel.DownloadStatus.Value = ProjectModel.Status.Download;
                    }
                    else
                    {
                        onlineModel.DownloadStatus.Value = ProjectModel.Status.None;
                    }
                }

                // Only entries without an online id live in the local dictionary.
                if (string.IsNullOrEmpty(recentProject.OnlineId))
                {
                    _localModels.Remove(projectPath);
                }

                // The recent list is saved only when the entry was actually removed from it.
                if (recentProjectItems.Remove(recentProject))
                {
                    _recentProjectsHelper.Save(recentProjectItems);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds models from the recent-projects list. Entries without an online id go into the
        /// local dictionary, and the rest go into the online dictionary under their id. Existing
        /// models are updated in place, so references held by views stay valid. Returns true when
        /// any new model was created.
        /// </summary>
        public bool RefreshLocalProjects()
        {
            var result = false;
            var recentProjects = _recentProjectsHelper.GetRecentFiles();
            var offlineProjects = _savedSettingsHelper.GetSettings().Frontend.OfflineProjectList;

            foreach (var recentProject in recentProjects)
            {
                ProjectModel localModel = null;

                if (string.IsNullOrEmpty(recentProject.OnlineId))
                {
                    if (GetOrAddLocalProject(recentProject.FullPath, out localModel))
                    {
                        result = true;
                    }
                    
                    localModel.IsOnline = false;
                    localModel.IsAccesable = true;
                    localModel.LastModifiedTime.Value = Directory.GetLastWriteTime(recentProject.FullPath);
                }
                else
                {
                    if (GetOrAddOnlineProject(recentProject.OnlineId, out localModel))
                    {
                        result = true;
                    }

                    localModel.IsOnline = true;
                    // With the server offline, an online project is accessible only if
                    // SetOfflineMode(true) saved its id, and a missing list makes every online
                    // project inaccessible. Copying PublishId into OnlinePublishId also sets
                    // LocalPublishId below to the same value, so IsSynced then depends only on
                    // IsManifestValid.
                    if (_sceneSettings.Server.OfflineMode)
                    {
                        if (offlineProjects != null)
                        {
                            localModel.IsAccesable = offlineProjects.Contains(recentProject.OnlineId);
                        }
                        else
                        {
                            localModel.IsAccesable = false;
                        }
                            
                        localModel.OnlinePublishId = recentProject.PublishId;
                        localModel.LastModifiedTime.Value = Directory.GetLastWriteTime(recentProject.FullPath);
                    }
                }

                // Applied to both kinds of entry; IsPlatformSupported is set true for any project
                // already recorded locally.
                localModel.Name = recentProject.DisplayName;
                localModel.OnlineId = recentProject.OnlineId;
                localModel.LocalPath = recentProject.FullPath;
                localModel.LocalPublishId = recentProject.PublishId;
                localModel.CommonLanguages.AddRange(recentProject.CommonLanguages);
                localModel.IsPlatformSupported = true;
            }

            return result;
        }

        /// <summary>
        /// Returns true when a new model with only OnlineId set was created and stored; onlineId
        /// must not be null, because it is used as a dictionary key.
        /// </summary>
        private bool GetOrAddOnlineProject(string onlineId, out ProjectModel projectModel)
        {
            _onlineModels.TryGetValue(onlineId, out projectModel);
            if (projectModel == null)
            {
                projectModel = new ProjectModel(_fileManifestCache);
                projectModel.OnlineId = onlineId;
                _onlineModels.Add(onlineId, projectModel);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same pattern as GetOrAddOnlineProject but keyed by path, and the new model has only
        /// LocalPath set.
        /// </summary>
        private bool GetOrAddLocalProject(string path, out ProjectModel projectModel)
        {
            _localModels.TryGetValue(path, out projectModel);
            if (projectModel == null)
            {
                projectModel = new ProjectModel(_fileManifestCache);
                projectModel.LocalPath = path;
                _localModels.Add(path, projectModel);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes depth-first: each subfolder is emptied recursively and then removed, and then
        /// this folder's files are deleted. Returns false when anything beneath path failed. Only
        /// the first file failure in a folder is logged and shown, and none is shown if a subfolder
        /// already failed.
        /// </summary>
        private bool DeleteFilesRecursive(string path)
        {
            var result = true;
            foreach (var childFolder in Directory.EnumerateDirectories(path))
            {
                if (DeleteFilesRecursive(childFolder))
                {
                    _fileSystemAccess.DeleteDirectory(childFolder);
                }
                else
                {
                    result = false;
                }
            }

            foreach (var assetPath in Directory.EnumerateFiles(path))
            {
                var fileInfo = new FileInfo(assetPath);
                // Resetting the attributes to Normal clears read-only, so that flag does not block
                // the delete.
                fileInfo.Attributes = FileAttributes.Normal;
                try
                {
                    _fileSystemAccess.DeleteFile(assetPath);
                }
                catch (UnauthorizedAccessException)
                {
                    if (result)
                    {
                        Log.Error($"Failed to delete '{path}' - Unathorized access");
                        SetStatusText($"Failed to delete '{path}'", true);
                    }
                    result = false;
                }
                catch (Exception exc)
                {
                    if (result)
                    {
                        Log.Error($"Failed to delete '{path}' - {exc.Message ?? exc.GetType().FullName}");
                        SetStatusText($"Failed to delete '{path}'", true);
                    }
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Default arguments clear the status line; the third signal argument is always false here.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError, false));
        }

        /// <summary>
        /// One project as shown in the explorer, with its server identity and publish alongside its
        /// local folder and publish. IsSynced, IsManifestValid and HasValidLocalPath query the disk
        /// on each read.
        /// </summary>
        public class ProjectModel
        {
            public string Name;
            public string Author;
            public string OnlineId;
            public string ShortCode;
            public string OnlinePublishId;

            public string LocalPublishId;
            public string LocalPath;

            public bool IsOnline;
            public bool IsVisible;
            public bool IsAccesable;
            public bool IsPlatformSupported;

            private readonly FileManifestCache _fileManifestCache;

            /// <summary>
            /// True only when IsManifestValid holds and both publish ids are non-null and equal.
            /// </summary>
            public bool IsSynced
            {
                get
                {
                    if (!IsManifestValid)
                    {
                        return false;
                    }

                    if (LocalPublishId != null && OnlinePublishId != null && LocalPublishId == OnlinePublishId)
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// False for an empty path or a missing folder. For an existing folder, it is false
            /// when the cache finds no manifests or any manifest path contains filemanifest.xml,
            /// and true otherwise.
            /// </summary>
            public bool IsManifestValid
            {
                get
                {
                    if (string.IsNullOrEmpty(LocalPath))
                    {
                        return false;
                    }
                    if (Directory.Exists(LocalPath))
                    {
                        var fileManifests = _fileManifestCache.GetFullPathsOfFileManifestsInDir(LocalPath);
                        if (fileManifests.IsEmpty() || fileManifests.Any(path => path.Contains("filemanifest.xml")))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Checks only that the folder exists, not what it contains.
            /// </summary>
            public bool HasValidLocalPath
            {
                get
                {
                    if (string.IsNullOrEmpty(LocalPath))
                    {
                        return false;
                    }
                    return Directory.Exists(LocalPath);
                }
            }

            /// <summary>
            /// Reactive, so views can subscribe to changes in modified time, download status and
            /// selection.
            /// </summary>
            public readonly ReactiveProperty<DateTime> LastModifiedTime = new ReactiveProperty<DateTime>();
            public readonly ReactiveProperty<Status> DownloadStatus = new ReactiveProperty<Status>();
            public readonly ReactiveProperty<bool> IsSelected = new ReactiveProperty<bool>();

            public List<string> AllPlatforms = new List<string>();
            public List<string> CommonLanguages = new List<string>();

            public ProjectModel(FileManifestCache fileManifestCache)
            {
                _fileManifestCache = fileManifestCache;
            }

            /// <summary>
            /// Online models match by OnlineId and local ones by a non-empty LocalPath, and an
            /// online model never matches a local one. This does not override object.Equals, so
            /// list and dictionary lookups still compare references.
            /// </summary>
            public bool Equals(ProjectModel other)
            {
                if (other == null) { return false; }
                if (IsOnline && other.IsOnline)
                {
                    if (OnlineId == other.OnlineId)
                        return true;
                }
                else if (!IsOnline && !other.IsOnline)
                {
                    if (LocalPath == other.LocalPath && !string.IsNullOrEmpty(LocalPath))
                        return true;
                }

                return false;
            }

            public enum Status
            {
                None,
                Update,
                Download,
            }
        }
    }
}
