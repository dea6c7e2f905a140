/*
 * Drives the player api workflow for a Projeny context: building the prerequisite projects,
 * running each configured player api's build.bat, copying the results into the asset pipeline's
 * bin folder, clearing outputs, and generating documentation and a mkdocs website. BuildPlayerApis
 * builds AssetPipelineAll and PlayerApiProductDlls through BuildManager.UpdateBuild and then calls
 * BuildPlayerApisOnly, which refuses to run unless both outputs are found on disk.
 * UpdatePlayerApis reaches the same step, but only for projects whose schema has a package with a
 * PlayerApi. All bin paths are built as [BinDir]/Win/<cfg>/..., so the release flag used for each
 * project decides which folder is probed.
 */
using System;
using System.IO;
using System.Linq;
using ProjenyLib.BuildManager;
using ProjenyLib.ProjenyConfig;

namespace ProjenyLib.PackageManager
{
    /// <summary>
    /// This static class contains the bulk of the implementation for updating player apis.
    /// </summary>
    internal static class UpdatePlayerApisImplementation
    {
        /// <summary>
        /// The build id and configuration flag used when BuildPlayerApis builds the asset pipeline;
        /// during a post-build event, BuildPlayerApisOnly takes the configuration from the
        /// triggering build instead of this flag.
        /// </summary>
        private static readonly string AssetPipelineProjectName = "AssetPipelineAll";
        private static readonly bool AssetPipelineIsRelease = false;
        /// <summary>
        /// PlayerApiProductDlls is built with this flag and is also probed with it in
        /// BuildPlayerApisOnly, whatever isPostBuildEvent says.
        /// </summary>
        private static readonly string ProductDllsProjectName = "PlayerApiProductDlls";
        private static readonly bool ProductDllsIsRelease = true;

        /// <summary>
        /// The same flag is used both to build the generator and to locate its executable, so both
        /// refer to the same bin folder.
        /// </summary>
        private static readonly string PlayerApiDocGeneratorProjectName = "PlayerApiDocumentationGenerator";
        private static readonly bool PlayerApiDocGeneratorIsRelease = false;

        /// <summary>
        /// Clear (i.e. delete) all player apis
        /// </summary>
        public static void ClearPlayerApis(IProjenyContext context)
        {
            // Only the two prerequisite projects are cleared; the documentation generator project
            // is left alone.
            string[] playerApiBuildIds = new string[]
            {
                AssetPipelineProjectName,
                ProductDllsProjectName
            };

            foreach (string playerApiBuildId in playerApiBuildIds)
            {
                // Each one is cleared as a Windows project, the platform BuildPlayerApis builds
                // them for.
                IProjectContext projectContext = new ProjectContext(context, playerApiBuildId, Platforms.Windows);
                PackageManager.ClearProjectGeneratedFiles(projectContext, false);
                PackageManager.ClearProjectBinFiles(projectContext, false);
            }

            using (context.Log.Heading("Deleting generated player api folders"))
            {
                // Flattens every configured player api's OutputDirs into one sequence; an empty
                // PlayerApis list deletes nothing.
                var outputDirSettings = context.Config.PlayerApis.SelectMany(x => x.OutputDirs);
                foreach (string playerApiOutputDir in outputDirSettings)
                {
                    context.Sys.DeleteDirectory(playerApiOutputDir);
                }
            }
        }

        /// <summary>
        /// Build all player apis, including all dependencies
        /// </summary>
        public static void BuildPlayerApis(IProjenyContext context)
        {

            // The asset pipeline is built first and the product DLLs second; BuildPlayerApisOnly
            // throws if either output is missing afterwards.
            using (context.Log.Heading("Building Player Apis - Building " + AssetPipelineProjectName))
            {
                BuildContext buildContext = new BuildContext(
                    new ProjectContext(context, projectName: AssetPipelineProjectName, platform: Platforms.Windows),
                    buildId: AssetPipelineProjectName,
                    branch: null,
                    isRelease: AssetPipelineIsRelease,
                    platform: Platforms.Windows);
                BuildManager.BuildManager.UpdateBuild(buildContext);
            }

            using (context.Log.Heading("Building Player Apis - Building " + ProductDllsProjectName + " project"))
            {
                BuildContext buildContext = new BuildContext(
                    new ProjectContext(context, projectName: ProductDllsProjectName, platform: Platforms.Windows),
                    buildId: ProductDllsProjectName,
                    branch: null,
                    isRelease: ProductDllsIsRelease,
                    platform: Platforms.Windows);
                BuildManager.BuildManager.UpdateBuild(buildContext);
            }

            // With isPostBuildEvent false, the player api step probes and copies into the
            // non-release asset pipeline folder, matching AssetPipelineIsRelease.
            BuildPlayerApisOnly(context, isPostBuildEvent:false);
        }

