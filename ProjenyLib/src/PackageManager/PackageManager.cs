/*
 * Public extension-method facade over the package manager, so callers write
 * context.CreateProject(...) or pc.UpdateProjectJunctions(). Most methods forward the context to
 * an internal implementation class. The rest are small commands built on the context: picking an
 * IDE to open the generated solution, opening the project folder, opening config files in an
 * editor, clearing generated or bin files for one or all platforms, and printing build numbers,
 * versions, project lists, dependency trees and the projects that use a package. Methods that span
 * every project build a new ProjectContext for each project and platform pair.
 */
using System.Linq;
using ProjenyLib.PackageManager;
using System.Collections.Generic;
using System.IO;
using ProjenyLib.BuildManager;
using ProjenyLib.Util;

namespace ProjenyLib.PackageManager
{
    /// <summary>
    /// Extension methods only; nothing is stored between calls.
    /// </summary>
    public static class PackageManager
    {
        /// <summary>
        /// Existence checks and all disk changes happen in CreateProjectImplementation.
        /// </summary>
        public static void CreateProject(this IProjectContext pc, string copySettingsFromProject)
        {
            CreateProjectImplementation.CreateProject(pc, copySettingsFromProject);
        }

        public static void DeleteProject(this IProjectContext pc)
        {
            CreateProjectImplementation.DeleteProject(pc);
        }

        public static void CreatePackage(this IProjenyContext pc, string packageName)
        {
            CreateProjectImplementation.CreatePackage(pc, packageName);
        }

        public static void DeletePackage(this IProjenyContext pc, string packageName)
        {
            CreateProjectImplementation.DeletePackage(pc, packageName);
        }

        // This needs to be called before the other Update* ones in this class
        public static void CheckProjectInitialized(this IProjectContext pc)
        {
            UpdateProjectJunctionsImplementation.CheckProjectInitialized(pc);
        }

        public static void UpdateProjectJunctions(this IProjectContext pc)
        {
            UpdateProjectJunctionsImplementation.UpdateProjectJunctions(pc);
        }

        public static void RemoveProjectJunctions(this IProjectContext pc)
        {
            UpdateProjectJunctionsImplementation.RemoveProjectJunctions(pc);
        }

        /// <summary>
        /// Visits every project for every platform; for example, 3 projects and 2 platforms give 6
        /// removals, each through a new ProjectContext.
        /// </summary>
        public static void RemoveAllProjectJunctions(this IProjenyContext context)
        {
            foreach (var projectName in context.GetAllProjectNames())
            {
                foreach (var platform in PlatformsUtil.GetAllPlatforms())
                {
                    RemoveProjectJunctions(new ProjectContext(context, projectName, platform));
                }
            }
        }

        public static void UpdateCustomSolution(this IProjectContext pc)
        {
            UpdateCustomSolutionImplementation.UpdateCustomSolution(pc);
        }

        public static void BuildCustomSolution(this IProjectContext pc, bool isRelease)
        {
            BuildCustomSolutionImplementation.BuildCustomSolution(pc, isRelease);
        }

        /// <summary>
        /// Chooses the IDE from the PreferIde variable. The value 'visualstudio' or 'rider',
        /// compared in lower case, tries only that IDE; when the variable is missing, both are
        /// tried in that order after a warning. Any other value skips both and ends in the final
        /// throw.
        /// </summary>
        public static void OpenCustomSolution(this IProjectContext pc)
        {
            var preferIdeVarName = "PreferIde";
            var useVarName = pc.Vars.ContainsKey(preferIdeVarName);
            string idePreference = null;
            if (useVarName)
            {
                var value = pc.Vars.Expand($"[{preferIdeVarName}]");
                // Lowercased so values such as 'Rider' or 'RIDER' match the literals below.
                idePreference = value.ToLower();
            }
            else
            {
                pc.Log.Warn($"Key '{preferIdeVarName}' not set in the " + ProjenyConstants.ProjenyConfigFileName
                    + ". Will try to find the first usable IDE.");
            }

            if (idePreference == null || idePreference == "visualstudio")
            {
                // A true result ends the method; false falls through to the next option.
                if (VisualStudioProxy.OpenVisualStudioSolution(pc))
                    return;
            }

            if (idePreference == null || idePreference == "rider")
            {
                if (JetbrainsRiderProxy.OpenRiderSolution(pc))
                    return;
            }

            // Reached when the preferred IDE could not open the solution, when both failed, or
            // when PreferIde held an unknown value.
            Assert.Throw($"OpenCustomSolution failed, tried all options but none were successful.");
        }

