/*
 * Holds the shared file names and path templates used across the library. Path templates contain
 * bracketed variables such as [UnityProjectsDir], which callers expand through the context's Vars.
 * The project config paths below are the layers that ProjectSettingsLoader merges, and Defaults
 * supplies the values used when a setting is absent.
 */
using System.IO;

namespace ProjenyLib
{
    public class ProjenyConstants
    {
        public static readonly string ProjenyConfigFileName = "Projeny.yaml";
        public static readonly string ProjectConfigFileName = "ProjenyProject.yaml";
        public static readonly string ProjectUserConfigFileName = "ProjenyProjectCustom.yaml";
        public static readonly string PackageConfigFileName = "ProjenyPackage.yaml";
        public static readonly string PackageInstallFileName = "ProjenyInstall.yaml";

        public static readonly string AsmdefFileName = "ProjenyAsmdef.asmdef";
        public static readonly string SuiteVersionFileName = "SuiteVersion.txt";
        public static readonly string BuildVersionFileName = "BuildVersion.txt";
        public static readonly string BuildTimeUtcFileName = "BuildTimeUtc.txt";

        public static readonly string ProjenyPackageName = "Projeny";
        public static readonly string ProjenyGeneratedPackageName = "ProjenyGenerated";
        public static readonly string EditorPackageSuffix = "-editor";
        public static readonly string UnitTestsPackageSuffix = ".UnitTests";
        public static readonly string LatestVersionFileName = "LatestVersion.txt";

        public static string GetProjenyConfigPath()
        {
            // Used as [ConfigDir], which ProjenyContext sets from the folder of the resolved
            // Projeny.yaml.
            return "[ConfigDir]/" + ProjenyConfigFileName;
        }

        public static string GetProjectConfigPath_Local(string projectName)
        {
            // Matches the files that GetAllProjectNames treats as projects.
            return "[UnityProjectsDir]/" + projectName + ".yaml";
        }

        public static string GetProjectConfigPath_LocalUser(string projectName)
        {
            // The "-custom" suffix is the one GetAllProjectNames skips when listing projects.
            return "[UnityProjectsDir]/" + projectName + "-custom.yaml";
        }

        public static string GetProjectConfigPath_Global()
        {
            return "[UnityProjectsDir]/" + ProjectConfigFileName;
        }

        public static string GetProjectConfigPath_GlobalUser()
        {
            return "[UnityProjectsDir]/" + ProjectUserConfigFileName;
        }

        public static string GetProjectConfigPath_Flash(string projectName, Platforms platform)
        {
            // Built from the platform root by Path.Combine, unlike the bracketed templates that
            // are expanded later.
            return Path.Combine(ProjenyVars.GetProjectPlatformRoot(projectName, platform), ProjectConfigFileName);
        }

        public static string GetProjectUnityProjectSettingsPath()
        {
            // Note that we can't use 'Assets' here because those need to be included within the project
            return "[ProjectPlatformRoot]/ProjectSettings";
        }

        public static string GetProjectUnityPackagesPath()
        {
            // Note that we can't use 'Assets' here because those need to be included within the project
            return "[ProjectPlatformRoot]/Packages";
        }

        public static class Defaults
        {
            public static readonly BuildEngines BuildEngine = BuildEngines.DotNet;
            /// <summary>
            /// Turned into a one-item list when a project sets no SolutionProjects.
            /// </summary>
            public static readonly string SolutionProjects = "/.*";
            public static readonly string VersionTagPrefix = "";
        }
    }
}
