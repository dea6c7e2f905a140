/*
 * Creates, opens and runs unit-test packages and projects that follow a naming rule: a test name
 * is its source name plus UnitTestsPackageSuffix, compared without regard to case. A test package
 * is a new package built from the NUnit project template, explicitly depending on its source
 * packages, with a template test file copied in. A test project lists the source packages plus
 * whichever of their test packages exist, and is created for one fixed platform through
 * FlashProjectSettings. A source can be a project (all its packages), a single package, or 'all',
 * meaning every package that already has a test package. Running tests builds the test project and
 * runs the NUnit console on each test DLL in its bin folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ProjenyLib.BuildManager;
using ProjenyLib.PackageManager;

namespace ProjenyLib.PackageManager
{
    public static class UnitTests
    {
        /// <summary>
        /// Used for creating, opening and running test projects, so all three resolve the same
        /// platform.
        /// </summary>
        static readonly Platforms DefaultTestPlatform = Platforms.Windows;

        /// <summary>
        /// Case-insensitive suffix check used by the make and strip helpers, so a name already
        /// carrying the suffix in any case is left unchanged by MakeUnitTestName.
        /// </summary>
        public static bool IsUnitTestName(string value)
        {
            return value.EndsWith(ProjenyConstants.UnitTestsPackageSuffix, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string MakeUnitTestName(string value)
        {
            if (IsUnitTestName(value))
            {
                return value;
            }

            return value + ProjenyConstants.UnitTestsPackageSuffix;
        }

        public static string StripUnitTestName(string value)
        {
            if (!IsUnitTestName(value))
            {
                return value;
            }

            // Cuts exactly the suffix length from the end; for example, a 13-character name with a
            // 6-character suffix keeps its first 7 characters.
            return value.Remove(value.Length - ProjenyConstants.UnitTestsPackageSuffix.Length);
        }

        /// <summary>
        /// Checks that the test name has the suffix and that its source package exists, then
        /// resolves the source argument to package names, which may not itself be a test name.
        /// </summary>
        public static void CreateUnitTestPackage(IProjenyContext context, string testPackageName, string sourceProjectOrPackage)
        {
            VerifyTestPackageName(context, testPackageName);
            if (string.IsNullOrEmpty(sourceProjectOrPackage))
            {
                throw new ArgumentNullException(nameof(sourceProjectOrPackage));
            }
            Assert.That(!IsUnitTestName(sourceProjectOrPackage));
            // Materialized before the new package is created, so the dependency list does not
            // change while it is being written.
            var sourcePackageNames = EnumerateSourcePackages(context, sourceProjectOrPackage).ToList();
            CreateUnitTestPackage(context, testPackageName, sourcePackageNames);
        }

        /// <summary>
        /// Both names must be non-empty, the test name must carry the suffix and the source must
        /// not; the source is resolved to packages before anything is created.
        /// </summary>
        public static void CreateUnitTestProject(IProjenyContext context, string testProjectName, string sourceProjectOrPackage)
        {
            if (string.IsNullOrEmpty(testProjectName))
            {
                throw new ArgumentNullException(nameof(testProjectName));
            }
            if (string.IsNullOrEmpty(sourceProjectOrPackage))
            {
                throw new ArgumentNullException(nameof(sourceProjectOrPackage));
            }
            Assert.That(IsUnitTestName(testProjectName));
            Assert.That(!IsUnitTestName(sourceProjectOrPackage));

            var sourcePackageNames = EnumerateSourcePackages(context, sourceProjectOrPackage).ToList();

            CreateUnitTestProject(context, testProjectName, sourcePackageNames);
        }

        static void CreateUnitTestPackage(IProjenyContext context,
            string testPackageName, IEnumerable<string> sourcePackageNames)
        {
            Assert.That(IsUnitTestName(testPackageName),
                        $"Unit test package names are expected to end with '{ProjenyConstants.UnitTestsPackageSuffix}' (was '{testPackageName}')");

            var packageSettings = new PackageSettings_Yaml();
            packageSettings.CsProjectTemplatePath = "[ProjenyTemplatesDir]/CsProjectTemplate_NUnit.csproj";
            packageSettings.ExplicitDependencies = new List<string>();
            // Every source package becomes an explicit dependency, so the tests can reference
            // them.
            packageSettings.ExplicitDependencies.AddRange(sourcePackageNames);

            CreateProjectImplementation.CreatePackage(context, testPackageName, packageSettings, out var packageDir);
            // The template test file is copied into the new package folder under its own file
            // name.
            var testAssemblyPath = context.Vars.ExpandPath("[ProjenyTemplatesDir]/UnitTest.cs");
            var testAssemblyFileName = Path.GetFileName(testAssemblyPath);

            var testAssemblyOutputPath = Path.Combine(packageDir, testAssemblyFileName);
            context.Sys.CopyFile(testAssemblyPath, testAssemblyOutputPath);
        }

        static void CreateUnitTestProject(IProjenyContext context,
            string testProjectName, IEnumerable<string> sourcePackageNames)
        {
            Assert.That(IsUnitTestName(testProjectName),
                        $"Unit test project names are expected to end with '{ProjenyConstants.UnitTestsPackageSuffix}' (was '{testProjectName}'");
            // Keeps only source packages whose test package already exists; if none do, this
            // throws before any project is created.
            var testPackages = EnumerateTestPackages(context, sourcePackageNames).ToList();
            if (testPackages.IsEmpty())
            {
                throw new ProjenyException($"No '{ProjenyConstants.UnitTestsPackageSuffix}' packages found for '{testProjectName}'");
            }

            var projectSettings = new ProjectSettings_Yaml();
            projectSettings.CsProjectTemplatePath = "[ProjenyTemplatesDir]/CsProjectTemplate_NetSdk.csproj";

            projectSettings.Packages = new List<string>();
            // Sources are listed first, then their test packages.
            projectSettings.Packages.AddRange(sourcePackageNames);
            projectSettings.Packages.AddRange(testPackages);
            var flashSettings = new FlashProjectSettings();
            flashSettings.ProjectSettings = projectSettings;
            flashSettings.CreateFlashProject(context, testProjectName, DefaultTestPlatform);
        }

        public static void OpenUnitTestProject(IProjenyContext context, string testProjectName)
        {
            var tc = new ProjectContext(context, testProjectName, DefaultTestPlatform);
            tc.OpenCustomSolution();
        }

        /// <summary>
        /// Builds the test project for DefaultTestPlatform, then searches its generic bin folder
        /// and all subfolders for DLLs whose names end with the test suffix and runs them one at a
        /// time. A failing DLL throws, which stops the remaining ones.
        /// </summary>
        static void RunUnitTests(IProjenyContext context, string testProjectName)
        {
            // These unit test specific projects are setup as .net projects which
            // we can run the unit tests on top of
            var projectContext = new ProjectContext(context, testProjectName, DefaultTestPlatform);

            var buildContext = new BuildContext(projectContext, testProjectName, null, false, false, false, DefaultTestPlatform);
            BuildManager.BuildManager.UpdateBuild(buildContext);
            var projBinDir = buildContext.GenericBinDir;

            // The NUnit settings have already been setup in the project template so as long as we follow the convention
            // of naming our test assemblies as SomePackageName.Tests we can
            // just find the DLL here and run tests on it
            var assemblies = Directory.GetFiles(
                projBinDir, $"*{ProjenyConstants.UnitTestsPackageSuffix}.dll", SearchOption.AllDirectories);

            foreach (var dllPath in assemblies)
            {
                RunUnitTestsOnDll(context, dllPath);
            }
        }

        /// <summary>
        /// Runs the NUnit console from the tools folder on one DLL and writes its XML result to the
        /// external logs folder under the assembly name. Output and error streams are redirected
        /// and read to the end before waiting for exit. Exit code zero logs the output; any other
        /// code throws with the error text. Every exception is logged with its stack trace and
        /// rethrown.
        /// </summary>
        static void RunUnitTestsOnDll(IProjenyContext context, string dllPath)
        {
            var assemblyFileName = Path.GetFileNameWithoutExtension(dllPath);
            var outputPath = context.Vars.ExpandPath($"[ExternalLogsDir]/UnitTests/{assemblyFileName}.xml");
            var consolePath = context.Vars.ExpandPath("[ToolsDir]/NUnit.ConsoleRunner/tools/nunit3-console.exe");
            context.Log.Info($"Starting tests for {assemblyFileName}. Output: {outputPath}");

            var processStartInfo = new ProcessStartInfo
            {
                FileName = consolePath,
                Arguments = $"\"{dllPath}\" --result=\"{outputPath}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            var process = new Process();
            process.StartInfo = processStartInfo;

            using (process)
            {
                try
                {
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        context.Log.Info(output);
                    }
                    else
                    {
                        throw new ProjenyException("NUnit tests failed: " + error);
                    }
                }
                catch (Exception err)
                {
                    context.Log.Error($"Error running NUnit tests: {err.Message}\n{err.StackTrace}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Lazy: a test package's existence is checked only as the caller enumerates; for example,
        /// sources A and B where only A's test package exists yield just A's test name.
        /// </summary>
        static IEnumerable<string> EnumerateTestPackages(
            IProjenyContext context, IEnumerable<string> sourcePackageNames)
        {
            foreach (var sourcePackageName in sourcePackageNames)
            {
                var unitTestName = MakeUnitTestName(sourcePackageName);

                if (context.DoesPackageExist(unitTestName))
                {
                    yield return unitTestName;
                }
            }
        }

        static IEnumerable<string> EnumerateSourcePackages(IProjenyContext context, string sourceProjectOrPackage)
        {
            var comparison = StringComparison.InvariantCultureIgnoreCase;

            // 'all', in any case, takes every existing test package, strips the suffix and removes
            // duplicates, giving the names of sources that already have tests; those names are not
            // checked to exist as packages.
            if (string.Equals(sourceProjectOrPackage, "all", comparison))
            {
                var packageNames = context.GetAllPackageNames()
                    .Where(IsUnitTestName)
                    .Select(StripUnitTestName)
                    .Distinct()
                    .ToList();

                return packageNames;
            }

            ResolveSource(context, sourceProjectOrPackage, out var projectName, out var packageName);

            if (!string.IsNullOrEmpty(projectName))
            {
                var tc = new ProjectContext(context, projectName, DefaultTestPlatform);
                // A project source yields every package key in its schema, read for the default
                // test platform.
                return tc.ProjectSchema.Packages.Keys;
            }
            else
            {
                Assert.IsNotEmpty(packageName);
                return new[] { packageName };
            }
        }

        /// <summary>
        /// Project names are checked before package names, so a name that is both resolves as a
        /// project; an unknown name throws. On return exactly one out value is non-null.
        /// </summary>
        static void ResolveSource(
            IProjenyContext context,
            string sourceProjectOrPackage,
            out string projectName, out string packageName)
        {
            if (context.GetAllProjectNames().Contains(sourceProjectOrPackage))
            {
                projectName = sourceProjectOrPackage;
                packageName = null;
            }
            else if (context.GetAllPackageNames().Contains(sourceProjectOrPackage))
            {
                projectName = null;
                packageName = sourceProjectOrPackage;
            }
            else
            {
                throw new ProjenyException($"{nameof(sourceProjectOrPackage)}='{sourceProjectOrPackage}' is not a valid project or package name.");
            }
        }

        static void VerifyTestPackageName(IProjenyContext context, string testPackageName)
        {
            if (string.IsNullOrEmpty(testPackageName))
            {
                throw new ArgumentNullException(nameof(testPackageName));
            }

            if (!IsUnitTestName(testPackageName))
            {
                throw new ProjenyException($"{nameof(testPackageName)} expected to end with {ProjenyConstants.UnitTestsPackageSuffix}");
            }

            // The suffix is cut off to get the source name, for example 'Foo' plus the suffix
            // gives 'Foo', which must already exist as a package.
            var expectedLength = testPackageName.Length - ProjenyConstants.UnitTestsPackageSuffix.Length;
            var sourcePackageName = testPackageName.Remove(expectedLength);

            if (!context.DoesPackageExist(sourcePackageName))
            {
                throw new ProjenyException(
                    $"'{sourcePackageName}' does not exist. " +
                    $"{ProjenyConstants.UnitTestsPackageSuffix} packages should be based on existing packages.");
            }
        }
    }
}
