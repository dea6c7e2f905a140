/*
 * Extension methods that prepare generated Projeny folders and files for a project or a package,
 * plus a builder for a project's custom Visual Studio solution. The builder generates the solution
 * if its file is missing, picks a build engine from a chain of settings, and runs devenv, dotnet
 * or MSBuild with a shared log path.
 */
using System;
using System.IO;
using System.Diagnostics;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;
using System.ComponentModel.DataAnnotations;

namespace ProjenyLib.PackageManager
{
    internal static class ProjenyContextExtensions
    {
        /// <summary>
        /// If the project includes the Projeny package, its project package folder is created
        /// first. The generated package folder under [PluginsDir] is then deleted and recreated
        /// empty.
        /// </summary>
        public static void AddGeneratedProjenyFilesForProject(this IProjectContext pc)
        {
            if (pc.ContainsPackage(ProjenyConstants.ProjenyPackageName))
            {
                PackageContext packageContext = new PackageContext(pc, ProjenyConstants.ProjenyPackageName);

                string projectPackageFolder = packageContext.Vars.ExpandPath("[ProjectPackageRoot]");
                pc.Sys.CreateDirectory(projectPackageFolder);
            }

            // Add the generated projeny package.
            string destDir = "[PluginsDir]" + "/" + ProjenyConstants.ProjenyGeneratedPackageName;
            AddGeneratedProjenyFilesForProject(pc, destDir, true);
        }

        public static void AddGeneratedProjenyFilesForPackage(this IPackageContext pc)
        {
            string packageRoot = pc.Vars.ExpandPath("[ProjectPackageRoot]");
            string srcFilePath = pc.Vars.ExpandPath("[ProjenyForceIsCodeAssemblyPath]");
            // Both paths end in the same file name, so the marker file lands directly in the
            // package's project root.
            string destFilePath = pc.Vars.ExpandPath(Path.Combine(packageRoot, Path.GetFileName(srcFilePath)));

            // Create the files.
            if (pc.PackageInfo.ForceIsCodeAssembly)
            {
                Assert.That(pc.PackageInfo.IsCodeAssembly);
                // The marker is copied only when inference alone would say the package is not a
                // code assembly; when inference already agrees, no file is written.
                bool inferredIsCodeAssembly = ProjectSchemaLoader.InferIsCodeAssembly(pc, packageRoot);
                // No need to write the file if it is redundant.
                bool shouldForceIsCodeAssemblyBeDifferent = !inferredIsCodeAssembly;
                if (shouldForceIsCodeAssemblyBeDifferent)
                {
                    pc.Sys.CopyFile(srcFilePath, destFilePath);
                }
            }
            // Otherwise, clean up this file
            else
            {
                // Packages without ForceIsCodeAssembly have any earlier marker removed, so turning
                // the flag off takes effect on the next run.
                if (pc.Sys.FileExists(destFilePath))
                {
                    pc.Sys.DeleteFile(destFilePath);
                }
            }
        }

        /// <summary>
        /// destDir arrives still holding the [PluginsDir] variable. Deleting before creating leaves
        /// the folder empty each time.
        /// </summary>
        private static void AddGeneratedProjenyFilesForProject(IProjectContext pc, string destDir, bool skipMenu = false)
        {
            pc.Sys.DeleteDirectory(destDir);
            pc.Sys.CreateDirectory(destDir);
        }



    }

    internal static class BuildCustomSolutionImplementation
    {
        /// <summary>
        /// If the solution file is missing it is generated first, then the build runs in Release or
        /// Debug according to isRelease.
        /// </summary>
        public static void BuildCustomSolution(IProjectContext pc, bool isRelease)
        {
            string solutionPath = pc.Vars.ExpandPath("[SolutionPath]");
            if (pc.Sys.FileExists(solutionPath) == false)
            {
                pc.Log.Warn("Could not find generated custom solution for '" + pc.ProjectName + "'. Generating now...");
                PackageManager.UpdateCustomSolution(pc);
            }

            string buildConfig = isRelease ? "Release" : "Debug";
            BuildVisualStudioProject(pc, solutionPath, buildConfig, null, null);

        }

        private static void BuildVisualStudioProject(IProjectContext pc, string solutionPath, string buildConfig, string platform, BuildEngines? buildEngine)
        {
            solutionPath = pc.Vars.Expand(solutionPath);
            // Engine precedence is the explicit argument, then the project schema's CsBuildEngine,
            // then the configured compilation engine, then the built-in default.
            // BuildCustomSolution passes null, so the search starts at the schema.
            if (buildEngine == null)
            {
                buildEngine = pc.ProjectSchema.CsBuildEngine;
            }
            if (buildEngine == null)
            {
                buildEngine = pc.Config.Compilation.BuildEngine;
            }
            if (buildEngine == null)
            {
                buildEngine = ProjenyConstants.Defaults.BuildEngine;
            }
            using (pc.Log.Heading(String.Format("Building '{0}' ({1} with {2})", Path.GetFileName(solutionPath), buildConfig, buildEngine)))
            {
                string logPath = pc.MakeExternalLogPath("BuildLog");
                string command;
                // devenv gets only the solution and configuration. The other two engines share
                // MakeMsBuildArgs, which adds the platform and the file log.
                if (buildEngine == BuildEngines.DevEnv)
                {
                    command = "\"[VisualStudioCommandLinePath]\" " + "\"" + solutionPath + "\"" + " /build " + "\"" + buildConfig + "\"";
                }
                else if (buildEngine == BuildEngines.DotNet)
                {
                    string args = MakeMsBuildArgs(solutionPath, buildConfig, platform, logPath);
                    command = "\"[DotnetExePath]\" build " + args;
                }
                else
                {
                    string args = MakeMsBuildArgs(solutionPath, buildConfig, platform, logPath);
                    command = "\"[MsBuildExePath]\" " + args;
                }
                // The same log path is passed to ExecuteAndWait whichever engine runs.
                pc.Sys.ExecuteAndWait(command, externalLogPath: logPath);
            }
        }

        private static string MakeMsBuildArgs(string solutionPath, string buildConfig, string platform, string logPath)
        {
            // Example: solution A.sln, config Debug, no platform, log L gives `
            // /p:GenerateSerializationAssemblies=Off /p:Configuration="Debug" "A.sln"
            // /flp:logFile="L" /nodeReuse:false`, with a leading space that separates it from the
            // executable or "build".
            string args = string.Empty;
            args = args + " /p:GenerateSerializationAssemblies=Off";
            if (!string.IsNullOrEmpty(platform))
            {
                args = args + " /p:Platform=" + platform;
            }
            args = args + " /p:Configuration=\"" + buildConfig + "\"";
            args = args + " \"" + solutionPath + "\"";
            args = args + " /flp:logFile=\"" + logPath + "\"";
            args = args + " /nodeReuse:false";
            return (args);
        }

    }
}