        /// <summary>
        /// Build only the player api. This is useful for updating your player api after modifying source code in your project
        /// </summary>
        public static void BuildPlayerApisOnly(IProjenyContext context, bool isPostBuildEvent)
        {
            // Both early exits come before any filesystem checks, so a skipped run never throws
            // for missing prerequisites.
            if (context.Config.RuntimeSettings.SkipBuildPlayerApis)
            {
                context.Log.Info("Skipping BuildPlayerApisOnly; user request.");
                return;
            }

            if (!context.Config.PlayerApis.Any())
            {
                context.Log.Info("Skipping BuildPlayerApisOnly;PlayerApis not specified in " + ProjenyConstants.ProjenyConfigFileName + ".");
                return;
            }

            // Defaults to non-release; only a post-build event takes the configuration from the
            // build that fired it. Example: a release build of an asset pipeline project firing
            // this event makes the willow.exe check and the copy destination use the release
            // folder.
            bool isRelease = false;
            if (isPostBuildEvent)
            {
                // A post-build call must come from an asset pipeline BuildContext; the asserts
                // check this before the cast below.
                Assert.IsType<BuildContext>(context);
                Assert.That(IsAssetPipeline(context));
                isRelease = ((BuildContext)context).IsRelease;
            }

            // The asset pipeline is probed with the chosen configuration, while the product DLLs
            // are probed with ProductDllsIsRelease.
            if (IsMissingAssetPipeline(context, isRelease) || IsMissingPlayerApiProductDlls(context, ProductDllsIsRelease))
            {
                throw new ProjenyException($"Unable to build player apis. Cannot find either {AssetPipelineProjectName} or {ProductDllsProjectName}.\nPossible solution: Build dependent projects (command line: 'build --buildPlayerApis'");
            }

            using (context.Log.Heading("Generating player apis"))
            {
                foreach (IPlayerApiSettings playerApiSettings in context.Config.PlayerApis)
                {
                    // SourceDir may contain bracketed variables and is expanded first; its last
                    // path segment names the api in logs and errors.
                    string projDir = context.Vars.ExpandPath(playerApiSettings.SourceDir);
                    string projName = Path.GetFileName(projDir);

                    if (playerApiSettings.Skip)
                    {
                        context.Log.Info($"Skipping player api '{projName}'. " + $"({nameof(playerApiSettings)}.{nameof(playerApiSettings.Skip)}={playerApiSettings.Skip})");
                        continue;
                    }

                    const string buildBatFilename = @"build.bat";
                    string buildBatFile = Path.Combine(projDir, buildBatFilename);
                    // A missing build.bat throws and ends the whole loop, so apis later in the
                    // list are not generated either.
                    if (!File.Exists(buildBatFile))
                    {
                        throw new ProjenyException($"'{buildBatFilename}' not found in " + projDir);
                    }

                    using (context.Log.Heading("Generating player api for " + projName))
                    {
                        string cfg = BuildContext.MakeReleaseStr(isRelease);
                        string args = $"-cfg {cfg}";
                        // The batch file path is quoted so spaces survive, and the <nul
                        // redirection gives it an empty standard input so a prompt inside it
                        // cannot wait for a key.
                        string cmdLine = $"\"{buildBatFile}\" {args} <nul";

                        // A non-zero exit code throws and stops the loop; apis built earlier in
                        // the list keep whatever they produced.
                        int exitCode = context.Sys.ExecuteAndWait(cmdLine, projDir, true, false, 0f, false, null);
                        if (exitCode != 0)
                        {
                            throw new ProjenyException("Error generating player api for " + projName);
                        }
                    }
                }

                // The copy runs once, after every api has been generated, into the asset pipeline
                // bin folder of the same configuration used for the missing check above.
                string playerApiSrc = context.Vars.ExpandPath("[PlayerApiBin]");
                string playerApiDest = Path.Combine(GetAssetPipelineBinDir(context, isRelease), "Plugins/AssetPipelineTalsalio/PlayerApis");

                context.Log.Info("Copying player apis from '" + playerApiSrc + "' to '" + playerApiDest + "'");
                context.Sys.CopyDirectory(playerApiSrc, playerApiDest);

            }
        }

