/*
 * Tests for the Projeny project tooling. Each one builds on a new ProjenyFolder that the test
 * fills with settings and package files before opening a context on it. A ProjectContext reads its
 * project's YAML settings and packages, and the tests drive its schema, creation, deletion,
 * solution generation and dependency-tree printing. Other tests cover NuGet version ranges and the
 * build command line round trip. Logged output is checked by attaching to Logger.Shared's line
 * event, which all code shares, so every handler is detached in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ProjenyLib;
using ProjenyLib.BuildManager;
using ProjenyLib.PackageManager;
using ProjenyLib.Util;
using Xunit;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time. These share Logger.Shared and, in the last
    /// test, the process's current directory, so running them in parallel would mix their output.
    /// </summary>
    [Collection("Projeny")]
    public class ProjenyTests
    {
        [Fact]
        public void ProjectSettingsFromSeveralFilesAreMergedAndTheirPackagesLoaded()
        {
            // Each test writes only the files it needs on top of what a new folder already holds.
            // App and Core are never written here, yet the assertions expect them to exist.
            using var folder = new ProjenyFolder();
            folder.Write("UnityProjects/Demo-custom.yaml", "Packages:\n  - Tools\n");
            folder.Write("Packages/Tools/ProjenyPackage.yaml", "Dependencies:\n  - Core\n");

            // Demo's packages come from more than one file: App is expected as a direct dependency
            // although only Demo-custom.yaml, listing Tools, is written here, so both lists are
            // merged with App first.
            var project = new ProjectContext(folder.OpenContext(), "Demo", Platforms.Windows);
            var schema = project.ProjectSchema;

            Assert.Equal(new[] { "App", "Tools" }, schema.DirectDependencies);
            // Packages is keyed by name with no fixed order, so the keys are sorted first. Core
            // appears only through Tools' own Dependencies, so dependencies of packages are
            // followed too.
            Assert.Equal(new[] { "App", "Core", "Tools" }, schema.Packages.Keys.OrderBy(x => x));
            Assert.Equal(new[] { "Core" }, schema.Packages["Tools"].DirectDependencies);
            // PackageRootPath is passed through GetFullPath so it compares with the absolute path
            // that PathOf gives.
            Assert.Equal(folder.PathOf("Packages/Core"), Path.GetFullPath(schema.Packages["Core"].PackageRootPath));
        }

        [Fact]
        public void AMissingPackageIsReportedByName()
        {
            using var folder = new ProjenyFolder();
            folder.Write("UnityProjects/Broken.yaml", "Packages:\n  - App\n  - Ghost\n");

            // Building the context does not fail. The error only surfaces when ProjectSchema is
            // read and Ghost, which has no folder under Packages, cannot be resolved.
            var project = new ProjectContext(folder.OpenContext(), "Broken", Platforms.Windows);

            var e = Assert.Throws<ProjenyException>(() => project.ProjectSchema);
            Assert.Contains("'Ghost'", e.Message);
        }

        [Fact]
        public void CreateProjectWritesItsSettingsAndLinksItsPackages()
        {
            using var folder = new ProjenyFolder();
            // Only the two default template packages are written. The new project's settings must
            // list one package made from each.
            folder.Write("Templates/DefaultProjectSettingsPackage/ProjenyPackage.yaml", "FolderType: ProjectSettings\n");
            folder.Write("Templates/DefaultProjectSettingsPackage/ProjectVersion.txt", "1\n");
            folder.Write("Templates/DefaultUnityPackagesPackage/ProjenyPackage.yaml", "FolderType: UnityPackages\n");
            using var shell = new ShellStandIn(folder);

            var project = new ProjectContext(folder.OpenContext(), "Fresh", Platforms.Windows);
            // The argument is passed as null. CreateProject writes UnityProjects/Fresh.yaml and
            // links the packages into the project's platform folder.
            project.CreateProject(null);

            var settings = YamlSerializer.DeserializeFile<ProjectSettings_Yaml>(folder.PathOf("UnityProjects/Fresh.yaml"));
            // Package names are built from the project name, one per template, with settings first
            // and Unity packages second.
            Assert.Equal(new[] { "Galmelia.Fresh.ProjectSettings", "Galmelia.Fresh.UnityPackages" }, settings.Packages);
            // [ProjectPlatformRoot] is expanded through the project's own variables, so the path
            // follows the project name Fresh and the Windows platform.
            var linkedSettings = Path.Combine(project.Vars.ExpandPath("[ProjectPlatformRoot]"), "ProjectSettings");
            Assert.Equal("1\n", File.ReadAllText(Path.Combine(linkedSettings, "ProjectVersion.txt")));
            // The settings folder must be a junction, not a copy: the file is read through it and
            // IsJunction confirms the link.
            Assert.True(project.Sys.IsJunction(linkedSettings));

            // A new context for the same project name must refuse to create the project a second
            // time.
            var again = new ProjectContext(folder.OpenContext(), "Fresh", Platforms.Windows);
            Assert.Throws<ProjenyException>(() => again.CreateProject(null));
        }

        [Fact]
        public void DeleteProjectRemovesItsFolderAndSettings()
        {
            using var folder = new ProjenyFolder();
            // A file inside the project folder checks that deletion removes a folder that is not
            // empty.
            folder.Write("UnityProjects/Demo/Notes.txt", "kept with the project\n");

            var project = new ProjectContext(folder.OpenContext(), "Demo", Platforms.Windows);
            project.DeleteProject();

            Assert.False(Directory.Exists(folder.PathOf("UnityProjects/Demo")));
            Assert.False(File.Exists(folder.PathOf("UnityProjects/Demo.yaml")));
            // Packages the project used are shared, so they must survive the project's deletion.
            Assert.True(File.Exists(folder.PathOf("Packages/App/App.cs")));
        }

        [Fact]
        public void UpdateCustomSolutionWritesTheSolutionAndAProjectPerPackage()
        {
            using var folder = new ProjenyFolder();
            // [ProjectList] and [PostSolution] are the template's placeholders. The written
            // solution is matched with regular expressions because project GUIDs and paths vary.
            folder.Write("Templates/Solution.sln", "Microsoft Visual Studio Solution File\n[ProjectList]Global\n[PostSolution]EndGlobal\n");
            folder.Write("Templates/Project.csproj",
                "<Project Sdk=\"Microsoft.NET.Sdk\">\n  <PropertyGroup>\n    <AssemblyName>Template</AssemblyName>\n    <OutputPath>bin</OutputPath>\n  </PropertyGroup>\n</Project>\n");
            // Both template paths use [ProjenyTemplatesDir], which the project's variables expand
            // to the Templates folder written above.
            folder.Write("UnityProjects/Sln.yaml",
                "Packages:\n  - App\nCsSolutionTemplatePath: '[ProjenyTemplatesDir]/Solution.sln'\nCsProjectTemplatePath: '[ProjenyTemplatesDir]/Project.csproj'\n");
            using var shell = new ShellStandIn(folder);

            var project = new ProjectContext(folder.OpenContext(), "Sln", Platforms.Windows);
            project.UpdateProjectJunctions();
            // The junctions are brought up to date before the solution is generated from the
            // project's packages.
            project.UpdateCustomSolution();

            var solution = File.ReadAllText(project.Vars.ExpandPath("[SolutionPath]"));
            Assert.Matches("Project\\(\"\\{[^}]+\\}\"\\) = \"App\", \"[^\"]*App\\.csproj\"", solution);
            Assert.Matches("Project\\(\"\\{[^}]+\\}\"\\) = \"Core\", \"[^\"]*Core\\.csproj\"", solution);

            // Each package gets a .csproj in its own folder, with AssemblyName replaced by the
            // package name. App references Core because it depends on Core, and Core depends on
            // nothing, so it has no ProjectReference.
            var appProject = File.ReadAllText(folder.PathOf("Packages/App/App.csproj"));
            Assert.Contains("<AssemblyName>App</AssemblyName>", appProject);
            Assert.Matches("<ProjectReference Include=\"[^\"]*Core\\.csproj\"", appProject);
            Assert.DoesNotContain("ProjectReference", File.ReadAllText(folder.PathOf("Packages/Core/Core.csproj")));
        }

        [Fact]
        public void ListAllProjectsNamesEachProjectOfItsFolder()
        {
            using var folder = new ProjenyFolder();
            folder.Write("UnityProjects/Demo-custom.yaml", "Packages:\n  - App\n");
            var lines = new List<string>();
            // Lines are captured through the shared logger's event. The handler is removed in
            // finally so later tests don't collect into this list.
            System.EventHandler<Logger.WriteLineEventArgs> capture = (sender, args) => lines.Add(args.Message);
            Logger.Shared.OnWriteLine += capture;
            try
            {
                folder.OpenContext().ListAllProjects();
            }
            finally
            {
                Logger.Shared.OnWriteLine -= capture;
            }

            Assert.Contains(lines, x => x.Contains("Found 2 Projects:"));
            // Project names are listed indented by four spaces. TrimEnd drops trailing whitespace
            // so the compare is exact.
            Assert.Contains(lines, x => x.TrimEnd() == "    Demo");
        }

        [Fact]
        public void NuGetVersionsAndRangesParseAndMatch()
        {
            // Delegates to NuGetUnitTests.RunUnitTests. The test passes as long as that call
            // returns without throwing.
            NuGetUnitTests.RunUnitTests();
        }

        [Fact]
        public void AVersionRangeExcludesItsOpenUpperBound()
        {
            // The square bracket includes 1.0 and the round parenthesis excludes 2.0, so 1.9.9 is
            // in the range and 2.0 is out.
            var range = NuGetVersionRange.Parse("[1.0,2.0)");

            Assert.True(range.Contains(NuGetVersion.Parse("1.0")));
            Assert.True(range.Contains(NuGetVersion.Parse("1.9.9")));
            Assert.False(range.Contains(NuGetVersion.Parse("2.0")));
            // Of 0.9, 1.9 and 2.0, only 1.9 lies in [1.0,2.0), so the best match is at index 1.
            Assert.Equal(1, NuGetUtil.FindBestMatchIndex(range,
                new[] { "0.9", "1.9", "2.0" }.Select(NuGetVersion.Parse).ToList()));
        }

        [Fact]
        public void BuildContextArgumentsGoToTheCommandLineAndBack()
        {
            using var folder = new ProjenyFolder();
            // ProductBuildId is not passed in. The parsed value DemoProduct must therefore come
            // from the folder's settings through the context.
            var build = new BuildContext(folder.OpenContext(), "DemoBuild", "feature/x", isRelease: true, platform: Platforms.Android);

            var commandLine = build.MakeCommandLineArgs();
            // Splits the command line the way a shell does: a quoted run yields its text without
            // the quotes, and anything else yields a run of non-space characters. For instance,
            // -prjBranch "feature/x" gives -prjBranch and feature/x.
            var args = Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            var parsed = BuildContextArgs.FromCommandLineArgs(args);

            Assert.Equal("DemoBuild", parsed.BuildId);
            Assert.Equal("DemoProduct", parsed.ProductBuildId);
            Assert.Equal("feature/x", parsed.Branch);
            Assert.True(parsed.IsRelease);
            Assert.False(parsed.IsFinal);
            Assert.Equal(Platforms.Android, parsed.Platform);
            // Arguments with no -prj options parse to null rather than throwing.
            Assert.Null(BuildContextArgs.FromCommandLineArgs(new[] { "--frames", "3" }));
        }

        [Fact]
        public void AMissingBuildArgumentIsNamed()
        {
            // Every option except -prjPlatform is given, so the error must name that one.
            var e = Assert.Throws<ProjenyException>(() => BuildContextArgs.FromCommandLineArgs(
                new[] { "-prjBuildId", "A", "-prjProductBuildId", "A", "-prjBranch", "main", "-prjIsRelease", "True", "-prjIsFinal", "False" }));

            Assert.Contains("-prjPlatform", e.Message);
        }

        /// <summary>
        /// The example of README.md ("ProjenyLib"), line for line, on the folder it describes.
        /// </summary>
        [Fact]
        public void TheReadmeExamplePrintsTheDependencyTreeOfItsFolder()
        {
            using var folder = new ProjenyFolder();
            var root = folder.Root;
            var lines = new List<string>();
            System.EventHandler<Logger.WriteLineEventArgs> capture = (sender, args) => lines.Add(args.Message);
            Logger.Shared.OnWriteLine += capture;
            // The current directory is process-wide. It is saved here and restored in finally
            // because the README example runs from Src/Projeny.
            var before = Directory.GetCurrentDirectory();
            try
            {
                // README.md, ProjenyLib example:
                Directory.SetCurrentDirectory(Path.Combine(root, "Src", "Projeny"));
                var console = new ConsoleLogWriter();
                // The console writer is attached as in the README, while the capture handler added
                // earlier still receives the same lines.
                Logger.Shared.OnWriteLine += console.Log_OnWriteLine;
                // The context is opened from the folder's Projeny.yaml by absolute path, so it
                // does not depend on the directory change above.
                var projeny = new ProjenyContext(Path.Combine(root, "Projeny.yaml"));
                var project = new ProjectContext(projeny, "Demo", Platforms.Windows);
                project.PrintDependencyTree();

                Logger.Shared.OnWriteLine -= console.Log_OnWriteLine;
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
                Logger.Shared.OnWriteLine -= capture;
            }

            var tree = lines.Find(x => x.Contains("Dependency Tree for 'Demo':"));
            Assert.NotNull(tree);
            // Line endings are normalised to \n so the expected text matches on any platform. App
            // hangs from the project, and Core sits one level below App.
            Assert.Contains("\n    |-App\n    .    |-Core\n", tree.Replace("\r\n", "\n"));
        }
    }
}