        public static void OpenUnity(this IProjectContext pc, string customArgs)
        {
            UnityProxy.OpenUnity(pc, customArgs);
        }

        public static void OpenProjectDirectory(this IProjectContext pc)
        {
            // The platform-specific project folder, which must already exist.
            string args = pc.Vars.ExpandPath("[ProjectPlatformRoot]");

            if (!pc.Sys.DirectoryExists(args))
            {
                pc.Log.Error($"Cannot open '{args}': Directory does not exist.");
                return;
            }

            // Use start so that it uses default explorer
            args = "start file://" + args;

            pc.Sys.ExecuteAndWait(args);
        }

        /// <summary>
        /// packageFolders defaults to null and is passed on unchanged to PackageSettingsLoader.
        /// </summary>
        public static string ResolvePackageRoot(
            this IProjenyContext context, string packageName,
            IEnumerable<string> packageFolders = null)
        {
            return PackageSettingsLoader.ResolvePackageRoot(context, packageName, packageFolders);
        }

        public static void EditPackageYaml(this IProjenyContext context, string packageName)
        {
            // Resolved through the loader, so the package may sit in any folder it searches.
            var packageRoot = context.ResolvePackageRoot(packageName);
            var packageYamlPath = Path.Combine(packageRoot, ProjenyConstants.PackageConfigFileName);
            context.Sys.EditTextFile(packageYamlPath);
        }

        public static void EditProjectYaml(this IProjectContext pc)
        {
            // path does not need to be assembled, but variables in it do.
            var projectYamlPath = pc.Vars.Expand(ProjenyConstants.GetProjectConfigPath_Local(pc.ProjectName));
            pc.Sys.EditTextFile(projectYamlPath);
        }

        /// <summary>
        /// With allPlatforms, clears this project's bin files for every platform; otherwise only
        /// for the context's own platform.
        /// </summary>
        public static void ClearProjectBinFiles(this IProjectContext context, bool allPlatforms = false)
        {
            if (allPlatforms)
            {
                var projectName = context.ProjectName;
                foreach (var platform in PlatformsUtil.GetAllPlatforms())
                {
                    ClearProjectGeneratedFilesImplementation.ClearProjectBinFiles(context, projectName, platform);
                }
            }
            else
            {
                var projectName = context.ProjectName;
                var platform = context.Platform;
                ClearProjectGeneratedFilesImplementation.ClearProjectBinFiles(context, projectName, platform);
            }
        }

        /// <summary>
        /// Same platform choice as ClearProjectBinFiles; DeleteProject passes true so no platform's
        /// generated files are left behind.
        /// </summary>
        public static void ClearProjectGeneratedFiles(this IProjectContext context, bool allPlatforms = false)
        {
            if (allPlatforms)
            {
                var projectName = context.ProjectName;
                foreach (var platform in PlatformsUtil.GetAllPlatforms())
                {
                    ClearProjectGeneratedFilesImplementation.ClearProjectGeneratedFiles(context, projectName, platform);
                }
            }
            else
            {
                var projectName = context.ProjectName;
                var platform = context.Platform;
                ClearProjectGeneratedFilesImplementation.ClearProjectGeneratedFiles(context, projectName, platform);
            }
        }

        /// <summary>
        /// Covers every project and every platform, independent of any current project.
        /// </summary>
        public static void ClearAllProjectGeneratedFiles(this IProjenyContext context)
        {
            foreach (var projectName in context.GetAllProjectNames())
            {
                foreach (var platform in PlatformsUtil.GetAllPlatforms())
                {
                    ClearProjectGeneratedFilesImplementation.ClearProjectGeneratedFiles(context, projectName, platform);
                }
            }
        }

        public static void ListBuildNumbers(this IProjenyContext context)
        {
            var branch = context.Git.GetBranchName();

            // The null entry comes first, so the tag with no prefix is printed before the
            // configured prefixes.
            var prefixes = new List<string>();
            prefixes.Add(null); // default
            prefixes.AddRange(context.Config.EnumerateVersionTagPrefixes());

            foreach (var prefix in prefixes)
            {
                // Only the tag is printed; the second out value is discarded.
                context.Git.GetLastVersionTag(prefix,
                                              out string tag, out string _);
                context.Log.Trace(tag);
            }
        }

        public static void PrintVersion(
            this IProjenyContext context, string branch, string productBuildId)
        {
            var version = context.GetLongVersion(branch, productBuildId);
            context.Log.Trace(version);
        }

