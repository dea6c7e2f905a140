/*
 * Manages external log files under [ExternalLogsDir] and checks that configured paths exist. Log
 * names combine the project, the platform folder name and a base name, and PathUtil then makes the
 * file name unique. CheckPathExists needs the variable to be defined and to point at an existing
 * file or directory.
 */
using System;
using System.IO;
using ProjenyLib.Util;

namespace ProjenyLib
{
    public static class MiscProjenyContextExtensions
    {
        public static void ClearExternalLogs(this IProjenyContext context)
        {
            string externalLogsDir = context.Vars.ExpandPath("[ExternalLogsDir]");
            if (Directory.Exists(externalLogsDir))
            {
                // Only files directly inside the folder are deleted, and subfolders are left in
                // place.
                foreach (string filePath in Directory.EnumerateFiles(externalLogsDir))
                {
                    // Ignore any zombie processes that are running
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch { }
                }
            }
        }

        public static string MakeExternalLogPath(this IProjenyContext context, string baseName, string projectName, Platforms platform)
        {
            Assert.IsNotEmpty(baseName);
            Assert.IsNotEmpty(projectName);

            string platformDirName = platform.GetPlatformDirName();
            // For example, project "Game" with baseName "unity" gives
            // "Game_<platformDirName>_unity.txt".
            string fileName = $"{projectName}_{platformDirName}_{baseName}.txt";

            string logPath = context.Vars.ExpandPath($"[ExternalLogsDir]/{fileName}");
            // Uniqueness is left to PathUtil.MakeUniqueFileName, so repeated calls do not share
            // one path.
            logPath = PathUtil.MakeUniqueFileName(logPath);
            return logPath;
        }

        public static string MakeExternalLogPath(this IProjectContext context, string baseName)
        {
            return context.MakeExternalLogPath(baseName, context.ProjectName, context.Platform);
        }

        public static void CheckPathExists(this IProjenyContext context, string varName, string possibleSolution = null)
        {
            // Keeps the error message below from containing the text "null" when no hint is given.
            possibleSolution = possibleSolution ?? String.Empty;
            if (!context.Vars.ContainsKey(varName))
            {
                string x = $"'{varName}' not specified in 'PathVars' from {ProjenyConstants.ProjenyConfigFileName}.";
                throw new ProjenyException(x);
            }

            string unityPath = context.Vars.ExpandPath($"[{varName}]");
            // The check accepts either a file or a directory at the expanded path.
            if (!context.Sys.FileExists(unityPath) && !context.Sys.DirectoryExists(unityPath))
            {
                string message = $"Path not found: {varName}='{unityPath}'.  {possibleSolution}";
                throw new ProjenyException(message);
            }
        }
    }
}
