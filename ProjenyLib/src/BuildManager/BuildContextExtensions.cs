/*
 * Extension helpers on BuildContext for expanding the bin directory, handling the version.txt file
 * in GenericBinDir, and building log and error text. WriteVersionFile stores the long version
 * derived from the branch and product build id. ReadVersionFile parses that text and returns its
 * long and short forms, so the file must be written before it is read.
 */
using System;
using System.IO;
using System.Text;
using ProjenyLib.Util;

namespace ProjenyLib.BuildManager;

public static class BuildContextExtensions
{
    public static string ExpandGenericBinDir(
        this BuildContext context,
        string dirVarName = null,
        Platforms? platform = null,
        string productBuildId = null,
        string releaseStr = null)
    {
        // Each optional argument left null or empty falls back to the context's own value. A call
        // with no arguments therefore expands [GenericBinDir] for the current platform, product
        // build id and release mode.
        var platformStr = platform.HasValue ? platform.Value.GetPlatformDirName() : context.Platform.GetPlatformDirName();

        if (String.IsNullOrEmpty(productBuildId))
            productBuildId = context.ProductBuildId;

        if (String.IsNullOrEmpty(releaseStr))
            releaseStr = context.ReleaseStr;

        if (String.IsNullOrEmpty(dirVarName))
            dirVarName = "[GenericBinDir]";

        // The array holds flat name/value pairs: Platform, Name and Mode are substituted while
        // expanding the variable.
        var result = context.Vars.Expand(dirVarName, new string[]
        {
            "Platform", platformStr,
            "Name", productBuildId,
            "Mode", releaseStr
        });

        return result;
    }

    public static void ReadVersionFile(this BuildContext context, out string longVersion, out string shortVersion)
    {
        var versionFile = Path.Combine(context.GenericBinDir, "version.txt");
        var versionStr = context.Sys.ReadAllText(versionFile, Encoding.ASCII);
        var version = LongVersion.Parse(versionStr);
        longVersion = version.MakeLongVersion();
        shortVersion = version.MakeShortVersion();
    }

    public static void WriteVersionFile(this BuildContext context)
    {
        var versionStr = VersionUtil.GetLongVersion(context, context.Branch, context.ProductBuildId);
        var versionFile = Path.Combine(context.GenericBinDir, "version.txt");
        context.Sys.WriteAllText(versionFile, versionStr, Encoding.ASCII);
    }

    public static string MakeLogHeading(this BuildContext context, string actionVerb)
    {
        return $"{actionVerb} '{context.BuildId}' ({context.PlatformDirName}) ({context.ReleaseStr})";
    }

    public static string MakePlatformNotSupportedError(this BuildContext context)
    {
        return $"BuildId '{context.BuildId}' does not support platform '{context.PlatformDirName}'";
    }
}
