/*
 * Regenerates one project's .NET solution files under a log heading: it first checks that the
 * project is initialized, then has CustomSolutionGenerator write every file with source paths kept
 * relative.
 */
using ProjenyLib.PackageManager.CustomSolution;
using ProjenyLib.Util;

namespace ProjenyLib.PackageManager
{
    internal static class UpdateCustomSolutionImplementation
    {
        public static void UpdateCustomSolution(IProjectContext pc)
        {
            using (pc.Log.Heading($"Updating DotNet solution for '{pc.ProjectName}'"))
            {
                pc.CheckProjectInitialized();

                var useAbsolutePathsForSourceFiles = false;
                var generator = new CustomSolutionGenerator(pc, useAbsolutePathsForSourceFiles);
                generator.WriteAllFiles();
            }
        }
    }
}
