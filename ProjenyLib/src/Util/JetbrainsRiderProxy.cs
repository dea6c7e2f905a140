/*
 * Starts JetBrains Rider on the project's solution without waiting for it. It returns false with a
 * warning when the RiderIdePath variable is undefined or names no existing file, and true once the
 * launch command has been issued.
 */
#nullable enable

using System.IO;

namespace ProjenyLib.Util
{
    public static class JetbrainsRiderProxy
    {
        public static bool OpenRiderSolution(IProjectContext pc)
        {
            // The solution path is expanded before the checks, so a failure to expand it occurs
            // even when Rider is missing.
            var solutionPath = pc.Vars.ExpandPath("[SolutionPath]");
            var varName = "RiderIdePath";

            if (!pc.Vars.ContainsKey(varName))
            {
                pc.Log.Warn("Path to Jetbrains Rider has not been defined. Key: [" + varName + "], Projeny File: '" + ProjenyConstants.ProjenyConfigFileName + "'. This is expected if you are using Visual Studio instead. See documentation for details.");
                return false;
            }

            var riderIdePath = pc.Vars.Expand("[" + varName + "]");

            if (!pc.Sys.FileExists(riderIdePath))
            {
                pc.Log.Warn("Cannot find Jetbrains Rider. Expected to find it at '" + riderIdePath + "'");
                return false;
            }

            // Both paths are wrapped in double quotes so that spaces in them survive the command
            // line.
            pc.Sys.ExecuteNoWait("\"" + riderIdePath + "\" \"" + solutionPath + "\"");
            return true;
        }
    }
}
