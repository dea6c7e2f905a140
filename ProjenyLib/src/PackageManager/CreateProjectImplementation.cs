/*
 * Creates and deletes projects and packages on disk through the context's file-system and variable
 * services. Creating a project refuses to run if the project root folder or the local config
 * already exists. It then copies two template packages (project settings and Unity packages) into
 * the main packages folder and writes a project config that lists both. Junctions are updated only
 * after that, so the packages and config exist first. Deleting a project runs roughly in reverse:
 * generated files, the project root, the two special packages (each kept while other projects or
 * packages still depend on it), and last the config files, because the special-package lookup
 * reads the local config. A generic package is created as a folder plus a serialized package
 * config, and is deleted only when exactly one folder of that name is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProjenyLib.PackageManager
{
    /// <summary>
    /// Stateless helpers reached through the PackageManager extension methods; every method works
    /// only on the context passed in.
    /// </summary>
    internal static class CreateProjectImplementation
    {
        /// <summary>
        /// Delegates to CreateUnityProject, which does all of the checks and writes.
        /// </summary>
        public static void CreateProject(
            IProjectContext context,
            string copySettingsFromProject)
        {
            CreateUnityProject(context, copySettingsFromProject);
        }

        static void CreateUnityProject(IProjectContext context, string copySettingsFromProject)
        {
            // The heading scope groups every log line below under one title, and the using still
            // disposes it when a check throws.
            using (context.Log.Heading($"Initializing new project '{context.ProjectName}'"))
            {
                // Shared by both existence checks so their messages start the same way.
                var errorPrefix = $"Cannot initialize new project '{context.ProjectName}'";

                { // Check if there is already an existing project
                    // An existing project root folder means the project was already set up, so
                    // nothing is written.
                    var projectRoot = context.Vars.Expand("[ProjectRoot]");
                    if (context.Sys.DirectoryExists(projectRoot))
                    {
                        throw new ProjenyException(errorPrefix + $": Found existing project at '{projectRoot}'");
                    }

                    // The config path comes from the project name, not from the root folder, so it
                    // is checked on its own as well.
                    var configPath = ProjenyConstants.GetProjectConfigPath_Local(context.ProjectName);
                    if (context.Sys.FileExists(configPath))
                    {
                        throw new ProjenyException(errorPrefix + $": Found existing project at '{configPath}'");
                    }
                }

                { // Create ProjectSettings package
                    // Package names join a fixed prefix, the project name and a role suffix; for
                    // project 'Foo' this gives '<prefix>.Foo.ProjectSettings'.
                    var newPackageName = $"Galmelia.{context.ProjectName}.ProjectSettings";
                    var sourcePackage = "[ProjenyTemplatesDir]/DefaultProjectSettingsPackage";
                    // The template must declare FolderType ProjectSettings, or
                    // InitSpecialUnityPackage throws; it also throws if a package of this name is
                    // already in the packages folder.
                    InitSpecialUnityPackage(context, newPackageName, sourcePackage, FolderTypes.ProjectSettings);
                    context.Log.Info($"Added ProjectSettings package '{newPackageName}'");
                }

                { // Create UnityPackages package
                    var newPackageName = $"Galmelia.{context.ProjectName}.UnityPackages";
                    var sourcePackage = "[ProjenyTemplatesDir]/DefaultUnityPackagesPackage";
                    // Same steps as above, with the UnityPackages template and FolderType.
                    InitSpecialUnityPackage(context, newPackageName, sourcePackage, FolderTypes.UnityPackages);
                    context.Log.Info($"Added UnityPackages package '{newPackageName}'");
                }

                { // Create project config
                    // The names added below must match the two packages just created, since this
                    // config is what ties the project to them.
                    var settings = new ProjectSettings_Yaml();

                    settings.Packages = new List<string>();
                    settings.Packages.Add($"Galmelia.{context.ProjectName}.ProjectSettings");
                    settings.Packages.Add($"Galmelia.{context.ProjectName}.UnityPackages");

                    // WriteProjectSettings throws if a config for this name appeared after the
                    // earlier check.
                    WriteProjectSettings(context, context.ProjectName, settings);
                }

                // Runs only once both packages and the config exist.
                PackageManager.UpdateProjectJunctions(context);
            }
        }

        /// <summary>
        /// Serializes the settings and writes them to the local config path for the given project,
        /// but only when no config exists there yet, so an existing config is never overwritten; a
        /// ProjenyException is thrown instead.
        /// </summary>
        public static void WriteProjectSettings(
            IProjenyContext context,
            string projectName,
            ProjectSettings_Yaml projectSettings)
        {
            var projectConfigPath = ProjenyConstants.GetProjectConfigPath_Local(projectName);
            var scheme = YamlSerializer.Serialize(projectSettings);

            // The check comes after serializing, so a config that exists is reported even when the
            // settings would serialize fine.
            if (context.Sys.FileExists(projectConfigPath))
            {
                throw new ProjenyException($"A project config for '{projectName}' already exists: {projectConfigPath}");
            }

            context.Sys.WriteAllText(projectConfigPath, scheme);

            context.Log.Info($"Added project conifg for '{projectName}' to '{Path.GetDirectoryName(projectConfigPath)}'.");
        }

        /// <summary>
        /// Removes generated files for all platforms, the project root folder if present, the two
        /// special packages if no one else uses them, and the local and per-user config files; each
        /// step skips what is already gone.
        /// </summary>
        public static void DeleteProject(IProjectContext context)
        {
            using (context.Log.Heading($"Deleting project '{context.ProjectName}'"))
            {
                // Clean all generated assets
                PackageManager.ClearProjectGeneratedFiles(context, true);
                context.Log.Info("Deleted project generated files.");

                // Project settings doesn't necessarily live inside of our normal project root
                const string varName = "[ProjectRoot]";
                // The variable is looked up by its name without brackets; the directory check
                // expands it, so the folder is deleted only when it exists on disk.
                if (context.Vars.ContainsKey("ProjectRoot") && context.Sys.DirectoryExists(varName))
                {
                    // Expanded only here, for the real delete and the log line.
                    var dir = context.Vars.ExpandPath(varName);
                    context.Sys.DeleteDirectory(dir);
                    context.Log.Info($"Deleted {varName} at {dir}");
                }

                // Projeny special packages live outside of the normal packages folder
                DeleteSpecialUnityPackage(context, FolderTypes.ProjectSettings);
                DeleteSpecialUnityPackage(context, FolderTypes.UnityPackages);

                // The configs go last because DeleteSpecialUnityPackage above reads the local
                // config to find the packages to remove.
                DeleteProjectSettings(ProjenyConstants.GetProjectConfigPath_Local(context.ProjectName));
                DeleteProjectSettings(ProjenyConstants.GetProjectConfigPath_LocalUser(context.ProjectName));

                // Local function capturing context; a missing file is skipped without error, so a
                // repeated delete does not fail here.
                void DeleteProjectSettings(string path)
                {
                    if (context.Sys.FileExists(path))
                    {
                        context.Sys.DeleteFile(path);
                        context.Log.Info($"Deleted project settings at '{path}'");
                    }
                }
            }
        }

        /// <summary>
        /// Creates a package folder under the main packages directory and writes the given settings
        /// into it as the package config. A null or empty name throws ArgumentNullException, and an
        /// existing folder of that name in this directory throws ProjenyException; other package
        /// folders are not checked.
        /// </summary>
        public static void CreatePackage(
            IProjenyContext context,
            string packageName,
            PackageSettings_Yaml packageSettings,
            out string outPackageDir)
        {
            if (string.IsNullOrEmpty(packageName))
            {
                throw new ArgumentNullException(nameof(packageName));
            }

            // Packages live in the main folder
            var packagesFolder = context.Vars.ExpandPath("[ModestTreeUnityPackagesDir]");
            var packageFolder = Path.Combine(packagesFolder, packageName);

            if (context.Sys.DirectoryExists(packageFolder))
            {
                throw new ProjenyException($"A package named '{packageName}' already exists in '{packagesFolder}'.");
            }

            // The folder is created before the config file is written into it.
            context.Sys.CreateDirectory(packageFolder);

            var filePath = Path.Combine(packageFolder, ProjenyConstants.PackageConfigFileName);
            YamlSerializer.SerializeFile(filePath, packageSettings);

            Log.Trace($"Created package '{packageFolder}'");
            // The full folder path is handed back so callers can add files, as unit-test package
            // creation does with its test source file.
            outPackageDir = packageFolder;
        }

        /// <summary>
        /// Convenience overload with default settings; a name ending in EditorPackageSuffix gets
        /// FolderType Editor stored as its string form, any other name keeps the default.
        /// </summary>
        public static void CreatePackage(IProjenyContext context, string packageName)
        {
            var packageSettings = new PackageSettings_Yaml();
            if (packageName.EndsWith(ProjenyConstants.EditorPackageSuffix))
            {
                packageSettings.FolderType = FolderTypes.Editor.ToString();
            }

            CreatePackage(context, packageName, packageSettings, out var _);
        }

        /// <summary>
        /// Looks for a folder with this name in every configured packages folder and deletes it
        /// only when exactly one exists. No match throws with the list of searched folders; two or
        /// more matches throw with each match on its own line, and nothing is deleted.
        /// </summary>
        public static void DeletePackage(IProjenyContext context, string packageName)
        {
            var matchingPackagePaths = new List<string>();

            var packageFolders = context.Config.AllPackagesSettings.PackagesFolders;
            foreach (var variableName in packageFolders)
            {
                // The configured folder entry is combined as given with the package name.
                var packagePath = Path.Combine(variableName, packageName);

                if (context.Sys.DirectoryExists(packagePath))
                {
                    matchingPackagePaths.Add(packagePath);
                }
            }

            if (matchingPackagePaths.Count == 0)
            {
                throw new ProjenyException(
                    $"Cannot delete package '{packageName}': Package not found in {StringUtil.MakeList(packageFolders)}");
            }

            if (matchingPackagePaths.Count != 1)
            {
                // A newline plus three spaces, so each match is listed on its own indented line.
                var indent = "\n   ";
                throw new ProjenyException(
                    $"Cannot delete package '{packageName}': Multiple packages found."
                    + $"{indent}{StringUtil.MakeList(matchingPackagePaths, indent)}");
            }

            // Exactly one entry is left at this point, so Single cannot throw.
            var packagePathToDelete = matchingPackagePaths.Single();
            context.Sys.DeleteDirectory(packagePathToDelete);

            context.Log.Info($"Package '{packageName}' deleted.");
        }

        /// <summary>
        /// Copies a template package folder to a new package under the main packages directory. It
        /// first checks that the source folder and its package config exist, that the config's
        /// FolderType equals the requested type, and that the destination is free; any failed check
        /// throws before anything is copied.
        /// </summary>
        static void InitSpecialUnityPackage(
            IProjenyContext context, string newPackageName, string sourcePackageRoot, FolderTypes folderType)
        {
            var errorPrefix = $"Cannot initialize {folderType} package '{newPackageName}'";
            // The source is given with variables such as [ProjenyTemplatesDir] and is expanded
            // before any disk check.
            sourcePackageRoot = context.Vars.ExpandPath(sourcePackageRoot);

            if (!context.Sys.DirectoryExists(sourcePackageRoot))
            {
                throw new ProjenyException($"{errorPrefix}: Source '{sourcePackageRoot}' not found.");
            }

            var yamlPath = Path.Combine(sourcePackageRoot, ProjenyConstants.PackageConfigFileName);
            if (!context.Sys.FileExists(yamlPath))
            {
                throw new ProjenyException($"{errorPrefix}: Source '{ProjenyConstants.PackageConfigFileName}' not found at '{yamlPath}'");
            }

            // The template's own config is read only to confirm its FolderType; the copied config
            // is the one the new package uses.
            var packageSettings = ProjenyLib.Util.YamlMergeUtil.LoadConfig<PackageSettings_Yaml>(yamlPath);

            if (!EnumUtil.Equals(packageSettings.FolderType, folderType))
            {
                throw new ProjenyException($"{errorPrefix}: Unexpected FolderType. "
                    + $"Was: {packageSettings.FolderType} Expected: {folderType}");
            }

            // The destination is named after the new package, not after the template folder.
            var destination = context.Vars.ExpandPath("[ModestTreeUnityPackagesDir]/" + newPackageName);

            if (context.Sys.DirectoryExists(destination))
            {
                throw new ProjenyException($"{errorPrefix}: Package already exists at '{destination}'.");
            }

            context.Sys.CopyDirectory(sourcePackageRoot, destination);
        }

        /// <summary>
        /// Finds the packages listed in the project's local config whose settings have the given
        /// FolderType and deletes each one that no other project and no package depends on. A
        /// missing config or no matching package only logs and returns.
        /// </summary>
        static void DeleteSpecialUnityPackage(IProjectContext context, FolderTypes folderType)
        {
            var path = ProjenyConstants.GetProjectConfigPath_Local(context.ProjectName);

            if (!context.Sys.FileExists(path))
            {
                context.Log.Info($"Skip delete package for {folderType}: Project settings not found in {Path.GetDirectoryName(path)}");
                return;
            }

            // The path is expanded before reading, so variables in it resolve to a real file.
            var projectYaml = context.Vars.ExpandPath(path);
            var projectConfig = YamlSerializer.DeserializeFile<ProjectSettings_Yaml>(projectYaml);

            var matchingPackages = new List<string>();
            foreach (var packageName in projectConfig.Packages)
            {
                var packageSchema = PackageSettingsLoader.TryLoadPackageSettings(context, packageName);
                // A package whose settings cannot be loaded gives null through ?. and never
                // matches, so it is left in place.
                if (Equals(folderType, packageSchema?.FolderType))
                {
                    matchingPackages.Add(packageName);
                }
            }

            if (!matchingPackages.Any())
            {
                context.Log.Info($"Skip delete package for {folderType}: No such package found.");
                return;
            }

            foreach (var packageName in matchingPackages)
            {
                var projectName = context.ProjectName;
                // Dependents are checked per package; a package still in use is logged and skipped
                // while the loop moves on to the next one.
                var dependentProjects = context.FindDependencyProjects(packageName, projectName).ToList();

                if (dependentProjects.Any())
                {
                    context.Log.Info($"Skip delete package '{packageName}':  "
                        + $"Package still referenced by {dependentProjects.Count()} projects: " + dependentProjects.Join(", "));
                    continue;
                }

                var dependentPackages = context.FindDependencyPackages(packageName).ToList();

                if (dependentPackages.Any())
                {
                    context.Log.Info($"Skip delete package '{packageName}':  "
                        + $"Package still referenced by {dependentPackages.Count()} packages: " + dependentPackages.Join(", "));
                    continue;
                }

                // The folder is resolved by package name, so it is deleted wherever the loader
                // finds it.
                var packageRoot = PackageSettingsLoader.ResolvePackageRoot(context, packageName);
                context.Sys.DeleteDirectory(packageRoot);

                context.Log.Info($"Deleted package '{packageName}' at {packageRoot}");
            }
        }
    }
}