        /// <summary>
        /// Update player apis as required
        /// </summary>
        public static void UpdatePlayerApis(IProjectContext context)
        {
            // A null context or a project with no player api package needs nothing.
            if (!RequiresPlayerApi(context))
            {
                return;
            }

            // These are the projects BuildPlayerApisOnly checks for, so updating them does not
            // send them into it.
            if (IsAssetPipeline(context) || IsPlayerApiProductDlls(context))
            {
                return;
            }

            try
            {
                // Always non-release here, so the non-release asset pipeline folder is the one
                // checked and copied into.
                BuildPlayerApisOnly(context, isPostBuildEvent:false);
            }
            catch (Exception e)
            {
                // With IgnoreErrorsFromUpdatePlayerApis set, the failure is logged with its type,
                // message and stack trace and the caller carries on; otherwise the bare throw
                // rethrows the original exception with its stack intact.
                if (context.Config.RuntimeSettings.IgnoreErrorsFromUpdatePlayerApis)
                {
                    context.Log.Error("UpdatePlayerApis threw an exception.\n" + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Build the player apidocumentation
        /// </summary>
        public static void BuildPlayerApiDocs(IProjenyContext context)
        {
            if (context.Config.RuntimeSettings.SkipBuildPlayerApiDocs)
            {
                context.Log.Info("Skipping BuildPlayerApiDocs; user request.");
                return;
            }
            using (context.Log.Heading("Generating Player Api documentation - Building " + PlayerApiDocGeneratorProjectName + " project"))
            {
                // The generator project goes through BuildManager.UpdateBuild on every call,
                // before its executable is looked for.
                BuildContext buildContext = new BuildContext(
                    new ProjectContext(context, projectName: PlayerApiDocGeneratorProjectName, platform: Platforms.Windows),
                    buildId: PlayerApiDocGeneratorProjectName,
                    branch: null,
                    isRelease: PlayerApiDocGeneratorIsRelease,
                    platform: Platforms.Windows);
                BuildManager.BuildManager.UpdateBuild(buildContext);
            }

            using (context.Log.Heading("Generating Player Api documentation"))
            {
                string playerApiDocGeneratorBinDir = GetPlayerApiDocGeneratorBinDir(context, PlayerApiDocGeneratorIsRelease);
                string playerApiDocGeneratorBin = context.Vars.ExpandPath(Path.Combine(playerApiDocGeneratorBinDir, "PlayerApiDocGenerator.exe"));

                string outputDir = context.Vars.ExpandPath(@"[PlayerApiDocsDir]");


                // A missing executable is logged and the method returns, unlike a non-zero exit
                // code below, which throws.
                if (!context.Sys.FileExists(playerApiDocGeneratorBin))
                {
                    context.Log.Info($"Skipping generation of Player API documentation. Cannot find path of PlayerApiDocGenerator '{playerApiDocGeneratorBin}'.");
                    return;
                }

                // Output goes to the expanded [PlayerApiDocsDir], and the generator runs with its
                // own bin folder as the working directory.
                string cmdLine = $"\"{playerApiDocGeneratorBin}\" -op \"{outputDir}\" -lb";

                int exitCode = context.Sys.ExecuteAndWait(cmdLine, playerApiDocGeneratorBinDir, true, false, 0f, false, null);
                if (exitCode != 0)
                {
                    throw new ProjenyException("Error generating player api docs");
                }
            }
        }


        /// <summary>
        /// Build the player api documentation website
        /// </summary>
        public static void BuildPlayerApiWebsite(IProjenyContext context)
        {
            string mkdocsExecutableName = "mkdocs";

            // where is the Windows command that searches PATH for an executable and exits non-zero
            // when none is found, so a missing mkdocs throws before the build is attempted.
            int exitCode = context.Sys.ExecuteAndWait($"where {mkdocsExecutableName}", null, false, false, 0f, false, null);
            if (exitCode != 0)
            {
                throw new ProjenyException($"Unable to build player api document website. Cannot find {mkdocsExecutableName}.\nPossible solution: Install {mkdocsExecutableName} or add to PATH.");
            }

            // Runs mkdocs build with [PlayerApiDir] passed as the working directory argument.
            context.Sys.ExecuteAndWait($"{mkdocsExecutableName} build", "[PlayerApiDir]", false, false, 0f, null, null);
        }

        private static bool IsAssetPipeline(IProjenyContext context)
        {
            // Matches by prefix, so any project name or build id starting with AssetPipeline
            // counts, AssetPipelineAll included; a context that is neither type returns false.
            if (context is ProjectContext localContext && localContext.ProjectName.StartsWith("AssetPipeline"))
            {
                return true;
            }

            if (context is BuildContext globalContext && globalContext.BuildId.StartsWith("AssetPipeline"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike IsAssetPipeline, this requires an exact match with ProductDllsProjectName.
        /// </summary>
        private static bool IsPlayerApiProductDlls(IProjenyContext context)
        {
            if (context is ProjectContext localContext && localContext.ProjectName == ProductDllsProjectName)
            {
                return true;
            }

            if (context is BuildContext globalContext && globalContext.BuildId == ProductDllsProjectName)
            {
                return true;
            }

            return false;
        }

        private static bool RequiresPlayerApi(IProjectContext context)
        {
            if (context == null)
            {
                return false;
            }

            // True as soon as one package has a non-null, non-empty PlayerApi; an empty package
            // map gives false.
            var packages = context.ProjectSchema.Packages.Values;
            var playerApiPackages = packages.Where(x => !string.IsNullOrEmpty(x.PlayerApi));
            if (playerApiPackages.Any())
            {
                return true;
            }

            return false;
        }

        private static bool IsMissingPlayerApiProductDlls(IProjenyContext context, bool isRelease)
        {
            string cfg = BuildContext.MakeReleaseStr(isRelease);
            // Only the directory's existence is checked, not what it contains.
            string playerApiDlls = context.Vars.ExpandPath($"[BinDir]/Win/{cfg}/{ProductDllsProjectName}");

            if (!context.Sys.DirectoryExists(playerApiDlls))
            {
                return true;
            }

            return false;
        }

        private static bool IsMissingAssetPipeline(IProjenyContext context, bool isRelease)
        {
            string assetPipelineBinDir = GetAssetPipelineBinDir(context, isRelease);
            // The asset pipeline counts as present only when willow.exe exists in its bin folder
            // for the given configuration.
            string willowExe = context.Vars.ExpandPath(Path.Combine(assetPipelineBinDir, "willow.exe"));

            if (!context.Sys.FileExists(willowExe))
            {
                return true;
            }

            return false;
        }

        private static string GetAssetPipelineBinDir(IProjenyContext context, bool isRelease)
        {
            string cfg = BuildContext.MakeReleaseStr(isRelease);
            // Shared by IsMissingAssetPipeline and the copy destination in BuildPlayerApisOnly, so
            // with the same flag both resolve to the same folder.
            string assetPipelineBinDir = context.Vars.ExpandPath($"[BinDir]/Win/{cfg}/AssetPipeline");
            return assetPipelineBinDir;
        }

        private static string GetPlayerApiDocGeneratorBinDir(IProjenyContext context, bool isRelease)
        {
            string cfg = BuildContext.MakeReleaseStr(isRelease);
            // BuildPlayerApiDocs joins PlayerApiDocGenerator.exe onto this folder and also uses it
            // as the working directory.
            string playerApiDocGeneratorBinDir = context.Vars.ExpandPath($"[BinDir]/Win/{cfg}/{PlayerApiDocGeneratorProjectName}");
            return playerApiDocGeneratorBinDir;
        }
    }
}
