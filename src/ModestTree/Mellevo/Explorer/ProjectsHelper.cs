/*
 * Keeps the in-memory catalog of projects shown by the explorer. Online models are keyed by online
 * id and local-only models by folder path. Both are filled from the saved recent-projects list,
 * and the online set is also updated from the portal's project and publish listing, which sets
 * each model's download status. The refresh methods return true when a model was added or dropped,
 * and callers use that to redraw their views. Offline mode saves the ids of downloaded online
 * projects to settings and clears the online set. Removing a project deletes its folder and
 * updates the saved recent list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectsHelper : DisposableCollectorBase, IInitializable
    {
        readonly ProductSceneSettings _sceneSettings;
        readonly RecentProjectsHelper _recentProjectsHelper;
        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly FileManifestCache _fileManifestCache;
        readonly FileSystemAccess _fileSystemAccess;
        readonly PortalHelper _portalHelper;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Keyed by OnlineId; this also holds online projects that have been downloaded and so have
        /// a LocalPath.
        /// </summary>
        readonly Dictionary<string, ProjectModel> _onlineModels = new Dictionary<string, ProjectModel>();
        /// <summary>
        /// Keyed by folder path; only recent items without an OnlineId, and folders added through
        /// AddLocalProject, end up here.
        /// </summary>
        readonly Dictionary<string, ProjectModel> _localModels = new Dictionary<string, ProjectModel>();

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

        /// <summary>
        /// Fills the catalog from the recent list when Zenject initializes the object; the refresh
        /// result is not used here.
        /// </summary>
        public void Initialize()
        {
            RefreshLocalProjects();
        }

        public void Reset()
        {
            // Afterwards both lookups return null until a refresh rebuilds the models.
            _onlineModels.Clear();
            _localModels.Clear();
        }

        /// <summary>
        /// An online model with this LocalPath takes precedence over the local one. The online set
        /// is scanned in order and the first match wins. The result is null when neither set has
        /// the path.
        /// </summary>
        public ProjectModel GetProjectByPath(string localPath)
        {
            _localModels.TryGetValue(localPath, out ProjectModel project);

            foreach (ProjectModel onlineProject in _onlineModels.Values)
            {
                if (onlineProject.LocalPath == localPath)
                {
                    project = onlineProject;
                    break;
                }
            }

            return project;
        }

        public ProjectModel GetProjectById(string onlineId)
        {
            _onlineModels.TryGetValue(onlineId, out ProjectModel projectModel);
            return projectModel;
        }

        /// <summary>
        /// Returns a new list each call, online models first and then local ones.
        /// </summary>
        public List<ProjectModel> GetAllProjects()
        {
            List<ProjectModel> allProjects = new List<ProjectModel>();

            allProjects.AddRange(_onlineModels.Values);
            allProjects.AddRange(_localModels.Values);

            return allProjects;
        }

        /// <summary>
        /// Going offline saves the ids of online projects that are online, visible, accessible and
        /// present on disk, then drops every online model. For example, with three online models of
        /// which one has no folder, two ids are saved. Going online stores null instead, which
        /// RefreshLocalProjects in offline mode reads as every online recent project being
        /// inaccessible.
        /// </summary>
        public void SetOfflineMode(bool offline)
        {
            if (offline)
            {
                var settings = _savedSettingsHelper.GetSettings();
                List<string> onlineModels = new List<string>();

                foreach (ProjectModel project in _onlineModels.Values)
                {
                    if (project.IsOnline && project.IsVisible && project.IsAccesable && project.HasValidLocalPath)
                    {
                        onlineModels.Add(project.OnlineId);
                    }
                }

                settings.Frontend.OfflineProjectList = onlineModels.ToArray();
                _savedSettingsHelper.SaveSettings();
                _onlineModels.Clear();
            }
            else
            {
                _savedSettingsHelper.GetSettings().Frontend.OfflineProjectList = null;
                _savedSettingsHelper.SaveSettings();
            }
        }

        /// <summary>
        /// Returns false without touching any model in offline mode or when there is no access
        /// token. The token is checked only after the portal call returns, so cancellation surfaces
        /// as OperationCanceledException once the fetch has finished.
        /// </summary>
        public async Task<bool> RefreshOnlineProjects(CancellationToken token)
        {
            if (_sceneSettings.Server.OfflineMode)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(ApiHelper.AccessToken))
            {
                // Parse projects and publishes output from the portal
                PortalHelper.ProjectAndPublish[] projectsAndPublish = await _portalHelper.GetUserProjectsAndPublishes(PortalHelper.JobType.XplorerPublish);
                token.ThrowIfCancellationRequested();

                if (projectsAndPublish == null)
                {
                    _signalBus.Fire(new FrontendToastMessageSignal("Network Error", "Failed to fetch a list of projects from the server", ToastHandler.Types.Error));
                    return false;
                }

                // This becomes true only when a model is created here or a model vanishes from the
                // portal list; updating fields of existing models does not count.
                bool refreshed = false;
                foreach (PortalHelper.ProjectAndPublish projectAndPublish in projectsAndPublish)
                {
                    if (GetOrAddOnlineProject(projectAndPublish.Project.Id, out ProjectModel projectModel))
                    {
                        refreshed = true;
                    }

                    projectModel.IsOnline = true;
                    projectModel.Name = projectAndPublish.Project.Name;
                    projectModel.OnlineId = projectAndPublish.Project.Id;
                    // A project without a publish gets a null OnlinePublishId, which makes
                    // IsSynced false.
                    projectModel.OnlinePublishId = projectAndPublish.Publish?.id;

                    projectModel.Author = projectAndPublish.Project.OrganizationName;
                    projectModel.ShortCode = projectAndPublish.Project.ShortCode;
                    projectModel.LastModifiedTime.Value = projectAndPublish.Project.LastModifiedDate;
                    projectModel.IsAccesable = true;

                    // The status is Download when there is no folder on disk. It is Update when a
                    // folder exists but its manifests are invalid or its local publish id differs
                    // from the online one. It is None otherwise.
                    if (!projectModel.HasValidLocalPath)
                    {
                        projectModel.DownloadStatus.Value = ProjectModel.Status.Download;
                    }
                    else
                    {
                        if (!projectModel.IsSynced)
                        {
                            projectModel.DownloadStatus.Value = ProjectModel.Status.Update;
                        }
                        else
                        {
                            projectModel.DownloadStatus.Value = ProjectModel.Status.None;
                        }
                    }

                    // These collections replace any values RefreshLocalProjects copied from the
                    // recent list.
                    projectModel.AllPlatforms = new List<string>(projectAndPublish.Project.AllPlatforms);
                    projectModel.CommonLanguages = new HashSet<string>(projectAndPublish.Project.CommonLanguages);
                    projectModel.AllLanguages = new HashSet<string>(projectAndPublish.Project.AllLanguages);
                    // The platform check is exact membership of the scene's publish platform in
                    // the project's platform list.
                    projectModel.IsPlatformSupported = projectModel.AllPlatforms.Contains(_sceneSettings.Project.PublishPlatform);
                }

                // Ids are collected first because removing from the dictionary while enumerating
                // its Values throws. Missing projects with no folder are dropped, while downloaded
                // ones stay but are marked inaccessible.
                List<string> projectsToRemove = new List<string>();
                foreach (ProjectModel onlineModel in _onlineModels.Values)
                {
                    if (!projectsAndPublish.Any(p => p.Project.Id == onlineModel.OnlineId))
                    {
                        if (string.IsNullOrEmpty(onlineModel.LocalPath))
                        {
                            projectsToRemove.Add(onlineModel.OnlineId);
                        }
                        else
                        {
                            onlineModel.IsAccesable = false;
                        }

                        refreshed = true;
                    }
                }

                foreach (string projectId in projectsToRemove)
                {
                    _onlineModels.Remove(projectId);
                }

                return refreshed;
            }

            return false;
        }

        /// <summary>
        /// Writes the model's current state into the recent list, using LocalPublishId rather than
        /// OnlinePublishId; the model itself is not changed.
        /// </summary>
        public void UpdateOnlineProject(ProjectModel projectModel)
        {
            RecentProjectItem newItem = new RecentProjectItem
            {
                FullPath = projectModel.LocalPath,
                DisplayName = projectModel.Name,
                OnlineId = projectModel.OnlineId,
                PublishId = projectModel.LocalPublishId,
                CommonLanguages = projectModel.CommonLanguages.ToList(),
                AllLanguages = projectModel.AllLanguages.ToList()
            };

            _recentProjectsHelper.AddToPublishedProjectsList(newItem);
        }

        public bool AddLocalProject(string projectPath)
        {
            // Path.GetDirectoryName returns null for a root path, and in that case the full path
            // becomes the display name.
            var parent = Path.GetDirectoryName(projectPath);
            var filename = parent != null
                ? PathUtil.GetRelativePath(projectPath, parent)
                : projectPath;

            var newItem = new RecentProjectItem
            {
                FullPath = projectPath,
                DisplayName = filename,
                OnlineId = null,
                CommonLanguages = _fileManifestCache.GetDownloadedLanguagesFromManifestsInDir(projectPath)
            };

            _recentProjectsHelper.AddToPublishedProjectsList(newItem);

            // The result is true only when a new model is created. An existing model at this path
            // is updated instead, and its language set is added to rather than replaced.
            bool refreshed = GetOrAddLocalProject(projectPath, out ProjectModel projectModel);

            projectModel.IsOnline = false;
            projectModel.IsAccesable = true;
            projectModel.IsPlatformSupported = true;
            projectModel.Name = newItem.DisplayName;
            projectModel.OnlineId = newItem.OnlineId;
            projectModel.LocalPath = newItem.FullPath;
            projectModel.LocalPublishId = newItem.PublishId;
            projectModel.CommonLanguages.AddRange(newItem.CommonLanguages);
            projectModel.LastModifiedTime.Value = Directory.GetLastWriteTime(projectModel.LocalPath);

            if (newItem.AllLanguages != null)
            {
                projectModel.AllLanguages.AddRange(newItem.AllLanguages);
            }

            return refreshed;
        }

        /// <summary>
        /// The model is built like the one AddLocalProject makes, but it is stored in neither
        /// dictionary nor the recent list, so callers own it.
        /// </summary>
        public ProjectModel CreateTempLocalProject(string projectPath)
        {
            var parent = Path.GetDirectoryName(projectPath);
            var filename = parent != null
                ? PathUtil.GetRelativePath(projectPath, parent)
                : projectPath;

            ProjectModel projectModel = new ProjectModel(_fileManifestCache)
            {
                LocalPath = projectPath,
                IsOnline = false,
                IsAccesable = true,
                IsPlatformSupported = true,
                Name = filename,
                OnlineId = null,
                LocalPublishId = null
            };

            projectModel.CommonLanguages.AddRange(_fileManifestCache.GetDownloadedLanguagesFromManifestsInDir(projectPath));
            projectModel.LastModifiedTime.Value = Directory.GetLastWriteTime(projectModel.LocalPath);

            return projectModel;
        }

        public bool RemoveLocalProject(string projectPath)
        {
            var recentProjects = _recentProjectsHelper.GetRecentFiles();
            // The match is by exact, case-sensitive string equality with the stored path; when
            // nothing matches the method returns false and changes nothing.
            var projectToRemove = recentProjects.Where(project => project.FullPath.Equals(projectPath)).FirstOrDefault();

            if (projectToRemove != null)
            {
                // The folder is removed only when every file and subfolder under it was deleted;
                // after a partial failure the folder and the rest of its contents stay.
                if (Directory.Exists(projectPath) && DeleteFilesRecursive(projectPath))
                {
                    _fileSystemAccess.DeleteDirectory(projectPath);
                }

                // An online model survives removal but loses its local path and publish id. It
                // goes back to Download while the portal lists it, or to None otherwise.
                if (!string.IsNullOrEmpty(projectToRemove.OnlineId) && _onlineModels.TryGetValue(projectToRemove.OnlineId, out ProjectModel onlineModel))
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

                if (string.IsNullOrEmpty(projectToRemove.OnlineId))
                {
                    _localModels.Remove(projectPath);
                }

                // True is returned only when the entry was removed from the recent list and that
                // list was saved.
                if (recentProjects.Remove(projectToRemove))
                {
                    _recentProjectsHelper.Save(recentProjects);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs beside the projects menu: takes in the given local project folder (none when
        /// null), rescans the recent-projects list and redraws the controller's views when a
        /// model was added.
        /// </summary>
        public Task HandleLocalProjectsAsync(ProjectsController controller, string projectPath, CancellationToken token)
        {
            // This is the only cancellation point; everything after it runs synchronously and the
            // task is already complete when it is returned.
            token.ThrowIfCancellationRequested();

            // Because of the short-circuit, AddLocalProject runs only for a non-empty path.
            bool refreshed = !string.IsNullOrEmpty(projectPath) && AddLocalProject(projectPath);

            // RefreshLocalProjects always runs because it is evaluated first, and the views are
            // redrawn if either step created a model.
            if (RefreshLocalProjects() || refreshed)
            {
                controller.RefreshViews();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Items without an OnlineId become local models and the rest become online models. Models
        /// whose items are gone from the recent list are not removed here. The return value is true
        /// only when at least one model was created.
        /// </summary>
        public bool RefreshLocalProjects()
        {
            bool refreshed = false;
            List<RecentProjectItem> recentProjects = _recentProjectsHelper.GetRecentFiles();
            string[] offlineOnlineAssetIds = _savedSettingsHelper.GetSettings().Frontend.OfflineProjectList;

            foreach (RecentProjectItem recentProject in recentProjects)
            {
                ProjectModel projectModel = null;
                if (string.IsNullOrEmpty(recentProject.OnlineId))
                {
                    if (GetOrAddLocalProject(recentProject.FullPath, out projectModel))
                    {
                        refreshed = true;
                    }

                    // Local projects are always marked accessible and take their modified time
                    // from the folder on disk.
                    projectModel.IsOnline = false;
                    projectModel.IsAccesable = true;
                    projectModel.LastModifiedTime.Value = Directory.GetLastWriteTime(recentProject.FullPath);
                }
                else
                {
                    if (GetOrAddOnlineProject(recentProject.OnlineId, out projectModel))
                    {
                        refreshed = true;
                    }

                    projectModel.IsOnline = true;

                    // In offline mode accessibility follows the saved id list. For example, with
                    // the saved list holding X and recent online items X and Y, X is accessible
                    // and Y is not. When online, IsAccesable, OnlinePublishId and the modified
                    // time are left for RefreshOnlineProjects to set.
                    if (_sceneSettings.Server.OfflineMode)
                    {
                        if (offlineOnlineAssetIds != null)
                        {
                            projectModel.IsAccesable = offlineOnlineAssetIds.Contains(recentProject.OnlineId);
                        }
                        else
                        {
                            projectModel.IsAccesable = false;
                        }

                        projectModel.OnlinePublishId = recentProject.PublishId;
                        projectModel.LastModifiedTime.Value = Directory.GetLastWriteTime(recentProject.FullPath);
                    }
                }

                projectModel.Name = recentProject.DisplayName;
                projectModel.OnlineId = recentProject.OnlineId;
                projectModel.LocalPath = recentProject.FullPath;
                projectModel.LocalPublishId = recentProject.PublishId;
                // The language sets are replaced here, and a missing AllLanguages becomes an empty
                // set.
                projectModel.CommonLanguages = recentProject.CommonLanguages.ToHashSet();
                projectModel.AllLanguages = recentProject.AllLanguages?.ToHashSet() ?? new HashSet<string>();
                // This resets the platform flag of online models to true until the next online
                // refresh checks it again.
                projectModel.IsPlatformSupported = true;
            }
            return refreshed;
        }

        /// <summary>
        /// Returns true when a new model was created and stored; the new model has only its
        /// OnlineId set. Every caller then fills in the rest.
        /// </summary>
        bool GetOrAddOnlineProject(string onlineId, out ProjectModel projectModel)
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
        /// This works like GetOrAddOnlineProject but is keyed by folder path, and the new model has
        /// only LocalPath set.
        /// </summary>
        bool GetOrAddLocalProject(string path, out ProjectModel projectModel)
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
        /// Deletes depth-first, removing a subfolder only when all of its contents were deleted.
        /// Attributes are set to Normal first so read-only files can be deleted. That call is
        /// outside the try block, so an exception from it propagates. An error is logged and shown
        /// as a toast only while nothing in this folder has failed yet, so each folder level
        /// reports at most one failure. A failed subfolder suppresses reports for the files of its
        /// parent.
        /// </summary>
        bool DeleteFilesRecursive(string path)
        {
            bool allDeleted = true;
            foreach (string dir in Directory.EnumerateDirectories(path))
            {
                if (DeleteFilesRecursive(dir))
                    _fileSystemAccess.DeleteDirectory(dir);
                else
                    allDeleted = false;
            }

            foreach (string file in Directory.EnumerateFiles(path))
            {
                FileInfo fileInfo = new FileInfo(file);
                fileInfo.Attributes = FileAttributes.Normal;

                try
                {
                    _fileSystemAccess.DeleteFile(file);
                }
                catch (UnauthorizedAccessException)
                {
                    if (allDeleted)
                    {
                        Log.Error($"Failed to delete '{path}' - Unauthorized access");
                        // The toast names the folder being emptied, not the file that failed.
                        _signalBus.Fire(new FrontendToastMessageSignal("Unauthorized Access", $"Failed to delete '{path}'", ToastHandler.Types.Error));
                    }
                    allDeleted = false;
                }
                catch (Exception e)
                {
                    if (allDeleted)
                    {
                        Log.Error($"Failed to delete '{path}' - {e.Message ?? e.GetType().FullName}");
                        _signalBus.Fire(new FrontendToastMessageSignal("Internal Error", $"Failed to delete '{path}'", ToastHandler.Types.Error));
                    }

                    allDeleted = false;
                }
            }

            return allDeleted;
        }

        public class ProjectModel
        {
            /// <summary>
            /// None means up to date or nothing to do, Update means the local copy differs from the
            /// latest publish, and Download means there is no local copy yet.
            /// </summary>
            public enum Status
            {
                None,
                Update,
                Download
            }

            /// <summary>
            /// These three values are reactive so that subscribers can react when the refresh code
            /// changes them.
            /// </summary>
            public readonly ReactiveProperty<DateTime> LastModifiedTime = new ReactiveProperty<DateTime>();
            public readonly ReactiveProperty<Status> DownloadStatus = new ReactiveProperty<Status>();
            public readonly ReactiveProperty<bool> IsSelected = new ReactiveProperty<bool>();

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

            public List<string> AllPlatforms = new List<string>();
            public HashSet<string> CommonLanguages = new HashSet<string>();
            public HashSet<string> AllLanguages = new HashSet<string>();

            readonly FileManifestCache _fileManifestCache;

            /// <summary>
            /// True only when the local manifests are valid and both publish ids are non-null and
            /// equal; a project never published online is never synced.
            /// </summary>
            public bool IsSynced
            {
                get
                {
                    if (!IsManifestValid)
                    {
                        return false;
                    }

                    // Compare local vs online publish data
                    if (LocalPublishId != null && OnlinePublishId != null && LocalPublishId == OnlinePublishId)
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// False when there is no path or no folder, when the folder has no manifests, or when
            /// any manifest path contains "filemanifest.xml" (a case-sensitive substring test).
            /// True only otherwise.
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
                        var fileManifestInSource = _fileManifestCache.GetFullPathsOfFileManifestsInDir(LocalPath);

                        if (fileManifestInSource.IsEmpty() || fileManifestInSource.Any(path => path.Contains("filemanifest.xml")))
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
            /// This checks only that the folder exists, unlike IsManifestValid, which also inspects
            /// its manifests.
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

            public ProjectModel(FileManifestCache fileManifestCache)
            {
                _fileManifestCache = fileManifestCache;
            }

            /// <summary>
            /// Two online models match by OnlineId, so two null ids also count as equal. Two local
            /// models match by a non-empty identical path, and a mixed pair never matches. This
            /// does not override object.Equals, so dictionaries and List.Contains still compare by
            /// reference.
            /// </summary>
            public bool Equals(ProjectModel other)
            {
                if (other == null)
                {
                    return false;
                }

                if (IsOnline && other.IsOnline)
                {
                    if (OnlineId == other.OnlineId)
                    {
                        return true;
                    }
                }
                else if (!IsOnline && !other.IsOnline && LocalPath == other.LocalPath && !string.IsNullOrEmpty(LocalPath))
                {
                    return true;
                }

                return false;
            }
        }
    }
}
