namespace ProjenyLib.Util
{

    /// <summary>
    /// The IDEA here is that we hava a default editor (Visual Studio)
    /// </summary>
    public static class VisualStudioProxy
    {
        /// <summary>
        /// Attempt to open the a Visual Studio Solution file ending in *.sln which was 
        /// produced through a FlashProject.  
        /// 
        /// NOTE: This is a WINDOWS specific optimization for developers who want
        /// to be able to view their project built code immediately.
        /// </summary>
        public static bool OpenVisualStudioSolution(IProjectContext pc)
        {
            // The solution path is expanded before the IDE check, so it is resolved even when the
            // method returns false.
            var solutionPath = pc.Vars.ExpandPath("[SolutionPath]", null);

            var ideKey = "VisualStudioIdePath";

            // A missing key is a warning, not an error, and callers get false.
            if (!pc.Vars.ContainsKey(ideKey))
            {
                pc.Log.Warn("Path to Visual Studio has not been defined. Key: [" + ideKey + "], Projeny File: '" + ProjenyConstants.ProjenyConfigFileName + "'. " +
                    "This is expected if you are using Jetbrains Rider instead. See documentation for details.");
                return false;
            }
            else
            {
                var visualStudioPath = pc.Vars.Expand("[" + ideKey + "]", null);

                if (!pc.Sys.FileExists(visualStudioPath))
                {
                    pc.Log.Warn("Cannot find Visual Studio. Expected to find it at '" + visualStudioPath + "'");
                    return false;
                }

                // Both paths are quoted so spaces survive. The process is started without waiting
                // for it.
                pc.Sys.ExecuteNoWait("\"" + visualStudioPath + "\" \"" + solutionPath + "\"", null);
                return true;
            }
        }
    }
}
