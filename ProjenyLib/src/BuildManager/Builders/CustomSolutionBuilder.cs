/*
 * Builds a project through its custom Visual Studio solution. Generated files are cleared first,
 * outside the log heading. Junctions are then refreshed and the solution is regenerated and built
 * using the context's IsRelease flag.
 */
using ProjenyLib.PackageManager;
using ProjenyLib.ProjenyConfig;

namespace ProjenyLib.BuildManager.Builders;

internal class CustomSolutionBuilder : IBuildHandler
{
    public void Build(BuildContext context)
    {
        PackageManager.PackageManager.ClearProjectGeneratedFiles(context.Project, false);

        using (context.Log.Heading(context.MakeLogHeading("Building")))
        {
            PackageManager.PackageManager.UpdateProjectJunctions(context.Project);
            PackageManager.PackageManager.UpdateCustomSolution(context.Project);
            PackageManager.PackageManager.BuildCustomSolution(context.Project, context.IsRelease);
        }
    }
}
