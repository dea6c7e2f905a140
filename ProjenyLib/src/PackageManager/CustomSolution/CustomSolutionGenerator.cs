/*
 * Builds the model of a custom Visual Studio solution and writes it out. The model holds four
 * standard projects (Plugins and Assets folders plus their Editor variants) and one project for
 * each package flagged CreateCustomVsProject, all in one map keyed by project name. The
 * constructor fills the map, then collects each project's files, wires up dependencies and
 * attaches a CsProjFile to every project that is not ignored. This order is required because the
 * last step copies the file lists. WriteAllFiles then writes one csproj per project that has a
 * CsProjFile, and finally the solution listing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjenyLib.Util;

namespace ProjenyLib.PackageManager.CustomSolution
{
    /*

    Class to write a custom solution with a csproj file for each package,
     next to the standard Plugins and Assets projects.

    */
    internal class CustomSolutionGenerator
    {
        private readonly IProjectContext _context;
        private readonly bool _isUsingDirectFileReferences;
        /// <summary>
        /// Keyed by CsProjectName, which for package projects is the package name, so dependency
        /// names from a package schema can be looked up directly.
        /// </summary>
        private readonly Dictionary<string, VsProjectInfo> _projectMap;

        // The Unity project folders.
        private static readonly string PluginsProjectName = "PluginsFolder";
        private static readonly string AssetsProjectName = "AssetsFolder";

        // The Editor folders are for libraries with Editor-only scripts.
        private static readonly string AssetsEditorProjectName = "AssetsFolder-Editor";
        private static readonly string PluginsEditorProjectName = "PluginsFolder-Editor";

        public CustomSolutionGenerator(IProjectContext context, bool isUsingDirectFileReferences)
        {
            _context = context;
            _isUsingDirectFileReferences = isUsingDirectFileReferences;

            _projectMap = new Dictionary<string, VsProjectInfo>();
            // Dictionary.Add throws on a repeated name, so two packages with the same name, or a
            // package named like a standard project, make construction fail.
            foreach (var vsProjectInfo in this.PopulateProjectMap())
            {
                _projectMap.Add(vsProjectInfo.CsProjectName, vsProjectInfo);
            }

            // These must stay in this order: InitCsProjFiles copies the file lists filled by the
            // first step, and the ignore flags the first step sets are never cleared later.
            this.InitFilesForAllVsProjects();
            this.InitDependenciesForAllVsProjects();
            this.InitCsProjFiles(_isUsingDirectFileReferences);
        }

        public void WriteAllFiles()
        {
            // Only projects that were not ignored received a CsProjFile, so this is exactly the
            // set to write.
            var projectsToWrite = _projectMap.Values.Where(x => x.CsProjFile != null).ToList();
            if (!projectsToWrite.Any())
            {
                var sln = _context.ProjectSchema.SolutionProjects;
                // The message differs depending on whether SolutionProjects is empty or just
                // matched nothing usable.
                string explanation = sln.IsEmpty() ? "  'SolutionProjects' not specified." : "  Check 'SolutionProjects' for project.";
                throw new ProjenyException("Unable to generate Custom Solution: No csproj files will be generated. " + explanation);
            }

            foreach (VsProjectInfo p in projectsToWrite)
            {
                // After CheckCsProjRequired only Custom projects can hold a CsProjFile, so
                // PackageSchema is non-null here.
                var pc = new PackageContext(_context, p.CsProjFile.CsProjInfo.PackageSchema);
                CsProjWriter.WriteCsProj(pc, p.CsProjFile);
            }

            // The solution is written after all csproj files and lists only these projects.
            VsSolutionWriter.WriteSolution(_context, projectsToWrite);
        }

        private IEnumerable<VsProjectInfo> PopulateProjectMap()
        {
            // Standard projects carry no PackageSchema; their csproj goes into the expanded
            // Plugins or project Assets folder.
            yield return VsProjectUtil.CreateStandardProjectInfo(_context, PluginsProjectName, "[PluginsDir]");
            yield return VsProjectUtil.CreateStandardProjectInfo(_context, PluginsEditorProjectName, "[PluginsDir]");
            yield return VsProjectUtil.CreateStandardProjectInfo(_context, AssetsProjectName, "[ProjectAssetsDir]");
            yield return VsProjectUtil.CreateStandardProjectInfo(_context, AssetsEditorProjectName, "[ProjectAssetsDir]");

            foreach (var pkg in _context.ProjectSchema.Packages.Values)
            {
                // Packages without this flag get no project of their own, and their folders are
                // not excluded from the standard projects.
                if (pkg.CreateCustomVsProject)
                {
                    var pc = new PackageContext(_context, pkg);
                    yield return VsProjectUtil.CreateCustomProjectInfo(pc, _isUsingDirectFileReferences);
                }
            }
        }

        // Exclude each package folder, because each library within package folders has its own csproj.
        private List<string> CollectExcludeDirs()
        {
            Assert.That(_projectMap.Any(), "_projectMap not initialized.");
            List<string> result = new List<string>();
            // First collect all package folders there might be.
            foreach (var pair in _projectMap)
            {
                var pkgInfo = pair.Value.PackageSchema;
                // Standard entries have no PackageSchema and are skipped, so only the package
                // roots of custom projects are collected.
                if (pkgInfo == null)
                {
                    continue;
                }

                var pc = new PackageContext(_context, pkgInfo);
                // Exclude each package folder, because each library within package folders has its own csproj.
                var dir = pc.Vars.ExpandPath("[ProjectPackageRoot]");
                result.Add(dir);
            }

            return result;
        }

        private List<string> CollectExcludeDirs(IPackageContext packageContext)
        {
            var result = new List<string>();
            // Only applies when the package sets CsExcludeUnityEditorFolders; otherwise the list
            // is empty and nothing is excluded.
            if (packageContext.PackageInfo.CsExcludeUnityEditorFolders)
            {
                var packageRootDir = packageContext.Vars.ExpandPath("[ProjectPackageRoot]");
                // Searches every depth, and the name test ignores case, so a folder like
                // Pkg\Scripts\editor is excluded too.
                var allDirs = Directory.GetDirectories(packageRootDir, "*", SearchOption.AllDirectories);
                foreach (var dir in allDirs)
                {
                    var comparer = StringComparer.OrdinalIgnoreCase;
                    var dirName = Path.GetFileName(dir);
                    if (comparer.Equals(dirName, "Editor"))
                    {
                        // Used only for the log line: the package root's folder name joined with
                        // the path below it, for example MyPkg\Scripts\Editor.
                        var debugName = Path.Combine(
                            Path.GetFileName(packageRootDir),
                            PathUtil.GetRelativePath(packageRootDir, dir)
                        );
                        packageContext.Log.Verbose("Excluding scripts from " + debugName);
                        result.Add(dir);
                    }
                }
            }

            return result;
        }

        private void InitFilesForAllVsProjects()
        {
            Assert.That(_projectMap.Any(), "_projectMap not initialized.");
            // The same package-root list serves all four standard projects.
            var allExcludeDirs = this.CollectExcludeDirs();

            // Plugins projects
            {
                this.InitFilesForVsProject(_projectMap[PluginsEditorProjectName], allExcludeDirs, isEditor: true);
                this.InitFilesForVsProject(_projectMap[PluginsProjectName], allExcludeDirs, isEditor: false);
            }

            // Assets projects also exclude the Plugins folder
            {
                var pluginsDir = _context.Vars.ExpandPath("[PluginsDir]");
                // The Plugins folder is added on top of the package roots. It only stops the walk
                // if it equals a visited directory string exactly, because AddCsFilesInDirectory
                // compares strings.
                var assetsExcludeDirs = LinqExtensions.Append(allExcludeDirs, pluginsDir);

                this.InitFilesForVsProject(_projectMap[AssetsProjectName], assetsExcludeDirs, isEditor: false);
                this.InitFilesForVsProject(_projectMap[AssetsEditorProjectName], assetsExcludeDirs, isEditor: true);
            }

            foreach (var pair in _projectMap)
            {
                var csprojInfo = pair.Value;
                // Package projects use their own exclude list, only the package's Editor folders,
                // not the package roots collected above.
                if (csprojInfo.ProjectType == ProjectTypes.Custom ||
                    csprojInfo.ProjectType == ProjectTypes.CustomEditor)
                {
                    var packageContext = new PackageContext(_context, csprojInfo.PackageSchema);
                    var excludeDirs = this.CollectExcludeDirs(packageContext);
                    var isEditor = csprojInfo.ProjectType == ProjectTypes.CustomEditor;
                    InitFilesForVsProject(packageContext, csprojInfo, excludeDirs, isEditor,
                        _isUsingDirectFileReferences);
                }
            }
        }

        private void InitFilesForVsProject(VsProjectInfo projectInfo, IEnumerable<string> excludeDirs, bool isEditor)
        {
            var packageContext = new PackageContext(_context, projectInfo.PackageSchema);
            InitFilesForVsProject(packageContext, projectInfo, excludeDirs, isEditor, _isUsingDirectFileReferences);
        }

        private static void InitFilesForVsProject(IPackageContext context, VsProjectInfo projectInfo,
            IEnumerable<string> excludeDirs, bool isEditor, bool isUsingDirectFileReferences)
        {
          
            string projectDir;
            bool includeYaml;

            // Package projects scan their package: the schema's parent dir when direct file
            // references are used, otherwise the expanded package root. Standard projects scan the
            // folder their csproj is written to.
            if (projectInfo.ProjectType == ProjectTypes.Custom || projectInfo.ProjectType == ProjectTypes.CustomEditor)
            {
                projectDir = isUsingDirectFileReferences
                    ? projectInfo.PackageSchema.ProjectPackageParentDir
                    : context.Vars.ExpandPath("[ProjectPackageRoot]");
                // Only package projects pick up .yaml files.
                includeYaml = true;
            }
            else
            {
                projectDir = Path.GetDirectoryName(projectInfo.OutputPath);
                includeYaml = false;
            }

            var csFilesInProject =
                VsProjectUtil.CollectCsFilesInDirectory(projectDir, excludeDirs, isEditor, includeYaml);
            projectInfo.Files = csFilesInProject;

            // Keep track of the relative paths to folders we are excluding. 
            foreach (var excludeDir in excludeDirs)
            {
                // Only exclude dirs that lie inside projectDir are recorded, as paths relative to
                // it.
                var isSubPath = PathUtil.IsSubPath(projectDir, excludeDir);
                if (isSubPath)
                {
                    var relativeExcludedPath = PathUtil.GetRelativePath(projectDir, excludeDir);
                    projectInfo.ExcludeFolders.Add(relativeExcludedPath);
                }
            }

            // A scan that found no files, or only the package config file, marks the project
            // ignored. The flag is only ever set here, never reset to false.
            if (VsProjectUtil.InferIsIgnored(csFilesInProject))
            {
                projectInfo.IsIgnored = true;
            }
        }

        private void InitDependenciesForAllVsProjects()
        {
            Assert.That(_projectMap.Any(), "_projectMap not initialized.");

            // First, init dependencies of csproj files.
            var projectMap = _projectMap;
            foreach (var csprojInfo in projectMap.Values)
            {
                if (csprojInfo.ProjectType == ProjectTypes.Custom ||
                    csprojInfo.ProjectType == ProjectTypes.CustomEditor)
                {
                    // Only packages flagged CreateCustomVsProject were added as Custom or
                    // CustomEditor entries, so this holds.
                    Assert.That(csprojInfo.PackageSchema.CreateCustomVsProject);
                    csprojInfo.Dependencies = GetProjectDependencies(projectMap, csprojInfo);
                }
            }

            // Now add the known project dependencies:

            // Dependencies between editor and non-editor projects
            List<VsProjectInfo> prebuilts = projectMap.Values.Where(x => x.ProjectType == ProjectTypes.Prebuilt)
                .ToList();
            // These are the package projects located in the Plugins folder, editor or not; the
            // Plugins Editor project depends on every one of them.
            List<VsProjectInfo> allPlugins = projectMap.Values.Where(x => x.PackageSchema != null)
                .Where(x => x.PackageSchema.CreateCustomVsProject && x.PackageSchema.IsPluginsDir)
                .ToList();

            // Project: PluginsProject
            {
                var proj = projectMap[PluginsProjectName];
                // Replaces the list rather than appending to it, so Plugins depends only on the
                // prebuilt projects.
                proj.Dependencies = prebuilts;
            }

            // Project: PluginsEditorProject
            {
                var proj = projectMap[PluginsEditorProjectName];
                proj.Dependencies.Add(projectMap[PluginsProjectName]);
                proj.Dependencies.AddRange(prebuilts);
                proj.Dependencies.AddRange(allPlugins);
            }

            // Project: Assets
            {
                var proj = projectMap[AssetsProjectName];
                proj.Dependencies.Add(projectMap[PluginsProjectName]);
                proj.Dependencies.AddRange(prebuilts);
            }

            // Project: AssetsEditor
            {
                var proj = projectMap[AssetsEditorProjectName];
                proj.Dependencies.Add(projectMap[AssetsProjectName]);
                proj.Dependencies.Add(projectMap[PluginsEditorProjectName]);
                // Copies the Assets list set just above, so this block must stay after it. For
                // example, Assets = [PluginsFolder, prebuilts…] gives AssetsEditor =
                // [AssetsFolder, PluginsFolder-Editor, PluginsFolder, prebuilts…].
                proj.Dependencies.AddRange(projectMap[AssetsProjectName].Dependencies);
            }
        }

        private void CheckCsProjRequired()
        {
            // Both Editor standard projects always end up ignored.
            _projectMap[PluginsEditorProjectName].IsIgnored = true;
            _projectMap[AssetsEditorProjectName].IsIgnored = true;

            foreach (VsProjectInfo csprojInfo in _projectMap.Values)
            {
                bool include = false;

                // Only Custom projects can be kept, and only if the package is a code assembly or
                // forced to be one. Standard and CustomEditor projects always end up ignored. A
                // project already flagged stays ignored, because this step only adds the flag.
                if (csprojInfo.ProjectType == ProjectTypes.Custom)
                {
                    if (csprojInfo.PackageSchema.IsCodeAssembly)
                    {
                        include = true;
                    }

                    if (csprojInfo.PackageSchema.ForceIsCodeAssembly)
                    {
                        include = true;
                    }
                }
                
                if (!include)
                {
                    csprojInfo.IsIgnored = true;
                }
            }
        }

        private void InitCsProjFiles(bool isUsingDirectFileReferences)
        {
            var pc = _context;
            // Throws unless the project schema asks for a custom solution.
            if (!pc.ProjectSchema.CreateCustomVsSolution)
            {
                throw new ProjenyException("Custom (non-Unity) project expected.");
            }

            {
                this.CheckCsProjRequired();

                foreach (var csproInfo in _projectMap.Values)
                {
                    if (csproInfo.IsIgnored) continue;
                    List<ReferenceInfo> refItems = this.IncludeRefsFromProject(csproInfo);

                    var item = new CsProjFile();
                    item.CsProjInfo = csproInfo;
                    item.RefItems = refItems;
                    item.Files = csproInfo.Files;

                    // Stops a second run from attaching another file to the same project.
                    Assert.IsNull(csproInfo.CsProjFile);
                    csproInfo.CsProjFile = item;
                }
            }
        }

        private static List<VsProjectInfo> GetProjectDependencies(Dictionary<string, VsProjectInfo> projectMap,
            VsProjectInfo csprojInfo)
        {
            var packageInfo = csprojInfo.PackageSchema;
            Assert.IsNotNull(packageInfo);

            var dependencies = new List<VsProjectInfo>();
            {
                bool isEditor = csprojInfo.ProjectType == ProjectTypes.CustomEditor;
                if (isEditor)
                {
                    // Editor project depends on the editor and non-editor projects.
                    dependencies.Add(projectMap[PluginsProjectName]);
                    dependencies.Add(projectMap[PluginsEditorProjectName]);
                    // Packages inside the Plugins folder never depend on the Assets projects.
                    if (!packageInfo.IsPluginsDir)
                    {
                        dependencies.Add(projectMap[AssetsProjectName]);
                        dependencies.Add(projectMap[AssetsEditorProjectName]);
                    }
                }
                else
                {
                    // Non-editor project depends on non-editor projects only.
                    dependencies.Add(projectMap[PluginsProjectName]);
                    if (!packageInfo.IsPluginsDir)
                    {
                        dependencies.Add(projectMap[AssetsProjectName]);
                    }
                }

                // Typical dependencies
                foreach (var pkgName in packageInfo.AllDependenciesRecursive)
                {
                    // Asserts each name is new to the list, whether it clashes with a standard
                    // project or repeats within the recursive list.
                    Assert.That(!dependencies.Select(x => x.CsProjectName).Contains(pkgName));
                    // Names with no entry in the map, such as packages without
                    // CreateCustomVsProject, are skipped.
                    if (projectMap.TryGetValue(pkgName, out VsProjectInfo pkgInfo))
                    {
                        dependencies.Add(pkgInfo);
                    }
                }
            }

            return dependencies;
        }

        private List<ReferenceInfo> IncludeRefsFromProject(VsProjectInfo customProject)
        {
            var allRefs = new List<ReferenceInfo>();
            // Combines the package's own references with those of each explicit dependency that
            // has a project. The lists are concatenated as they are, without removing repeats.
            allRefs.AddRange(this.IncludeRefsFromProject(customProject.PackageSchema));

            foreach (var name in customProject.PackageSchema.ExplicitDependencies)
            {
                // Skips an explicit dependency that has no project of its own in the map.
                if (_projectMap.TryGetValue(name, out VsProjectInfo depProject))
                {
                    allRefs.AddRange(this.IncludeRefsFromProject(depProject.PackageSchema));
                }
            }

            return allRefs;
        }

        private List<ReferenceInfo> IncludeRefsFromProject(PackageSchema packageInfo)
        {
            var packageContext = new PackageContext(_context, packageInfo);
            return IncludeRefsFromProject(packageContext);
        }

        private static List<ReferenceInfo> IncludeRefsFromProject(IPackageContext pc)
        {
            HashSet<string> dontLits = new HashSet<string>();
            var packageFolderPath = pc.Vars.ExpandPath(pc.PackageInfo.PackageRootPath);

            // Collects all .dll file references.
            var allDllFiles = Directory.GetFiles(packageFolderPath, "*.dll", SearchOption.AllDirectories);
            // Paths go into a set, so a dll found both by the folder scan and by
            // NuGetUtil.CollectAssemblyFiles is kept once, provided the path strings match
            // exactly.
            foreach (var filePath in allDllFiles)
            {
                dontLits.Add(filePath);
            }

            var collectAssemblyFiles = ProjenyLib.Util.NuGetUtil.CollectAssemblyFiles(pc, pc.PackageInfo);
            foreach (var dllPath in collectAssemblyFiles)
            {
                dontLits.Add(dllPath);
            }

            var refItems = new List<ReferenceInfo>();
            foreach (var filePath in dontLits)
            {
                // Only files that IsDotNetAssembly accepts become references. For example,
                // C:\Pkg\Lib\Foo.dll gives Name Foo and keeps the full path as HintPath.
                if (!pc.Sys.IsDotNetAssembly(filePath))
                {
                    continue;
                }
    
                var name = Path.GetFileNameWithoutExtension(filePath);
                string hintPath = filePath;
                refItems.Add(new ReferenceInfo { Name = name, HintPath = hintPath });
            }

            return refItems;
        }
    }
}
