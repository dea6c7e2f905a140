/*
 * Starts the Unity editor on the current project, either detached to open it or blocking to run an
 * editor method. Both paths build a command line that begins with the [UnityExePath] token, which
 * Sys expands through Vars before launching, and both route Unity's log to an external log path.
 * Each path first checks that the configured Unity executable exists.
 */
using System;

namespace ProjenyLib.Util
{
    public static class UnityProxy
    {
        public static void OpenUnity(IProjectContext pc, string customArgs)
        {
            CheckUnityExePath(pc);

            using (pc.Log.Heading("Opening Unity"))
            {
                var unityLogPath = pc.MakeExternalLogPath("UnityLog");
                var projDir = pc.Vars.ExpandPath("[ProjectPlatformRoot]");
                var buildTarget = pc.Platform.GetUnityBuildTarget();

                var args = string.Empty;
                args += "\"[UnityExePath]\"";
                args += " -logFile \"" + unityLogPath + "\"";
                args += " -buildTarget " + buildTarget;
                args += " -projectPath \"" + projDir + "\"";
                // customArgs is appended unquoted, so values with spaces must be quoted by the
                // caller.
                args += " " + customArgs;

                pc.Sys.ExecuteNoWait(args);
            }
        }

        // Start the unity editor with the given editorCommand
        // You must pass a fully qualified editor command, including
        // assemblies, namespaces, class names, and function names, all
        // dot-separated
        public static void RunEditorFunction(
            IProjectContext pc, string editorCommand, bool batchMode = true,
            bool quitAfter = true, string extraArgs = "")
        {
            // extraArgs comes first and the flags follow. Example: the defaults give extraArgs
            // -accept-apiupdate -quit -batchmode -nographics, all placed after the project
            // arguments and -executeMethod.
            var args = extraArgs;
            args += " -accept-apiupdate";
            args += quitAfter ? " -quit" : "";
            args += batchMode ? " -batchmode -nographics" : "";

            RunEditorFunctionCore(pc, editorCommand, args);
        }

        static void RunEditorFunctionCore(IProjectContext pc, string editorCommand, string extraArgs)
        {
            CheckUnityExePath(pc);

            const string BuildScriptEnvVar = "ModestTreeBuildConfigOverride";
            // Set in this process so the Unity child inherits it; the finally block clears it even
            // when the run fails.
            Environment.SetEnvironmentVariable(BuildScriptEnvVar, "FromBuildScript");

            try
            {
                var unityLogPath = pc.MakeExternalLogPath("UnityLog");
                var projDir = pc.Vars.ExpandPath("[ProjectPlatformRoot]");
                var buildTarget = pc.Platform.GetUnityBuildTarget();

                var args = string.Empty;
                args += "\"[UnityExePath]\"";
                args += " -logFile \"" + unityLogPath + "\"";
                args += " -buildTarget " + buildTarget;
                args += " -projectPath \"" + projDir + "\"";

                if (!String.IsNullOrEmpty(editorCommand))
                {
                    args += " -executeMethod " + editorCommand;
                }

                args += " " + extraArgs;

                // Blocks until Unity exits. The Unity log path is also handed to the executor as
                // its ExternalLogPath.
                pc.Sys.ExecuteAndWait(args, externalLogPath: unityLogPath);
            }
            catch (Exception e)
            {
                // Any failure is rewrapped with the original kept as the inner exception.
                throw new ProjenyException("UnityProxy.RunEditorFunction failed.", e);
            }
            finally
            {
                Environment.SetEnvironmentVariable(BuildScriptEnvVar, String.Empty);
            }
        }

        static void CheckUnityExePath(IProjenyContext pc)
        {
            // %USERPROFILE% stays literal here; it only appears in the hint shown when
            // UnityExePath is missing.
            var configPath = "%USERPROFILE%\\" + ProjenyConstants.ProjenyConfigFileName;
            var addMessage = "Does your {0} point to the correct version of Unity?".Fmt(configPath);
            pc.CheckPathExists("UnityExePath", addMessage);
        }
    }
}
