/*
 * Extension that turns a build context directly into its -prj command-line argument string.
 */
namespace ProjenyLib.BuildManager;

public static class BuildContextArgsUtil
{
    public static string MakeCommandLineArgs(this BuildContext context)
    {
        var args = new BuildContextArgs(context);
        return args.MakeCommandLineArgs();
    }
}
