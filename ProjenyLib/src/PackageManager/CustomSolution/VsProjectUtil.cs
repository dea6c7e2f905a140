/*
 * Creates project descriptions and collects a project's files by walking a folder tree. Standard
 * projects are named and placed from a folder variable. Package projects take their name, assembly
 * name and schema from the package, and the package's folder type decides editor or not. The walk
 * skips Projeny's own Plugins folders and exactly matching exclude dirs and keeps files by
 * extension. InferIsIgnored then judges whether the result holds anything worth building.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjenyLib.Util;

namespace ProjenyLib.PackageManager.CustomSolution
{
    internal static class VsProjectUtil
    {

        public static VsProjectInfo CreateStandardProjectInfo(IProjectContext pc, string projectName, string outputDir)
        {
            outputDir = pc.Vars.ExpandPath(outputDir);
            // For example, [PluginsDir] expanded to C:\Game\Assets\Plugins gives
            // C:\Game\Assets\Plugins\PluginsFolder.csproj.
            var outputPath = Path.Combine(outputDir, projectName + ".csproj");
            var projectGuid = VsProjectInfo.NewGuid();

            // No PackageSchema is set; the generator relies on that to tell standard projects
            // apart from package projects.
            var projInfo = new VsProjectInfo
            {
                ProjectGuid = projectGuid,
                OutputPath = outputPath,
                CsProjectName = projectName,
                ProjectType = ProjectTypes.Standard,
                AssemblyName = projectName
            };

            return projInfo;
        }

        public static VsProjectInfo CreateCustomProjectInfo(IPackageContext pc, 
            bool isUsingDirectFileReferences)
        {
            Assert.That(pc.HasPackageInfo);

            // Packages whose folder type is Editor become CustomEditor projects; all others become
            // Custom.
            bool isEditor = pc.PackageInfo.FolderType == FolderTypes.Editor;
            var projectGuid = VsProjectInfo.NewGuid();
            string packageRootDir = pc.Vars.ExpandPath("[ProjectPackageRoot]");
            string packageName = pc.PackageInfo.PackageName;
            // The csproj sits in the package root and is named after the package, which also
            // serves as the map key.
            var outputPath = Path.Combine(packageRootDir, packageName + ".csproj");
            ProjectTypes projectType = isEditor ? ProjectTypes.CustomEditor : ProjectTypes.Custom;

            var projInfo = new VsProjectInfo
            {
                ProjectGuid = projectGuid,
                OutputPath = outputPath,
                CsProjectName = packageName,
                ProjectType = projectType,
                AssemblyName = pc.PackageInfo.AssemblyName,
                PackageSchema = pc.PackageInfo,
            };

            return projInfo;
        }
        
        public static List<string> CollectCsFilesInDirectory(string dirPath, IEnumerable<string> excludeDirs, bool isForEditor, bool includeYaml)
        {
            var filesInProject = new List<string>();
            AddCsFilesInDirectory(filesInProject, dirPath, excludeDirs, isForEditor, includeYaml);
            return filesInProject;
        }
        
        private static void AddCsFilesInDirectory(List<string> filesInProject, string dirPath, IEnumerable<string> excludeDirs, bool isForEditor, bool includeYaml)
        {
            // A missing folder adds nothing instead of throwing.
            if (!Directory.Exists(dirPath))
            {
                return;
            }

            excludeDirs = excludeDirs ?? Enumerable.Empty<string>();
            {
                // Exact string match only, so an exclude path stops the walk only if it is written
                // exactly as Directory.GetDirectories returns it.
                var shouldExcludeDir = excludeDirs.Contains(dirPath);
                if (shouldExcludeDir)
                {
                    return;
                }
            }

            foreach (var ec in excludeDirs)
            {
                var isSubDir = PathUtil.IsSubPath(ec, dirPath);
                // Asserts that IsSubPath(excludeDir, current) is false for every exclude dir once
                // the exact-match check has let this folder through.
                Assert.That(!isSubDir);
            }

            // Files in this folder are added first, then each subfolder is walked recursively, so
            // results come out grouped folder by folder.
            var localFiles = Directory.GetFiles(dirPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var item in localFiles)
            {
                var shouldIgnore = ShouldIgnoreCsProjFile(item);
                if (shouldIgnore)
                {
                    continue;
                }
                var canAdd = CanAddCsFile(item, includeYaml);
                if (canAdd)
                {
                    filesInProject.Add(item);
                }
            }

            var dirs = Directory.GetDirectories(dirPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var item in dirs)
            {
                // Projeny's own package folders under Assets\Plugins are never entered.
                var shouldIgnore = ShouldIgnoreCsProjFile(item);
                if (!shouldIgnore)
                {
                    AddCsFilesInDirectory(filesInProject, item, excludeDirs, isForEditor, includeYaml);
                }
            }
        }
        
        private static bool IsProjenyPath(string queryPath)
        {
            // Matches only backslash-separated paths that contain, or end with, Assets\Plugins\
            // followed by either Projeny folder name.
            if (queryPath.Contains("Assets\\Plugins\\" + ProjenyConstants.ProjenyGeneratedPackageName + "\\")
                || queryPath.EndsWith("Assets\\Plugins\\" + ProjenyConstants.ProjenyGeneratedPackageName))
            {
                return true;
            }
            if (queryPath.Contains("Assets\\Plugins\\" + ProjenyConstants.ProjenyPackageName + "\\")
                || queryPath.EndsWith("Assets\\Plugins\\" + ProjenyConstants.ProjenyPackageName))
            {
                return true;
            }

            return false;
        }

        private static bool ShouldIgnoreCsProjFile(string path)
        {
            if (IsProjenyPath(path)) 
            {
                return true;
            }

            return false;
        }

        private static bool CanAddCsFile(string filePath, bool includeYaml)
        {
            // Extension checks are case-sensitive, so Foo.CS is not added.
            if (filePath.EndsWith(".cs"))
            {
                return true;
            }

            if (filePath.EndsWith(".txt"))
            {
                return true;
            }

            if (filePath.EndsWith(".config"))
            {
                return true;
            }

            if (filePath.EndsWith(".xaml"))
            {
                return true;
            }
            // .yaml files count only when the caller asks for them.
            if (filePath.EndsWith(".yaml") & includeYaml)
            {
                return true;
            }

            return false;
        }

        public static bool InferIsIgnored(List<string> filesInProject)
        {
            if (filesInProject == null)
            {
                throw new System.ArgumentNullException(nameof(filesInProject));
            }

            var allFiles = filesInProject.ToList();

            {
                var hasFiles = allFiles.Count > 0;
                if (!hasFiles)
                {
                    return true;
                }
            }

            {
                // If the only file is the package config file, the folder holds no code and the
                // project is treated as ignored.
                if (allFiles.Count == 1)
                {
                    var firstFileName = Path.GetFileName(allFiles[0]);
                    if (firstFileName == ProjenyConstants.PackageConfigFileName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