        public static void ListAllProjects(this IProjenyContext context)
        {
            // The sorted query is lazy, so Count() and the loop below each enumerate the project
            // names.
            var projects = context.GetAllProjectNames().OrderBy(x => x);

            context.Log.Trace($"Found {projects.Count()} Projects:");
            foreach (var project in projects)
            {
                var alias = context.Config.FindAliasFromProjectName(project);
                var defaultProjectName = context.Config.DefaultProjectName;

                // Example output: '    Foo (f) (default)' for project Foo with alias f that is
                // also the default project.
                var message = "    " + project;

                if (!string.IsNullOrEmpty(alias))
                {
                    message += $" ({alias})";
                }

                if (project == defaultProjectName)
                {
                    message += " (default)";
                }

                context.Log.Trace(message);
            }
        }

        public static void PrintDependencyTree(this IProjectContext context)
        {
            string text = ProjenyLib.PrintDependencyTree.GetText(context.ProjectSchema);
            context.Log.Trace(text);
        }

        /// <summary>
        /// Searches only the projects and platforms listed in the build settings. Each pair becomes
        /// a ProjectContext and matches when its schema's package map has this name as a key. Pairs
        /// whose context or schema throws are skipped without a message, so the printed count
        /// covers only projects that loaded.
        /// </summary>
        public static void ListDependentProjects(this IProjenyContext context, string packageName)
        {
            var foundProjects = new List<string>();

            using (context.Log.Heading("Searching for projects"))
            {
                var projectBuildSchemes = context.Config.BuildSettings.GetAllProjectBuildSettings();
                foreach (var projectBuildSettings in projectBuildSchemes)
                {
                    var projectName = projectBuildSettings.ProjectName;
                    foreach (var platform in projectBuildSettings.PlatformsToBuild)
                    {
                        // Ignore anything that fails to create
                        try
                        {
                            var projectContext = new ProjectContext(context, projectName, platform);

                            if (projectContext.ProjectSchema.Packages.ContainsKey(packageName))
                            {
                                // Each entry reads 'project - platform folder name - build id', so
                                // a project built for two platforms is listed twice.
                                foundProjects.Add(
                                    $"{projectName} - {platform.GetPlatformDirName()} - {projectBuildSettings.BuildId}");
                            }
                        }
                        catch
                        {
                            // ignore any unknown or broken projects
                        }
                    }
                }
            }

            context.Log.Trace($"\n\nFound {foundProjects.Count} projects that depend on package '{packageName}'");
            context.Log.Trace("Note: Only searched projects defined in BuildSettings in Projeny.yaml");
            foreach (var project in foundProjects)
            {
                context.Log.Trace($"   {project}");
            }
        }

        public static void CreateUnitTestPackage(this IProjenyContext context, string testPackageName, string sourceProjectOrPackage)
        {
            UnitTests.CreateUnitTestPackage(context, testPackageName, sourceProjectOrPackage);
        }

        public static void CreateUnitTestProject(this IProjenyContext context, string testProjectName, string sourceProjectOrPackage)
        {
            UnitTests.CreateUnitTestProject(context, testProjectName, sourceProjectOrPackage);
        }

        public static void OpenUnitTests(this IProjenyContext context, string sourceProjectOrPackage)
        {
            UnitTests.OpenUnitTestProject(context, sourceProjectOrPackage);
        }

        public static void UpdatePlayerApis(this IProjectContext context)
        {
            UpdatePlayerApisImplementation.UpdatePlayerApis(context);
        }

        public static void ClearPlayerApis(this IProjenyContext context)
        {
            UpdatePlayerApisImplementation.ClearPlayerApis(context);
        }
        public static void BuildPlayerApis(this IProjenyContext context)
        {
            UpdatePlayerApisImplementation.BuildPlayerApis(context);
        }

        /// <summary>
        /// Flagged as a post-build event and passes isPostBuildEvent: true, unlike BuildPlayerApis.
        /// </summary>
        [PostBuildEvent]
        public static void BuildPlayerApisOnly(this IProjenyContext context)
        {
            UpdatePlayerApisImplementation.BuildPlayerApisOnly(context, isPostBuildEvent: true);
        }

        public static void BuildPlayerApiDocs(this IProjenyContext context)
        {
            UpdatePlayerApisImplementation.BuildPlayerApiDocs(context);
        }

        public static void BuildPlayerApiWebsite(this IProjenyContext context)
        {
            UpdatePlayerApisImplementation.BuildPlayerApiWebsite(context);
        }
    }
}
