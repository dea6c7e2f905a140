/*
 * Creates the on-disk setup for a new flash project. It first refuses to continue if the project
 * root, the local project config or the platform folder already exists. It can then copy a Unity
 * ProjectSettings folder and a packages folder into the project, writes the project settings as
 * YAML to the flash config path, and rebuilds package junctions. ResolveSourcePath turns a package
 * name or directory into a source folder, and ValidateSpecialUnityPackage checks each source and
 * destination before CopySpecialUnityPackage copies it.
 */
using System.Linq;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;

namespace ProjenyLib.FlashProjects
{
    /// <summary>
    /// Methods/Logic for creating a new project.
    /// </summary>
    internal static class CreateProjectImplementation
    {
        /// <summary>
        /// ProjectName and Platform from the context fix every path expanded below. The first
        /// conflict found throws ProjenyException, before anything is copied or written.
        /// </summary>
        public static void CreateFlashProject(IProjectContext context, ProjectSettings_Yaml projectConfig, string copyUnityProjectSettings, string copyUnityPackages)
        {
            using (context.Log.Heading("Initializing flash project '" + context.ProjectName + "'"))
            {
                // Shared prefix for the three existence-check errors; the Unity copy errors build
                // their own messages.
                string modProblemStr = "Cannot initialize flash project '" + context.ProjectName + "'";

                // First make sure project does not already exist
                string projectRootDir = context.Vars.ExpandPath("[ProjectRoot]", null);
                // The project root, the local config file and the platform folder are checked
                // separately, and any one of them means the name is already taken.
                if (context.Sys.DirectoryExists(projectRootDir))
                {
                    throw new ProjenyException(modProblemStr + ": Found existing project at '" + projectRootDir + "'");
                }
                string projectConfigPath = ProjenyConstants.GetProjectConfigPath_Local(context.ProjectName);
                if (context.Sys.FileExists(projectConfigPath))
                {
                    throw new ProjenyException(modProblemStr + ": Found existing project at '" + projectConfigPath + "'");
                }

                string targetProjectDir = context.Vars.ExpandPath("[ProjectPlatformRoot]", null);
                if (context.Sys.DirectoryExists(targetProjectDir))
                {
                    throw new ProjenyException(modProblemStr + ": Project folder already exists at '" + targetProjectDir + "'.");
                }

                // If this is a custom vs solution, make sure we aren't using unity project settings.
                if (projectConfig.CreateCustomVsSolution == true)
                {
                    // Comparing with true sends a null CreateCustomVsSolution to the Unity branch.
                    // A custom solution has no Unity project, so either copy option is an error
                    // here.
                    if (!string.IsNullOrEmpty(copyUnityProjectSettings))
                    {
                        throw new ProjenyException("Cannot specify 'CopyUnityProjectSettings' for non-Unity flash projects.");
                    }
                    if (!string.IsNullOrEmpty(copyUnityPackages))
                    {
                        throw new ProjenyException("Cannot specify 'CopyUnityPackages' for non-Unity flash projects.");
                    }
                }
                else
                {
                    // Resolved once up front so the settings branch can validate it and the
                    // packages branch can reuse it. A bad package name or path throws here, before
                    // any copy.
                    string packagesSourcePath = string.IsNullOrEmpty(copyUnityPackages) ? null : ResolveSourcePath(context, copyUnityPackages);

                    // Handle CopyUnityProjectSettings or ProjectSettings folder
                    if (!string.IsNullOrEmpty(copyUnityProjectSettings))
                    {
                        string sourcePath = ResolveSourcePath(context, copyUnityProjectSettings);
                        string outputPath = ProjenyConstants.GetProjectUnityProjectSettingsPath();
                        // When both copies are requested, the packages source and destination are
                        // checked before ProjectSettings is copied. A packages problem therefore
                        // throws before the settings folder is written rather than after it.
                        if (packagesSourcePath != null)
                        {
                            ValidateSpecialUnityPackage(context, packagesSourcePath, ProjenyConstants.GetProjectUnityPackagesPath(), FolderTypes.UnityPackages);
                        }
                        CopySpecialUnityPackage(context, sourcePath, outputPath, FolderTypes.ProjectSettings);
                    }

                    // Handle CopyUnityPackages or UnityPackages folder
                    if (!string.IsNullOrEmpty(copyUnityPackages))
                    {
                        // Never null here: copyUnityPackages is non-empty, so packagesSourcePath
                        // was resolved above.
                        string sourcePath = packagesSourcePath;
                        string outputPath = ProjenyConstants.GetProjectUnityPackagesPath();
                        CopySpecialUnityPackage(context, sourcePath, outputPath, FolderTypes.UnityPackages);
                    }
                }

                // The config is written to the flash config path for this project and platform,
                // after its parent folder is created.
                string outputFilePath = context.Vars.ExpandPath(ProjenyConstants.GetProjectConfigPath_Flash(context.ProjectName, context.Platform), null);

                // Create local file structure
                context.Sys.CreateParentDirectory(outputFilePath);

                // Create and save configuration
                YamlSerializer.SerializeFile<ProjectSettings_Yaml>(outputFilePath, projectConfig);
                context.Log.Info("Saved project config for '" + context.ProjectName + "' at '" + outputFilePath + "'");

                // Create Package Junctions
                PackageManager.PackageManager.UpdateProjectJunctions(context);
            }
        }

        /// <summary>
        /// Looks for a package named 'copySource' first, then checks to see if it is a relative path.
        /// </summary>
        private static string ResolveSourcePath(IProjectContext context, string copySource)
        {
            // Returns an empty string for empty input; the callers here only pass non-empty
            // strings.
            if (string.IsNullOrEmpty(copySource))
            {
                return string.Empty;
            }
            // A string that passes NameUtil.IsValid is always treated as a package name, even if a
            // directory of that name exists. Only other strings are tried as paths.
            if (NameUtil.IsValid(copySource))
            {
                return PackageSettingsLoader.ResolvePackageRoot(context, copySource);
            }
            // Variables in the path are expanded before the directory check. A missing directory
            // throws instead of returning null.
            string localPath = context.Vars.ExpandPath(copySource);
            if (context.Sys.DirectoryExists(localPath))
            {
                return localPath;
            }

            throw new ProjenyException("Cannot resolve '" + copySource + "' as package name or directory path.");
        }

        /// <summary>
        /// Validation always precedes the copy, so a copy never starts from a missing source or
        /// over an existing destination.
        /// </summary>
        private static void CopySpecialUnityPackage(IProjectContext context, string sourcePath, string outputPath, FolderTypes folderType)
        {
            ValidateSpecialUnityPackage(context, sourcePath, outputPath, folderType);
            context.Sys.CopyDirectory(sourcePath, outputPath);
            context.Log.Info(string.Format("Copied {0} from '{1}'.", folderType, sourcePath));
        }

        private static void ValidateSpecialUnityPackage(IProjectContext context, string sourcePath, string outputPath, FolderTypes folderType)
        {
            // folderType prints as its enum name, for example "Cannot copy UnityPackages".
            string problemStr = string.Format("Cannot copy {0}", folderType);
            if (!context.Sys.DirectoryExists(sourcePath))
            {
                throw new ProjenyException(problemStr + ": Source directory not found at '" + sourcePath + "'");
            }
            if (context.Sys.DirectoryExists(outputPath))
            {
                throw new ProjenyException(problemStr + ": Output directory already exists at '" + outputPath + "'");
            }
        }

    }
}
