/*
 * Carries a build context's identifying settings across a process boundary as command-line
 * arguments. The public constructor copies six values from a BuildContext, and MakeCommandLineArgs
 * writes each one as a -prj-prefixed name followed by a quoted value. FromCommandLineArgs reads
 * these back from an argument array, and each of the six names must be present or GetArg throws.
 */
using System;
using System.Linq;

namespace ProjenyLib.BuildManager;

public class BuildContextArgs
{
    public string BuildId;
    public string ProductBuildId;
    public string Branch;
    public bool IsRelease;
    public bool IsFinal;
    public Platforms Platform;

    public BuildContextArgs(BuildContext context)
    {
        this.BuildId = context.BuildId;
        this.ProductBuildId = context.ProductBuildId;
        this.Branch = context.Branch;
        this.IsRelease = context.IsRelease;
        this.IsFinal = context.IsFinal;
        this.Platform = context.Platform;
    }

    /// <summary>
    /// Returns null when no argument starts with -prj, so a launch without build context can be
    /// told apart. If even one such argument is present, all six are required.
    /// </summary>
    public static BuildContextArgs FromCommandLineArgs(string[] args)
    {
        if (ContainsAny(args))
        {
            return new BuildContextArgs(args);
        }

        return null;
    }

    BuildContextArgs(string[] args)
    {
        this.BuildId = GetArg(args, "BuildId");
        this.ProductBuildId = GetArg(args, "ProductBuildId");
        this.Branch = GetArg(args, "Branch");
        // Boolean.Parse accepts the True/False text written by bool.ToString in
        // MakeCommandLineArgs and throws on anything else.
        this.IsRelease = Boolean.Parse(GetArg(args, "IsRelease"));
        this.IsFinal = Boolean.Parse(GetArg(args, "IsFinal"));
        this.Platform = PlatformsUtil.ParseEnum(GetArg(args, "Platform"));
    }

    public string MakeCommandLineArgs()
    {
        var argsStr = string.Empty;
        argsStr += MakeArg("BuildId", this.BuildId);
        argsStr += MakeArg("ProductBuildId", this.ProductBuildId);
        argsStr += MakeArg("Branch", this.Branch);
        argsStr += MakeArg("IsRelease", this.IsRelease.ToString());
        argsStr += MakeArg("IsFinal", this.IsFinal.ToString());
        argsStr += MakeArg("Platform", this.Platform.ToString());
        // Trim drops the leading space that each MakeArg adds, giving e.g. -prjBuildId "x"
        // -prjProductBuildId "y" ...
        return argsStr.Trim();
    }

    static bool ContainsAny(string[] args)
    {
        return args.Any(x => x.StartsWith("-prj"));
    }

    static string GetArg(string[] args, string propertyName)
    {
        var argName = "-prj" + propertyName;

        for (int i = 0; i < args.Length; ++i)
        {
            // A matching name in the last position has no value after it, so it is skipped and
            // ends in the not-found exception.
            if (args[i] == argName && args.Length > i + 1)
            {
                return args[i + 1];
            }
        }

        throw new ProjenyException($"Argument '{argName}' not found.");
    }

    static string MakeArg(string propertyName, string value)
    {
        return " -prj" + propertyName + " \"" + value + "\"";
    }
}
