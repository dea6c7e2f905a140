/*
 * Builds a Unity project by running an editor function once for each build config asset path
 * configured for the context's platform. Command-line arguments come from the project's build
 * settings, and an entry written as [Alias] is replaced by the first alias variant whose
 * conditions match the build. The build config, mode, profiling flag and -prj context arguments
 * are then appended. PreBuild, BuildCore and PostBuild are virtual hooks that subclasses can
 * override around each config.
 */
using System.Linq;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;

namespace ProjenyLib.BuildManager.Builders;

internal class GenericUnityBuilder : IBuildHandler
{
    protected string[] GetBuildConfigPaths(BuildContext context)
    {
        var buildSettings = context.GetProjectBuildSettings();

        if (buildSettings.BuildConfigAssetPaths.ContainsKey(context.Platform))
        {
            var buildPathEntries = buildSettings.BuildConfigAssetPaths[context.Platform];
            // Expands the variables in each configured path. A platform with no entry throws the
            // platform-not-supported error instead.
            return buildPathEntries.Select(x => context.Vars.Expand(x)).ToArray();
        }

        throw new ProjenyException(context.MakePlatformNotSupportedError());
    }

    protected string GetBuildArgs(BuildContext context)
    {
        var buildSettings = context.GetProjectBuildSettings();

        var commandLineItems = buildSettings.BuildCommandLineArgs;
        // Arguments are joined with single spaces. An alias with no matching variant adds an empty
        // string, which leaves a double space.
        return commandLineItems.Select(x => ResolveBuildArg(context, x)).Join(" ");
    }

    /// <summary>
    /// Null Conditions match every build. Otherwise IsFinal, when set, must equal the context's
    /// value, and a valid BranchName must equal the branch ignoring case. For example, IsFinal=true
    /// with branch 'main' matches only a final build on 'Main' or 'main'.
    /// </summary>
    private bool IsMatch(BuildContext context, IBuildCommandLineArg arg)
    {
        if (arg.Conditions == null)
        {
            return true;
        }

        if (arg.Conditions.IsFinal.HasValue)
        {
            if (arg.Conditions.IsFinal.Value != context.IsFinal)
            {
                return false;
            }
        }

        if (arg.Conditions.BranchName.IsValid() && !arg.Conditions.BranchName.Equals(context.Branch, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private string ResolveBuildArg(BuildContext context, IBuildCommandLineArg arg)
    {
        // '[Optimize]' gives the alias name Optimize. An unknown alias throws, while a known alias
        // with no matching variant yields an empty string.
        if (arg.CommandLine.StartsWith("[") && arg.CommandLine.EndsWith("]"))
        {
            var aliasName = arg.CommandLine.Substring(1, arg.CommandLine.Length - 2);
            var args = context.Config.BuildSettings.GetBuildArgsFromAlias(aliasName);

            if (args.IsEmpty())
            {
                throw new ProjenyException($"BuildCommandLineArg: Alias '{aliasName}' not found.");
            }

            var matchingArg = args
                .Where(x => IsMatch(context, x))
                .FirstOrDefault();

            if (matchingArg != null)
            {
                return matchingArg.CommandLine;
            }

            return string.Empty;
        }

        return arg.CommandLine;
    }

    public virtual void Build(BuildContext context)
    {
        GenericBuild(context);
    }

    public void GenericBuild(BuildContext context)
    {
        Assert.That(context.HasProject);

        PackageManager.PackageManager.CheckProjectInitialized(context.Project);

        var binDir = context.GenericBinDir;
        var buildConfigs = GetBuildConfigPaths(context);

        // PreBuild and PostBuild run around every config rather than once per build, and all of
        // them share the same binDir.
        foreach (var buildConfigPath in buildConfigs)
        {
            PreBuild(context, binDir);
            BuildCore(context, binDir, buildConfigPath);
            PostBuild(context, binDir);
        }
    }

    protected virtual void PreBuild(
        BuildContext context, string binDir)
    {
    }

    protected virtual void BuildCore(BuildContext context, string binDir, string buildConfigPath)
    {
        using (context.Log.Heading(context.MakeLogHeading(
            "Building")))
        {
            string buildfunction = "ModestTree.Util.GenericBuilder.BuildCommandLine";

            var unityArgs = GetBuildArgs(context);
            unityArgs += " -bcfg \"" + buildConfigPath + "\"";
            unityArgs += " -bmode " + context.ReleaseStr;
            unityArgs += context.IsProfiling ? " -profiling" : "";
            // Appends the context's -prj arguments in the format that
            // BuildContextArgs.FromCommandLineArgs reads back.
            unityArgs += " " + context.MakeCommandLineArgs();
            UnityProxy.RunEditorFunction(context.Project, buildfunction, true, true, unityArgs);
        }
    }

    protected virtual void PostBuild(
        BuildContext context, string binDir)
    {
    }
}
