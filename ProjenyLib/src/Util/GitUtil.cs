/*
 * Turns a git branch name into a single folder-name segment: "feature/x" becomes "feature-x", and
 * null becomes an empty string.
 */
#nullable enable

using System;

namespace ProjenyLib.Util
{
    public static class GitUtil
    {
        public static string MakeBranchDirName(string? gitBranchName)
        {
            if (gitBranchName == null)
            {
                return string.Empty;
            }

            return gitBranchName.Replace('/', '-').Replace('\\', '-');
        }
    }
}
