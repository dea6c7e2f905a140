/*
 * Keeps one active flash project in static fields and supplies the command-line parsing that fills
 * a FlashProjectSettings. InitializeFlashProject rejects a second initialization or an existing
 * platform folder, resolves project and build settings, and hands the project settings to
 * CreateProjectImplementation. Only after that does it record both settings as active, and the
 * Has/Get methods read that state back with optional name or id checks. FlashProjectArgs builds
 * ArgHandlers by reflection over property names, creating settings objects only when a flash
 * argument is applied. LoadCopyProjectSettings reads an existing project's local YAML config by
 * name or alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.PackageManager;
using ProjenyLib.Util;

namespace ProjenyLib.FlashProjects
{
    /// <summary>
    /// A FlashProject is an easy to create project configuration that is stored locally in the user's context.
    /// It is stored so that it can be easily found by either command line or a GUI tool.
    /// 
    /// </summary>
    internal static class FlashProject
    {
        // Note: Currently only one flash project is supported at a time.
        private static ProjectSettings_Yaml _activeProjectSettings;
        /// <summary>
        /// Set together with the project settings at the end of InitializeFlashProject and never
        /// cleared in this class, so the first successful initialization holds for the rest of the
        /// process.
        /// </summary>
        private static ProjectBuildSettings_Yaml _activeBuildSettings;

        /// <summary>
        /// The settings are stored only after CreateFlashProject returns. If it throws,
        /// HasProjectSettings stays false and initialization can be tried again.
        /// </summary>
        public static void InitializeFlashProject(IProjenyContext context, string projectName, Platforms platform, FlashProjectSettings flashSettings)
        {
            if (HasProjectSettings() == true)
            {
                throw new System.InvalidOperationException("Flash Project already initialized.");
            }
            // The platform root is expanded and checked here so that the error names the project
            // before any settings are resolved.
            string projectPlatformRoot = ProjenyVars.GetProjectPlatformRoot(projectName,platform);
            projectPlatformRoot = context.Vars.ExpandPath(projectPlatformRoot);
            if (context.Sys.DirectoryExists(projectPlatformRoot))
            {
                throw new ProjenyException("Cannot create flash project.  A project named '" + projectName + "' already exists at '" + projectPlatformRoot + "'.");
            }

            // 2. Create project configuration
            ProjectSettings_Yaml projectSettings = flashSettings.ResolveProjectSettings(context,projectName, platform);
            // Build settings are not passed to CreateFlashProject; they are kept in memory only,
            // for GetProjectBuildSettings.
            ProjectBuildSettings_Yaml buildSettings = flashSettings.ResolveProjectBuildSettings(context, projectName, platform);

            // 2. Create project ...
            IProjectContext pc = new ProjectContext(context, projectName, platform);
            CreateProjectImplementation.CreateFlashProject(pc, projectSettings, flashSettings.CopyUnityProjectSettings, flashSettings.CopyUnityPackages);
            _activeProjectSettings = projectSettings;
            _activeBuildSettings = buildSettings;
        }

        /// <param name="expectedProjectName">If omitted, then this function simply returns true if we have project settings.  If specified, then it matches both the project settings and an exact name match.</param>
        public static bool HasProjectSettings(string expectedProjectName = null)
        {
            // A null or empty expectedProjectName matches any active project. Otherwise the match
            // uses string ==, so it is exact and case-sensitive.
            if (_activeProjectSettings == null)
                return false;
            // Otherwise: If a name was passed in, only return true if they are the same.
            if (string.IsNullOrEmpty(expectedProjectName))
            {
                return true;
            }
            if (_activeProjectSettings.ProjectName == expectedProjectName)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rules as HasProjectSettings, applied to the BuildId of the active build settings.
        /// </summary>
        public static bool HasProjectBuildSettings(string expectedBuildId = null)
        {
            if (_activeBuildSettings == null)
                return false;
            // Otherwise: If a name was passed in, only return true if they are the same.
            if (string.IsNullOrEmpty(expectedBuildId))
            {
                return true;
            }
            if (_activeBuildSettings.BuildId == expectedBuildId)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws instead of returning null, both when nothing is active and when the ids differ.
        /// The message shows an empty id when none was asked for.
        /// </summary>
        public static IProjectBuildSettings GetProjectBuildSettings(string expectedBuildId = null)
        {
            if (HasProjectBuildSettings(expectedBuildId))
            {
                return _activeBuildSettings;
            }
            throw new System.InvalidOperationException("FlashProject does not have build settings for BuildId '" + (expectedBuildId ?? string.Empty) + "'");
        }

        /// <returns>The project settings, or null if no project to copy was given.</returns>
        public static ProjectSettings_Yaml LoadCopyProjectSettings(IProjenyContext context, string copyProject)
        {
            if (string.IsNullOrEmpty(copyProject))
            {
                return null;
            }
            // An alias is mapped to its project name first, so the path check and the error
            // message both use the real name.
            string copyProjectName = context.Config.GetProjectNameFromAlias(copyProject);

            // Find project settings.
            string projectSettingsPath = ProjenyConstants.GetProjectConfigPath_Local(copyProjectName);
            // Only local project configs are searched. A missing one throws; null is returned only
            // when no copy source was given.
            if (!context.Sys.FileExists(projectSettingsPath))
            {
                throw new ProjenyException("Cannot copy project settings.  Source project '" + copyProjectName + "' not found in " + Path.GetDirectoryName(projectSettingsPath) + ".  Project settings from other sources is not supported.");
            }

            // Try to load source project.
            string path = context.Vars.ExpandPath(projectSettingsPath);
            ProjectSettings_Yaml result = YamlSerializer.DeserializeFile<ProjectSettings_Yaml>(path, false);
            return result;
        }



    }

    /// <summary>
    /// Command-line arguments for a flash project. Each handled argument writes into FlashSettings,
    /// which stays null until the first such argument is applied.
    /// </summary>
    public class FlashProjectArgs : CommandLineArgs
    {
        public FlashProjectSettings FlashSettings { get; private set; }

        public FlashProjectArgs()
        {
        }

        public FlashProjectArgs(string[] args)
            : base(args)
        {
        }

        /// <summary>
        /// Handlers are produced lazily with yield, and getFunc is called inside each handler
        /// rather than here, so the settings object is fetched only when an argument is applied.
        /// The project and build handlers reach their objects through FlashSettings, creating
        /// ProjectSettings or BuildSettings on first use so later handlers share the same instance.
        /// </summary>
        public static IEnumerable<ArgHandler> PopulateArgHandlers(Func<FlashProjectSettings> getFunc)
        {
            // A null argName gives the default long name, so this handler answers to
            // --fCreateUnitySolution and -fu.
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "CreateUnitySolution", null, "-fu");
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "CreateCustomSolution", null, "-fc");
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "CopyProject", null, "-fcpr");
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "CopyUnityProjectSettings", null, "-fups");
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "CopyUnityPackages", null, "-fup");
            // List properties get singular long names because each use appends one value rather
            // than replacing the list.
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "DependsOnPackages", "--fDependsOnPackage", "-fdep");
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "ExcludePackages", "--fExcludePackage", "-fskip");
            yield return MakeArgHandler<FlashProjectSettings>(getFunc, "ExtraArgs", null, "-fargs");
            foreach (var at in PopulateArgHandlers_ProjectSettings(() =>
            {
                var flashSettings2 = getFunc.Invoke();
                flashSettings2.ProjectSettings = flashSettings2.ProjectSettings ?? new ProjectSettings_Yaml();
                return flashSettings2.ProjectSettings;

            }))
            {
                yield return at;
            }

            foreach (var at in PopulateArgHandlers_ProjectBuildSettings(() =>
            {
                var flashSettings2 = getFunc.Invoke();
                flashSettings2.BuildSettings = flashSettings2.BuildSettings ?? new ProjectBuildSettings_Yaml();
                return flashSettings2.BuildSettings;

            }))
            {
                yield return at;
            }
        }

        protected override IEnumerable<ArgHandler> PopulateArgHandlers()
        {
            // Creates FlashSettings on the first call and stores it, so every handler writes into
            // the same object.
            Func<FlashProjectSettings> getFunc = () => { var result = FlashSettings ?? new FlashProjectSettings(); FlashSettings = result; return result; };
            return PopulateArgHandlers(getFunc);
        }

        static IEnumerable<ArgHandler> PopulateArgHandlers_ProjectSettings(Func<ProjectSettings_Yaml> getFunc)
        {
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "Packages", "--fPackage", "-fpkg");
            // With no names given, MakeArgHandler's defaults apply: --fAssetsFolder and
            // -fAssetsFolder.
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "AssetsFolder");
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "PluginsFolder");
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "SolutionProjects", "--fSolutionProject", null);
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "PackageFolders", "--fPackageFolder", null);
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "CreateCustomVsSolution");
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "CsSolutionTemplatePath");
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "CsProjectTemplatePath");
            yield return MakeArgHandler<ProjectSettings_Yaml>(getFunc, "CsProjectTemplateOutputPath");
        }

        static IEnumerable<ArgHandler> PopulateArgHandlers_ProjectBuildSettings(Func<ProjectBuildSettings_Yaml> getFunc)
        {
            yield return MakeArgHandler<ProjectBuildSettings_Yaml>(getFunc, "BuildId");
            yield return MakeArgHandler<ProjectBuildSettings_Yaml>(getFunc, "ProductBuildId");
            yield return MakeArgHandler<ProjectBuildSettings_Yaml>(getFunc, "HasInstaller");
            yield return MakeArgHandler<ProjectBuildSettings_Yaml>(getFunc, "ExcludeBranches", "--fExcludeBranch", null);
            yield return MakeArgHandler<ProjectBuildSettings_Yaml>(getFunc, "PlatformsToBuild");
            yield return MakeArgHandler<ProjectBuildSettings_Yaml>(getFunc, "PlatformsToPackage");
        }

        /// <summary>
        /// The property is looked up by name on T, so each string passed above has to match a
        /// public property of that type.
        /// </summary>
        private static ArgHandler MakeArgHandler<T>(Func<T> getFunc, string propertyName, string argName = null, string shortName = null, string helpText = null)
        {
            // Get some simple reflection information to know what functions to seek out.
            var propInfo = typeof(T).GetProperty(propertyName);
            return MakeArgHandler<T>(getFunc, propInfo, argName, shortName, helpText);
        }

        private static ArgHandler MakeArgHandler<T>(Func<T> getFunc, PropertyInfo propInfo, string argName = null, string shortName = null, string helpText = null)
        {
            // The default names add a prefix to the property name. ExtraArgs would get
            // --fExtraArgs this way, but its short name -fargs is supplied explicitly.
            argName = argName ?? "--f" + propInfo.Name;
            shortName = shortName ?? "-f" + propInfo.Name;
            // The property type decides the behaviour: a string is set, a List<string> is appended
            // to, and a bool or bool? becomes a flag that takes no value and sets true.
            if (propInfo.PropertyType == typeof(string))
            {
                helpText = helpText ?? "Set " + propInfo.Name + " for flash project.";
                return new ArgHandler(argName, shortName, helpText, (x) => SetValue(getFunc.Invoke(), propInfo, x));
            }
            else if (propInfo.PropertyType == typeof(List<string>))
            {
                helpText = helpText ?? "Append to " + propInfo.Name + " for flash project.";
                return new ArgHandler(argName, shortName, helpText, (x) => AppendValue(getFunc.Invoke(), propInfo, x));
            }
            else if (propInfo.PropertyType == typeof(bool) || propInfo.PropertyType == typeof(bool?))
            {
                helpText = helpText ?? "Set " + propInfo.Name + " for flash project.";
                return new ArgHandler(argName, shortName, helpText, () => SetValue(getFunc.Invoke(), propInfo, true));
            }
            else
            {
                // Other types get no handler: a message is written to the console and null is
                // returned.
                string msg = "Ignoring property '" + propInfo.Name + "', type '" + propInfo.PropertyType.Name + "' not supported.";
                Console.WriteLine(msg);
            }
            return null;
        }
        private static void SetValue(object source, PropertyInfo propInfo, object value)
        {
            propInfo.SetValue(source, value);
        }

        /// <summary>
        /// When the property is null, a new list is created and stored back first, so appending
        /// works on fresh settings objects.
        /// </summary>
        private static void AppendValue(object source, PropertyInfo propInfo, object value)
        {
            var target = (List<string>)propInfo.GetValue(source);
            if (target == null)
            {
                target = new List<string>();
                propInfo.SetValue(source, target);
            }
            if (target != null)
            {
                target.Add((string)value);
            }
        }
    }



}
