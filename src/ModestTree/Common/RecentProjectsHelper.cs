/*
 * Keeps the list of recently used projects in the saved settings, with each entry stored as a JSON
 * string. GetRecentFiles decodes the entries, rebuilds each full path from its stored relative
 * path against PathUtil.UserStoragePath, and keeps only those whose directory exists.
 * AddToPublishedProjectsList puts a project at the front of that list. Save writes it back with
 * relative paths, so entries follow a change of storage root.
 */
using System.Collections.Generic;
using System.IO;
using ModestTree.Util;

namespace ModestTree.Common
{
    public class RecentProjectsHelper
    {
        public SavedSettingsHelper _savedSettingsHelper;

        public RecentProjectsHelper(SavedSettingsHelper savedSettingsHelper)
        {
            _savedSettingsHelper = savedSettingsHelper;
        }

        /// <summary>
        /// Marker used to cut an iOS absolute path down to the part below the Documents folder. For
        /// example, /old/root/Documents/Projects/A becomes Projects/A before it is joined to
        /// UserStoragePath.
        /// </summary>
        static readonly string IosProjectPathSplitName = "/Documents/";
        public List<RecentProjectItem> GetRecentFiles()
        {
            var settings = _savedSettingsHelper.GetSettings();
            var recentProjectList = new List<RecentProjectItem>();

            if (settings.Frontend.SavedProjectList != null && settings.Frontend.SavedProjectList.Length > 0)
            {
                foreach (var p in settings.Frontend.SavedProjectList)
                {
                    // An entry that fails to decode is logged and skipped, and the remaining
                    // entries still load.
                    try
                    {
                        var projectItem = JsonSerializerHelper.Deserialize<RecentProjectItem>(p);
                        if(projectItem.CommonLanguages == null)
                        {
                            projectItem.CommonLanguages = new List<string>();
                        }

                        // RelativePath wins when present. The iOS branch only rewrites absolute
                        // paths that lie outside the current UserStoragePath.
                        if(!string.IsNullOrEmpty(projectItem.RelativePath))
                        {
                            projectItem.FullPath = PathUtil.CombineAndNormalize(PathUtil.UserStoragePath, projectItem.RelativePath);
                        }
                        else if (UnityPlatformHelper.IsIos && !string.IsNullOrEmpty(projectItem.FullPath))
                        {
                            var fullPath = projectItem.FullPath;
                            if (!fullPath.StartsWith(PathUtil.UserStoragePath))
                            {
                                var modifiedShortPath = fullPath.Substring(fullPath.IndexOf(IosProjectPathSplitName) + IosProjectPathSplitName.Length); 
                                var fullContentPath = PathUtil.CombineAndNormalize(PathUtil.UserStoragePath, modifiedShortPath);
                                projectItem.FullPath = fullContentPath;
                            }
                            
                        }

                        recentProjectList.Add(projectItem);
                    }
                    catch (System.Exception e)
                    {
                        Log.Error("Failed to deserialize the saved project list: {0}", e.Message);
                    }
                }
            }

            var savedList = new List<RecentProjectItem>();
            // Entries whose folder is missing are dropped from the returned list but stay in the
            // settings until the next Save.
            foreach (var project in recentProjectList)
            {
                if (Directory.Exists(project.FullPath))
                {
                    savedList.Add(project);
                }
                else
                {
                    Log.Warn("Failed to find the saved directory at '{0}'", project.FullPath);
                }
            }

            return savedList;
        }

        public void AddToPublishedProjectsList(List<RecentProjectItem> projects)
        {
            foreach (var p in projects)
            {
                // Each item reloads, reorders and saves the whole list. So for input A then B, the
                // saved order starts B, A.
                AddToPublishedProjectsList(p);
            }
        }

        public void AddToPublishedProjectsList(RecentProjectItem newProject)
        {
            var filesList = GetRecentFiles();
            // Matching on FullPath removes any earlier entry for the same folder, so the project
            // appears once and moves to the front.
            filesList.RemoveAll(project => project.FullPath == newProject.FullPath);
            filesList.Insert(0, newProject);

            Save(filesList);
        }

        public void Save(List<RecentProjectItem> recentFiles)
        {
            var settings = _savedSettingsHelper.GetSettings();
            var savedSettings = new List<string>();

            foreach (var p in recentFiles)
            {
                // RelativePath is set on the result of GetCopy, not on p itself.
                var copyProject = p.GetCopy();
                if (!string.IsNullOrEmpty(p.FullPath))
                {
                    copyProject.RelativePath = PathUtil.GetRelativePath(p.FullPath, PathUtil.UserStoragePath);
                }
                savedSettings.Add(JsonSerializerHelper.Serialize(copyProject));
            }

            // Replaces the whole stored list before SaveSettings persists it.
            settings.Frontend.SavedProjectList = savedSettings.ToArray();
            _savedSettingsHelper.SaveSettings();
        }
    }
}
