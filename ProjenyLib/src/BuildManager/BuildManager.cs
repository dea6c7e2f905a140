/*
 * Runs the stages of a build as extension methods on BuildContext. UpdateBuild checks that the
 * project has real packages, refreshes junctions and build number files, then runs or dry-runs the
 * chosen builder, post-build events and the version.txt write. PackageBuild later reads that
 * version file, writes the branch version file, zips GenericBinDir and writes a JSON .info file
 * next to the archive. Installer work is passed to CreateInstallerImplementation, and the settings
 * helpers look up per-build configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProjenyLib.PackageManager;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;

namespace ProjenyLib.BuildManager;

public static class BuildManager
{
    public static void UpdateBuild(this BuildContext context)
    {
        using (context.Log.Heading(context.MakeLogHeading("Running build for")))
        {
            if (context.HasProject)
            {
                CheckProjectHasPackages(context);

                // Need to update the project junctions before building in case the build requires
                // additional dependencies (eg. like an editor plugin)
                PackageManager.PackageManager.UpdateProjectJunctions(context.Project);
                // Runs before GetBuilder and Build, so the builder sees the updated build number
                // files.
                context.UpdateBuildNumberFiles(context.Branch, context.ProductBuildId, "[ProjectAssetsDir]");
            }

            IBuildHandler builder = context.GetBuilder();

            // The builder is still resolved in dry-run mode, so an unknown BuildId still throws.
            // WriteDryRunBuild stands in for the real build, and post-build events and the version
            // file still follow.
            if (context.Config.RuntimeSettings.DryRunBuilds)
            {
                context.WriteDryRunBuild();
            }
            else
            {
                builder.Build(context);
            }

            RunPostBuildEvents(context);
            // Written last. PackageBuild reads this file through ReadVersionFile, so packaging
            // depends on this step having run.
            context.WriteVersionFile();
        }
    }

    public static void PackageBuild(this BuildContext context)
    {
        var buildSettings = context.GetProjectBuildSettings();

        // A platform not listed for packaging is skipped with a trace message rather than an
        // error.
        if (!buildSettings.PlatformsToPackage.Contains(context.Platform))
        {
            context.Log.Trace($"Packaging not supported for build '{context.BuildId}' (platform '{context.Platform}')");
            return;
        }

        using (context.Log.Heading(context.MakeLogHeading("Packaging build")))
        {
            var productBuildId = context.ProductBuildId;

            context.ReadVersionFile(out var longVersion, out var shortVersion);
            var version = shortVersion;

            // These placeholders are substituted into the [S3BranchVersionFilePath] and
            // [S3BuildVersionDir] variables below, with the short version as Version.
            var placeholderVars = new Dictionary<string, string>
            {
                {"Name", productBuildId},
                {"Platform", context.PlatformDirName},
                {"Branch", context.BranchDirName},
                {"Version", version}
            };

            // Write a version file in the parent folder, which contains the latest build available
            var branchVersionFilePath = context.Vars.Expand("[S3BranchVersionFilePath]", placeholderVars);
            // Each packaging run overwrites this file with the version of the build being
            // packaged.
            context.Sys.WriteAllText(branchVersionFilePath, version, Encoding.ASCII);

            var s3BuildVersionDir = context.Vars.Expand("[S3BuildVersionDir]", placeholderVars);
            var buildArchiveFilePath = Path.Combine(s3BuildVersionDir, productBuildId + ".zip");
            // All of GenericBinDir goes into <productBuildId>.zip inside the expanded version
            // directory.
            ZipUtil.CreateZipFile(context, context.GenericBinDir, buildArchiveFilePath);

            // Creates a .info file, enabling us to download build info without downloading the entire archive
            var buildInfoFilePath = Path.Combine(s3BuildVersionDir, productBuildId + ".info");
            var commitId = context.Git.GetCommitId();
            // Every value is a string. The date is UTC time formatted by DateTime.ToString under
            // the current culture.
            var buildInfoData = new Dictionary<string, string>
            {
                {"hash", commitId},
                {"version", version},
                {"branch", context.BranchDirName},
                {"name", productBuildId},
                {"platform", context.PlatformDirName},
                {"date", DateTime.UtcNow.ToString()}
            };
            var serializedBuildInfo = JsonUtil.SerializeObject(buildInfoData);
            context.Sys.WriteAllText(buildInfoFilePath, serializedBuildInfo);
        }
    }

    public static void CreateInstaller(this BuildContext context)
    {
        using (context.Log.Heading("Creating installer for " + context.BuildId))
        {
            CreateInstallerImplementation.CreateInstaller(context);
        }
    }

    public static void BuildInstallerTools(this IProjenyContext context)
    {
        using (context.Log.Heading("Building installer prerequisites"))
        {
            CreateInstallerImplementation.BuildInstallerTools(context);
        }
    }

    public static IProjectBuildSettings GetProjectBuildSettings(this BuildContext context)
    {
        // Uses the context's own BuildId as the settings key.
        return GetProjectBuildSettings(context, context.BuildId);
    }

    public static IProjectBuildSettings GetProjectBuildSettings(
        this IProjenyContext context, string buildId)
    {
        return context.Config.BuildSettings.GetProjectBuildSettings(buildId);
    }

    public static string GetProductFolderName(
        this IProjenyContext context, string productBuildId)
    {
        var buildSettings = context.Config.BuildSettings;
        var patterns = buildSettings.ProductFolderNamePatterns;
        return TextPatternUtil.Replace(patterns, productBuildId);
    }

    /// <summary>
    /// Throws the same error for an empty package list and for a list whose only entry is the
    /// Projeny package. Two or more packages pass, even when one of them is Projeny.
    /// </summary>
    static void CheckProjectHasPackages(BuildContext context)
    {
        if (!context.HasProject)
        {
            return;
        }

        var errorStr = $"No packages specified for project '{context.Project.ProjectName}'";

        var packages = context.Project.ProjectSchema.Packages.Values;

        if (!packages.Any())
        {
            throw new ProjenyException(errorStr);
        }

        // Only package that is supposed to be referenced, is generally the Projeny package
        if (packages.Count() == 1 && packages.First().PackageName == ProjenyConstants.ProjenyPackageName)
        {
            throw new ProjenyException(errorStr);
        }
    }

    /// <summary>
    /// Events run in list order. FunctionName takes priority and must not be combined with
    /// CommandLine or StartDir. An event with a CommandLine runs a process, and an event with
    /// neither only logs a warning.
    /// </summary>
    static void RunPostBuildEvents(BuildContext context)
    {
        if (!context.HasProject)
        {
            return;
        }

        var events = context.Project.ProjectSchema.PostBuildEvents;

        if (!events.Any())
        {
            return;
        }

        using (context.Log.Heading($"Running PostBuildEvents for '{context.Project.ProjectName}'"))
        {
            foreach (var buildEvent in events)
            {
                if (!String.IsNullOrEmpty(buildEvent.FunctionName))
                {
                    Assert.IsEmpty(buildEvent.CommandLine, "CommandLine cannot be used with FunctionName");
                    Assert.IsEmpty(buildEvent.StartDir, "StartDir cannot be used with FunctionName");

                    try
                    {
                        // The name is split at its last dot, so 'A.B.Hooks.OnBuilt' gives class
                        // A.B.Hooks and method OnBuilt. With no dot, LastIndexOf returns -1 and
                        // Remove throws, and the catch below wraps that exception.
                        var splitPos = buildEvent.FunctionName.LastIndexOf('.');
                        var className = buildEvent.FunctionName.Remove(splitPos);
                        var methodName = buildEvent.FunctionName.Substring(splitPos + 1);

                        // Unless the name is assembly-qualified, Type.GetType only searches the
                        // calling assembly and the core library. A null result makes GetMethod
                        // throw, which is wrapped below.
                        var classType = Type.GetType(className);
                        var methodInfo = classType.GetMethod(methodName,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                        if (methodInfo == null)
                        {
                            throw new ProjenyException($"Function '{methodName}' not found.");
                        }

                        // Only public static methods marked with PostBuildEventAttribute are
                        // invoked, and each receives the BuildContext as its only argument.
                        if (!methodInfo.HasAttribute<PostBuildEventAttribute>())
                        {
                            throw new ProjenyException(
                                $"Function '{methodName}' is missing PostBuildEventAttribute.");
                        }

                        methodInfo.Invoke(null, new object[] { context });
                    }
                    catch (Exception e)
                    {
                        throw new ProjenyException(
                            $"Error invoking FunctionName '{buildEvent.FunctionName}'", e);
                    }
                }
                else if (!String.IsNullOrEmpty(buildEvent.CommandLine))
                {
                    Assert.IsEmpty(buildEvent.FunctionName, "FunctionName cannot be used with CommandLine");
                    var cmdLine = !String.IsNullOrEmpty(buildEvent.CommandLine) ? buildEvent.CommandLine : null;
                    var startDir = !String.IsNullOrEmpty(buildEvent.StartDir) ? buildEvent.StartDir : null;
                    // Runs the command and waits for it to finish. An empty StartDir is passed as
                    // null.
                    context.Sys.ExecuteAndWait(cmdLine, startDir, true);
                }
                else
                {
                    context.Log.Warn("Skipping PostBuildEvent, no action specified.");
                }
            }
        }
    }
}
