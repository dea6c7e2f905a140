/*
 * Builds a ProjectSchema from project settings by gathering every reachable package, turning each
 * into a PackageSchema, and then checking and adjusting the set. Collection walks a growing queue
 * of package references that starts from the project's package list. Each package's settings are
 * loaded and its dependencies are queued once by name, while platform-incompatible packages, and
 * editor packages when a custom solution is requested, are set aside as skipped. The schemas share
 * one name-keyed map that later steps change in a fixed order: grouped dependencies are flattened
 * into explicit ones, transitive dependency sets are computed, and then the plugin-folder,
 * project-creation and editor rules read those sets. Each static entry point builds a fresh loader
 * around the given context, which is the only per-instance state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjenyLib
{
    // Responsibilities:
    // 1) Take the list of packages defined in the yml configuration and convert it
    //      into schema file that will be used to create the solution
    //      In this step, Group dependencies and a few other things are flattened
    //      into just being explicit dependencies, and the dependencies are re-ordered so
    //      so that child dependencies come before the parents
    //      However, it is done in such a way that dependencies are not duplicated
    //      unnecessarily (eg. if both A and B read C as a dependency then
    //      C will only be created once, and will come before A and B)
    // 2) By this time all packages are resolved so use this as an opportunity to
    //      ensure the yml files make sense (eg. that a ForAssetsFolder plugin does
    //      not depend on addons that are not in assets, etc.)
    //
    internal class ProjectSchemaLoader
    {
        /// <summary>
        /// One entry in the collection queue: a package name after alias expansion and name fixing,
        /// plus a description of who asked for it. The description is used only in error messages,
        /// so a missing or miscased package can be traced back to the config file or the package
        /// that named it.
        /// </summary>
        struct PackageReference
        {
            public string packageName;
            public string sourceDescription;

            public override string ToString()
            {
                return $"PackageReference '{packageName}'";
            }
        }

        /// <summary>
        /// Supplies the file system, logging, variables, project name, platform and global config
        /// to every step. It is set once by the constructor and shared by all instance methods.
        /// </summary>
        IProjectContext _context;

        public static ProjectSchema LoadProjectSchema(
            IProjectContext context, IProjectSettings projectConfig)
        {
            // A new loader is made per call, so no state carries over from one schema load to the
            // next.
            var loader = new ProjectSchemaLoader(context);
            return loader.LoadProjectSchema(projectConfig);
        }

        public static bool InferIsCodeAssembly(
            IProjectContext context, string packageDir)
        {
            var files = context.Sys.EnumerateFiles(packageDir, "*.cs", true);
            return files.Any();
        }

        public static List<IPackageSettings> CollectPackageSettings(
            IProjectContext context)
        {
            // Loads the settings of the context's own project for its platform, then runs the same
            // queue-based collection that schema loading uses. The skipped list is thrown away, so
            // callers see only the packages that passed the platform and editor filters.
            var projectSettings = ProjectSettingsLoader.LoadProjectConfig(
                context, context.ProjectName, context.Platform);

            var loader = new ProjectSchemaLoader(context);

            List<IPackageSettings> packageSettingsList;
            List<string> skippedList;
            loader.CollectPackageSettings(
                projectSettings, context.Platform, out packageSettingsList, out skippedList);

            return packageSettingsList;
        }

        ProjectSchemaLoader(IProjectContext context)
        {
            _context = context;
        }

        // Our goal is to create a ProjectSchema object
        // This will enable us to generate the csproj files
        ProjectSchema LoadProjectSchema(
            IProjectSettings projectConfig)
        {
            List<IPackageSettings> packageSettingsList;
            List<string> skippedList;

            // Collection comes first because every later step works only on packages that were
            // found and not skipped. Skipped names are kept aside and copied into the schema at
            // the end.
            CollectPackageSettings(projectConfig, _context.Platform, out packageSettingsList, out skippedList);

            var packageMap = new Dictionary<string, PackageSchema>();

            foreach (var packageSettings in packageSettingsList)
            {
                var packageSchema = CreatePackageSchema(projectConfig, packageSettings);
                // Add throws on a duplicate key. The collection step adds each name at most once,
                // so this should only ever see distinct package names.
                packageMap.Add(packageSettings.PackageName, packageSchema);
            }

            // Must run before CalculateDependencyList, which walks only ExplicitDependencies.
            // Without flattening first, packages reached only through groups would be missing from
            // each AllDependenciesRecursive set.
            AddGroupDependenciesAsExplicitDependencies(packageMap);

            // Fills AllDependenciesRecursive for every package. The three Ensure checks below read
            // those sets, so they have to run after this call.
            CalculateDependencyList(packageMap);

            foreach (var projectName in projectConfig.SolutionProjects)
            {
                // Entries starting with '/' are regular expressions matched against package names
                // in ShouldCreateVsProjectForName, so they are exempt from having to name a loaded
                // package. Every other entry must be a key in the map.
                Assert.That(projectName.StartsWith("/") || packageMap.ContainsKey(projectName),
                    $"Project '{_context.ProjectName}': SolutionProject '{projectName}' is not included in either 'scripts' or 'plugins'.");
            }

            _context.Log.Trace($"Project '{_context.ProjectName}': Found {packageMap.Count} packages.");

            // The plugin move runs before the project-creation pass. Both only read
            // AllDependenciesRecursive, and each changes just its own flag: IsPluginsDir or
            // CreateCustomVsProject.
            EnsurePluginPackagesDoNotHaveDependenciesInAssets(packageMap);
            EnsurePackagesThatAreNotProjectsDoNotHaveProjectDependencies(packageMap);
            EnsureEditorPackages(packageMap);

            // These two settings only produce warnings. Loading carries on, and the values are
            // still stored on the schema.
            if (projectConfig.CsBuildEngine != null && !projectConfig.CreateCustomVsSolution)
            {
                _context.Log.Warn("'CsBuildEngine' is only valid for custom solutions.");
            }

            if (projectConfig.CsExcludeUnityEditorFolders && !projectConfig.CreateCustomVsSolution)
            {
                _context.Log.Warn("'CsExcludeUnityEditorFolders' is only valid for custom solutions.");
            }

            // Existence is checked with Directory.Exists on the real file system, not through
            // _context.Sys.
            EnsureAllPackagesExist(packageMap);

            var projectSchema = new ProjectSchema()
            {
                ProjectName = _context.ProjectName,
                Platform = _context.Platform,
                Packages = packageMap,
                DirectDependencies = projectConfig.Packages.ToList(),
                CreateCustomVsSolution = projectConfig.CreateCustomVsSolution,
                CsBuildEngine = projectConfig.CsBuildEngine,
            };

            // The skipped names come from collection, so packages left out for platform or editor
            // reasons can still be reported from the schema.
            projectSchema.SkippedPackages.AddRange(skippedList);
            projectSchema.PackageFolders.AddRange(projectConfig.PackageFolders);
            projectSchema.SolutionProjects.AddRange(projectConfig.SolutionProjects);
            projectSchema.PostBuildEvents.AddRange(projectConfig.PostBuildEvents);

            var tree = PrintDependencyTree.GetText(projectSchema);

            return projectSchema;
        }

        void AppendMissingPackages(
            List<PackageReference> allPackageRefs,
            IEnumerable<string> sourcePackageNames,
            string sourceDescription)
        {
            // Each source name can expand through the alias table into several package names, and
            // each result goes through FixPackageName. The query is lazy and only runs in the
            // foreach below.
            var newPackageNames = sourcePackageNames
                .SelectMany(x => _context.Config.GetPackageNamesFromAlias(x))
                .Select(x => AllProjectsExtensions.FixPackageName(_context, x));

            foreach (var packageName in newPackageNames)
            {
                // The match is exact and case-sensitive, and it checks the whole queue, processed
                // entries included. A package reachable from two parents is queued once, and its
                // source description records whichever one asked first. Names that differ only in
                // case both get in here and are caught later by VerifyPackageNamesAreDistinct.
                bool exists = allPackageRefs.Where(x => x.packageName == packageName).Any();

                if (!exists)
                {
                    allPackageRefs.Add(new PackageReference()
                    {
                        packageName = packageName,
                        sourceDescription = sourceDescription
                    });
                }
            }
        }

        void CollectPackageSettings(
            IProjectSettings projectConfig,
            Platforms platform,
            out List<IPackageSettings> packageSettingsList,
            out List<string> skippedList)
        {
            packageSettingsList = new List<IPackageSettings>();
            skippedList = new List<string>();

            // A list is used as a FIFO queue so entries are never removed. That lets
            // AppendMissingPackages dedupe against every name seen so far, and lets
            // VerifyPackageNamesAreDistinct look at the full set afterwards.
            var packageRefQueue = new List<PackageReference>();

            string sourceDescription =
                $"'{ProjenyConstants.ProjectConfigFileName}' or '{ProjenyConstants.ProjectUserConfigFileName}' for '{projectConfig.ProjectName}'";

            AppendMissingPackages(
                packageRefQueue, projectConfig.Packages, sourceDescription);

            // Packages can be added while iterating through
            // So just use a moving pointer instead of a foreach loop, after doing this
            int packageQueueIndex = 0;
            // Processing is breadth-first from the project's packages. The loop ends because a
            // name enters the queue at most once, so dependency cycles do not loop forever at this
            // stage. They are caught later by CalculateDependencyList.
            while (packageQueueIndex < packageRefQueue.Count)
            {
                var packageRef = packageRefQueue[packageQueueIndex];

                string packageName = packageRef.packageName;

                var packageFoldersList = projectConfig.PackageFolders;

                var packageSettings = PackageSettingsLoader.TryLoadPackageSettings(
                    _context, packageName, packageFoldersList);

                // A package named by the project or by another package that cannot be found in any
                // package folder stops the whole load. The message uses the requester's
                // description.
                if (packageSettings == null)
                {
                    throw new ProjenyException(
                        $"Could not find package '{packageName}' specified by '{packageRef.sourceDescription}'");
                }

                // Skipped packages stay in the queue, so they are not queued again, but their own
                // dependencies are never added. Anything reachable only through a skipped package
                // is left out.
                if (!ShouldIncludeForPlatform(platform, packageSettings))
                {
                    skippedList.Add(packageName);
                }
                else if (projectConfig.CreateCustomVsSolution && packageSettings.FolderType == FolderTypes.Editor)
                {
                    // When generating custom vs solutions, editor packages are not supported
                    skippedList.Add(packageName);
                }
                else
                {
                    // The queue already holds each name once, so a second settings entry with the
                    // same package name means the name reported by the settings differs from the
                    // queued one.
                    Assert.That(!packageSettingsList.Any(x => x.PackageName == packageName));
                    packageSettingsList.Add(packageSettings);

                    // All three dependency kinds are followed for collection, so grouped and extra
                    // dependencies are loaded even though only explicit ones are used for ordering
                    // later.
                    var dependencies = packageSettings.ExplicitDependencies
                        .Concat(packageSettings.GroupedDependencies)
                        .Concat(packageSettings.ExtraDependencies);

                    string id = packageSettings.PackageName;
                    // The package's own name becomes the source description for everything it
                    // pulls in. An error about a missing dependency then names the package that
                    // declared it.
                    AppendMissingPackages(packageRefQueue, dependencies, id);
                }

                packageQueueIndex++;
            }

            // Runs after the queue is complete, including skipped entries, so a casing clash is
            // reported even when one side was skipped.
            VerifyPackageNamesAreDistinct(packageRefQueue);
        }

        PackageSchema CreatePackageSchema(
            IProjectSettings projectConfig,
            IPackageSettings packageConfig)
        {
            string packageName = packageConfig.PackageName;
            string packageRootPath = packageConfig.PackageRootPath;

            bool createCustomVsProject = ShouldCreateVsProjectForName(packageName, projectConfig.SolutionProjects);

            // The starting value comes from whether the project's PluginsFolder setting contains
            // this package name. The package's force flags below override it.
            bool isPluginsDir = projectConfig.PluginsFolder.Contains(packageName);

            // A package may force at most one of the two locations. With both unset, the value
            // from PluginsFolder stands.
            Assert.That(
                !packageConfig.ForceAssetsDirectory || !packageConfig.ForcePluginsDirectory);

            if (packageConfig.ForceAssetsDirectory)
            {
                isPluginsDir = false;
            }

            if (packageConfig.ForcePluginsDirectory)
            {
                isPluginsDir = true;
            }

            bool forceIsCodeAssembly = packageConfig.ForceIsCodeAssembly;
            // The force flag can only turn code-assembly status on. A package with .cs files is
            // always a code assembly whatever the flag says.
            bool isCodeAssembly = InferIsCodeAssembly(_context, packageRootPath) || forceIsCodeAssembly;

            string assemblyName = packageConfig.AssemblyName;

            // Each of the following settings falls back in turn: package value, then project or
            // global value. Template paths end as an empty string rather than null when neither
            // level sets them.
            if (string.IsNullOrEmpty(assemblyName))
            {
                // Default to package name
                assemblyName = packageConfig.PackageName;
            }

            string assemblyRootNamespace = packageConfig.AssemblyRootNamespace;

            if (string.IsNullOrEmpty(assemblyRootNamespace))
            {
                assemblyRootNamespace = _context.Config.SolutionGeneration.RootNamespace;
            }

            string csProjectTemplatePath = packageConfig.CsProjectTemplatePath;

            if (string.IsNullOrEmpty(csProjectTemplatePath))
            {
                csProjectTemplatePath = projectConfig.CsProjectTemplatePath;
            }

            csProjectTemplatePath = csProjectTemplatePath ?? string.Empty;

            string csProjectTemplateOutputPath = packageConfig.CsProjectTemplateOutputPath;

            if (string.IsNullOrEmpty(csProjectTemplateOutputPath))
            {
                csProjectTemplateOutputPath = projectConfig.CsProjectTemplateOutputPath;
            }

            csProjectTemplateOutputPath = csProjectTemplateOutputPath ?? string.Empty;

            // The package setting is nullable, so an unset package value falls back to the project
            // value, while an explicit false at package level still wins.
            bool csExcludeUnityEditorFolders =
                packageConfig.CsExcludeUnityEditorFolders
                    ?? projectConfig.CsExcludeUnityEditorFolders;

            GetPackageDirsFromFolderType(packageConfig,
                out string projectPackageRoot,
                out string projectPackageLinkDir);

            // Every name list goes through FixPackageNames so the schema uses the same spelling as
            // the map keys built during collection.
            var assemblyReferences = AllProjectsExtensions.FixPackageNames(_context, packageConfig.AssemblyReferences);
            var unityPackages = AllProjectsExtensions.FixPackageNames(_context, packageConfig.UnityPackages);
            var explicitDependencies = AllProjectsExtensions.FixPackageNames(_context, packageConfig.ExplicitDependencies);
            var systemDependencies = AllProjectsExtensions.FixPackageNames(_context, packageConfig.SystemDependencies);
            var groupedDependencies = AllProjectsExtensions.FixPackageNames(_context, packageConfig.GroupedDependencies);
            var extraDependencies = AllProjectsExtensions.FixPackageNames(_context, packageConfig.ExtraDependencies);

            var schema = new PackageSchema()
            {
                PackageName = AllProjectsExtensions.FixPackageName(_context, packageConfig.PackageName),
                PackageConfigFilePath = packageConfig.PackageConfigFilePath,
                PackageRootPath = packageRootPath,
                PackageLinkDir = packageConfig.PackageLinkDir,

                ProjectPackageRoot = projectPackageRoot,
                ProjectPackageLinkDir = projectPackageLinkDir,

                CreateCustomVsProject = createCustomVsProject,
                FolderType = packageConfig.FolderType,

                IsPluginsDir = isPluginsDir,

                IsCodeAssembly = isCodeAssembly,

                ForceAssetsFolder = packageConfig.ForceAssetsDirectory,
                ForcePluginsDir = packageConfig.ForcePluginsDirectory,

                ForceIsCodeAssembly = forceIsCodeAssembly,

                AssemblyOutputType = packageConfig.AssemblyOutputType,
                AssemblyName = assemblyName,
                AssemblyProjectXml = packageConfig.AssemblyProjectXml,

                AssemblyTargetFramework = packageConfig.AssemblyTargetFramework,
                PlayerApi = packageConfig.PlayerApi,

                AssemblyRootNamespace = assemblyRootNamespace,
                CsProjectTemplatePath = csProjectTemplatePath,
                CsProjectTemplateOutputPath = csProjectTemplateOutputPath,

                CsExcludeUnityEditorFolders = csExcludeUnityEditorFolders,
            };

            schema.CustomAsmdefs.AddRange(packageConfig.CustomAsmdefs);

            schema.AssemblyReferences.AddRange(assemblyReferences);
            schema.UnityPackages.AddRange(unityPackages);

            schema.ExplicitDependencies.AddRange(explicitDependencies);
            schema.SystemDependencies.AddRange(systemDependencies);
            schema.GroupedDependencies.AddRange(groupedDependencies);
            schema.ExtraDependencies.AddRange(extraDependencies);

            schema.NuGetPackages.AddRange(packageConfig.NuGetPackages);

            schema.PreBuildCopyFiles.AddRange(packageConfig.PreBuildCopyFiles);

            // DirectDependencies concatenates six lists in a fixed order: assembly references,
            // Unity packages, explicit, system, grouped, extra. There is no deduplication, so a
            // name listed under two kinds appears twice.
            schema.DirectDependencies.AddRange(assemblyReferences);
            schema.DirectDependencies.AddRange(unityPackages);
            schema.DirectDependencies.AddRange(explicitDependencies);
            schema.DirectDependencies.AddRange(systemDependencies);
            schema.DirectDependencies.AddRange(groupedDependencies);
            schema.DirectDependencies.AddRange(extraDependencies);

            return schema;
        }

        void GetPackageDirsFromFolderType(
            IPackageSettings packageConfig,
            out string projectPackageRoot,
            out string projectPackageLinkDir)
        {
            // A folder type can dictate the project root and link directory. When it does, the
            // package must leave that setting empty, and the folder type's value is used.
            // Otherwise the package's own value, possibly null, passes through.
            var folderTypeInfo = FolderTypesUtil.GetFolderTypeInfo(
                packageConfig.FolderType);

            projectPackageRoot = packageConfig.ProjectPackageRoot;

            if (!string.IsNullOrEmpty(folderTypeInfo.ProjectPackageRoot))
            {
                Assert.That(string.IsNullOrEmpty(projectPackageRoot),
                    $"Package '{packageConfig.PackageName}': Cannot specify 'ProjectPackageRoot' " +
                    $"with {nameof(packageConfig.FolderType)} '{packageConfig.FolderType}'");

                projectPackageRoot = folderTypeInfo.ProjectPackageRoot;
            }

            projectPackageLinkDir = packageConfig.ProjectPackageLinkDir;

            if (!string.IsNullOrEmpty(folderTypeInfo.ProjectPackageLinkDir))
            {
                Assert.That(string.IsNullOrEmpty(projectPackageLinkDir),
                    $"Package '{packageConfig.PackageName}': Cannot specify 'ProjectPackageLinkDir' " +
                    $"with {nameof(packageConfig.FolderType)} '{packageConfig.FolderType}'");

                projectPackageLinkDir = folderTypeInfo.ProjectPackageLinkDir;
            }
        }

        static void VerifyPackageNamesAreDistinct(List<PackageReference> allPackageRefs)
        {
            // Collection dedupes with exact string equality, so any pair that matches here
            // ignoring case has the same name in different casing, such as 'Foo' and 'foo'. The
            // pairwise scan is quadratic in the number of queued packages, and the first clash
            // found throws with both sources.
            var comparer = StringComparer.InvariantCultureIgnoreCase;

            for (int i = 0; i < allPackageRefs.Count; ++i)
            {
                var package = allPackageRefs[i];
                string name = allPackageRefs[i].packageName;

                for (int k = i + 1; k < allPackageRefs.Count; ++k)
                {
                    var packageOther = allPackageRefs[k];
                    string otherName = allPackageRefs[k].packageName;

                    if (comparer.Compare(name, otherName) == 0)
                    {
                        throw new ProjenyException(
                            $"Package names are case-sensitive:\n    Found '{name}' from '{package.sourceDescription}'\n      and '{otherName}' from '{packageOther.sourceDescription}'");
                    }
                }
            }
        }

        // Normally we would just search if IProjectSchema has a package with the given name
        // That doesn't work here because packages added as dependencies might not be created yet
        bool ContainsDependency(
            List<PackageReference> allPackageRefs,
            PackageSchema parentPackage, string dependencyName)
        {
            // Looks up the name among queue entries rather than schemas, with an exact match. It
            // returns false when nothing matches and asserts that at most one entry does.
            if (parentPackage == null)
            {
                throw new ArgumentNullException(nameof(parentPackage));
            }

            var matches = allPackageRefs.Where(x => x.packageName == dependencyName);

            if (matches.IsEmpty())
            {
                return false;
            }

            Assert.That(matches.HasAtMost(1));
            return true;
        }

        bool ShouldCreateVsProjectForName(string packageName, IEnumerable<string> solutionProjects)
        {
            // An exact entry match wins first. After that, every entry beginning with '/' is
            // treated as a regex made of the rest of the entry. IsMatch is unanchored, so '/Tests'
            // selects any package whose name contains 'Tests'.
            if (solutionProjects.Contains(packageName))
            {
                return true;
            }

            foreach (var project in solutionProjects)
            {
                if (project.StartsWith("/"))
                {
                    var pattern = project.Substring(1);

                    try
                    {
                        var regex = new Regex(pattern);

                        if (regex.IsMatch(packageName))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A pattern that fails to parse is reported with the project config path,
                        // built from the expanded [ProjectName] variable, and the original
                        // exception is passed along.
                        string projectName = _context.Vars.Expand("[ProjectName]");
                        string projectFilePath = projectName + "/" + ProjenyConstants.ProjectConfigFileName;

                        Assert.ThrowWithException(
                            ex,
                            $"Failed while parsing project regex '/{pattern}' from {projectFilePath}.  Details: {ex.Message}");
                    }
                }
            }

            return false;
        }

        bool ShouldIncludeForPlatform(
            Platforms platform,
            IPackageSettings packageConfig)
        {
            var folderType = packageConfig.FolderType;
            // AllowedPlatform is nullable. When the folder type names the current platform, the
            // package is included at once. In every other case the decision falls to the package's
            // own Platforms list.
            var requiredPlatform = FolderTypesUtil.GetFolderTypeInfo(folderType).AllowedPlatform;

            if (requiredPlatform != null && requiredPlatform.Value == platform)
            {
                if (requiredPlatform.Value == platform)
                {
                    return true;
                }
            }
            else
            {
                if (packageConfig.Platforms.IsEmpty())
                {
                    // Empty list is treated as all platforms
                    return true;
                }

                if (packageConfig.Platforms.Contains(platform))
                {
                    return true;
                }
            }

            // Every exclusion logs a warning before returning false, so each skipped-for-platform
            // package shows up in the log once.
            _context.Log.Warn($"Package '{packageConfig.PackageName}' is not compatible with the platform '{platform}'");
            return false;
        }

        // Uses group dependencies
        void AddGroupDependenciesAsExplicitDependencies(Dictionary<string, PackageSchema> packageMap)
        {
            foreach (var info in packageMap.Values)
            {
                // A fresh set per package collects the transitive closure of grouped dependencies.
                // Example: A groups B and B groups C, so A gains B and C as explicit dependencies.
                // The package's own name is removed in case a group chain leads back to it.
                var collected = new HashSet<string>();
                CollectGroupDependenciesRecursively(packageMap, info.PackageName, collected);
                collected.Remove(info.PackageName);
                // Appends without duplicating names already present, so packages that list a
                // dependency both explicitly and through a group keep one entry.
                AppendDependencies(info.ExplicitDependencies, collected);
            }
        }

        void AppendDependencies(List<string> list, IEnumerable<string> toAppend)
        {
            foreach(var id in toAppend)
            {
                // List.Contains makes this quadratic in list size, and it preserves the existing
                // order with new names at the end.
                if (!list.Contains(id))
                {
                    list.Add(id);
                }
            }
        }

        void CollectGroupDependenciesRecursively(
            Dictionary<string, PackageSchema> packageMap,
            string packageName,
            HashSet<string> collected)
        {
            // A grouped name not in the map, for example one that was skipped, is still collected.
            // It just has no groups of its own to follow.
            if (packageMap.TryGetValue(packageName, out PackageSchema packageInfo))
            {
                foreach (var subDepName in packageInfo.GroupedDependencies)
                {
                    // Add runs before the recursive call, and names that were already collected
                    // are not followed again, so group chains that loop back still terminate.
                    if (collected.Add(subDepName))
                    {
                        CollectGroupDependenciesRecursively(packageMap, subDepName, collected);
                    }
                }
            }
        }

        // After this function we will have a list of all dependencies order from least dependent to most dependent
        void CalculateDependencyList(Dictionary<string, PackageSchema> packageMap)
        {
            _context.Log.Trace("Processing dependency tree.");

            // Use a HashSet to detect circular dependencies
            var inProgress = new HashSet<string>();

            // Packages already computed through an earlier recursion return at once, so each
            // dependency set is built only once in normal use.
            foreach (var packageInfo in packageMap.Values)
            {
                CalculateDependencyList(packageMap, inProgress, packageInfo);
            }
        }

        // Non-visual addons can't use packages from the scripts directory since those will not have been loaded
        void EnsurePluginPackagesDoNotHaveDependenciesInAssets(
            Dictionary<string, PackageSchema> packageMap)
        {
            // Package can be moved into plugins folder also, so keep going until no more movements possible
            bool keepGoing = true;

            // Repeats full passes until one makes no change. A flag only ever goes from true to
            // false, so the loop ends after at most one more pass than there are plugin packages.
            while (keepGoing)
            {
                keepGoing = false;

                foreach (var info in packageMap.Values)
                {
                    // A plugins package whose transitive dependencies include any mapped package
                    // outside plugins is moved out, since it would depend on code not yet loaded.
                    // Dependencies missing from the map are ignored.
                    if (info.IsPluginsDir && HasAssetsDependency(packageMap, info))
                    {
                        info.IsPluginsDir = false;
                        keepGoing = true;
                        _context.Log.Trace($"Moved '{info.PackageName}' package to scripts folder since it has dependencies there and therefore cannot be in plugins.");
                    }
                }
            }
        }

        bool HasAssetsDependency(Dictionary<string, PackageSchema> packageMap, PackageSchema packageInfo)
        {
            foreach (var packageName in packageInfo.AllDependenciesRecursive)
            {
                // Only names present in the map count, so dependencies that were skipped never
                // force a move.
                if (packageMap.TryGetValue(packageName, out PackageSchema depInfo))
                {
                    if (!depInfo.IsPluginsDir)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Sometimes we create VS projects for packages that are not originally
        // listed as projects.  For example, per-node folders in a visual scripting
        // plugin
        // For these we need to update all packages that depend on them as well
        // since otherwise they would depend on files that are not included in any .csproj
        void EnsurePackagesThatAreNotProjectsDoNotHaveProjectDependencies(
            Dictionary<string, PackageSchema> packageMap)
        {
            // Need to continue going, in rare cases these conversions can cascade
            bool keepGoing = true;

            // Same fixed-point pattern as the plugin pass, but the flag only goes from false to
            // true. The loop stops once a full pass adds no new project.
            while (keepGoing)
            {
                keepGoing = false;

                foreach (var info in packageMap.Values)
                {
                    // A package with any transitive dependency that gets its own project must get
                    // one too. Otherwise its code would reference files that no project includes.
                    if (!info.CreateCustomVsProject && HasVsProjectDependency(packageMap, info))
                    {
                        info.CreateCustomVsProject = true;
                        keepGoing = true;
                        _context.Log.Trace($"Creating DotNet project for '{info.PackageName}' package, even though it wasn't marked as one, because it has csproj dependencies.");
                    }
                }
            }
        }

        void EnsureEditorPackages(
            Dictionary<string, PackageSchema> packageMap)
        {
            foreach (var info in packageMap.Values)
            {
                // The name suffix and the folder type must agree in one direction: a suffixed name
                // requires the Editor folder type. An Editor package without the suffix passes
                // this check.
                if (info.PackageName.EndsWith(ProjenyConstants.EditorPackageSuffix)
                    && info.FolderType != FolderTypes.Editor)
                {
                    throw new ProjenyException(
                        $"Package '{info.PackageName}' appears to be an Editor package, " +
                        $"but {nameof(info.FolderType)} is '{info.FolderType}' (Expected: '{FolderTypes.Editor}')");
                }
            }

            // When a custom solution is requested, editor packages were already skipped during
            // collection, so this list is empty and the check below cannot fail on them.
            var editorPackages = packageMap.Values.Where(
                x => x.FolderType == FolderTypes.Editor)
                .ToList();

            var editorPackageNames = editorPackages.Select(x => x.PackageName)
                .ToList();

            // Ensure that editor packages are referenced in 'Extras' and not 'Dependencies'
            foreach (var info in packageMap.Values)
            {
                // Editor packages may depend on each other. Only non-editor packages are checked.
                if (!editorPackages.Contains(info))
                {
                    // ExplicitDependencies already includes flattened group dependencies here, so
                    // an editor package reached through a group also fails the check.
                    var offendingDependencies = info.ExplicitDependencies.Where(
                        x => editorPackageNames.Contains(x)).ToList();

                    if (offendingDependencies.Any())
                    {
                        throw new ProjenyException(
                            $"Package '{info.PackageName}': Editor packages ({offendingDependencies.Join(", ")}) should be added to 'Extras', not 'Dependencies'.");
                    }
                }
            }
        }

        /// <summary>
        /// Looks through the whole transitive set, not just direct dependencies, so one project
        /// deep in the chain marks every package above it on the first pass.
        /// </summary>
        bool HasVsProjectDependency(Dictionary<string, PackageSchema> packageMap, PackageSchema packageInfo)
        {
            foreach (var packageName in packageInfo.AllDependenciesRecursive)
            {
                if (packageMap.TryGetValue(packageName, out PackageSchema depInfo) && depInfo.CreateCustomVsProject)
                {
                    return true;
                }
            }

            return false;
        }

        void EnsureAllPackagesExist(Dictionary<string, PackageSchema> packageMap)
        {
            foreach (var info in packageMap.Values)
            {
                Assert.That(
                    Directory.Exists(info.PackageRootPath),
                    $"Could not find directory for package '{info.PackageName}'.");
            }
        }

        void CalculateDependencyList(
            Dictionary<string, PackageSchema> packageMap,
            HashSet<string> inProgress,
            PackageSchema packageInfo)
        {
            var packageName = packageInfo.PackageName;

            // A name already on the recursion path means a cycle. The message lists the packages
            // on the current path.
            if (inProgress.Contains(packageName))
            {
                var listStr = inProgress.MakeList(" -> ");

                Assert.Throw(
                    $"Found circular dependency when processing package '{packageName}'.  Dependency list: {listStr}");
            }

            // A non-empty set means this package was already computed. A package with no
            // dependencies keeps an empty set and is simply recomputed, which again gives an empty
            // result.
            if(packageInfo.AllDependenciesRecursive.Any())
            {
                // This dependency list has already been calculated
                return;
            }

            inProgress.Add(packageName);

            var allDeps = new HashSet<string>();

            foreach(var depName in packageInfo.ExplicitDependencies)
            {
                // The dependency name is recorded even when it is not in the map, such as a
                // skipped package. Only mapped dependencies are recursed into, and their own sets
                // are merged in.
                allDeps.Add(depName);

                if (packageMap.TryGetValue(depName, out PackageSchema depInfo))
                {
                    // The dependency's set is complete after this call, which is why its
                    // AllDependenciesRecursive can be merged right away. Example: A needs B and B
                    // needs C, so B gets {C} and A gets {B, C}.
                    CalculateDependencyList(packageMap, inProgress, depInfo);

                    foreach(var subDepName in depInfo.AllDependenciesRecursive)
                    {
                        allDeps.Add(subDepName);
                    }
                }
            }

            // This should never be called twice for a given package
            Assert.That(packageInfo.AllDependenciesRecursive.IsEmpty());

            packageInfo.AllDependenciesRecursive.Clear();
            // The list is filled from a HashSet, so it holds each name once but in no guaranteed
            // order.
            packageInfo.AllDependenciesRecursive.AddRange(allDeps);

            // Removing the name on the way out leaves only the path from the root in the set. That
            // way, two packages sharing a dependency are not mistaken for a cycle.
            inProgress.Remove(packageName);
        }
    }
}
