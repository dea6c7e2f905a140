/*
 * Runs git commands through the context's system service and parses their output. It can reset and
 * clean the working tree, read the branch name and a short commit id, and find the newest version
 * tag reachable from HEAD. A version lookup goes from GetLastVersionTag to GetLastTag(pattern),
 * which lists matching merged tags, and then to the private GetLastTag, which picks the highest by
 * System.Version. The five-output overload then splits that tag into parts with a regex and counts
 * the commits since it with rev-list.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjenyLib.Util
{
    public class GitProxy
    {
        readonly ProjenyServices _context;

        public GitProxy(ProjenyServices context)
        {
            _context = context;
        }

        public void ResetHard()
        {
            _context.Sys.ExecuteAndWait("git reset --hard");
        }

        public void Clean(string? options)
        {
            if (string.IsNullOrEmpty(options))
            {
                // With no options given, git clean runs with -x, -d and -f: it also removes
                // ignored files and untracked folders, and it does so without prompting.
                options = "xdf";
            }

            string command = string.Empty;
            command += "git clean -" + options;

            // Each configured path is expanded through Vars and passed as an -e exclude pattern,
            // so those paths survive the clean.
            foreach (var unexpandedPath in _context.Config.Git.CleanIgnorePaths)
            {
                var path = _context.Vars.Expand(unexpandedPath);
                command += $" -e '{path}'";
            }

            _context.Sys.ExecuteAndWait(command, "[RootCheckoutDir]", true);
        }

        /// <summary>
        /// A prefix "Foo" becomes "Foo.", and the glob becomes "Foo\.v[0-9]*"; for the tag
        /// "Foo.v1.2.3" the result is versionStr "v1.2.3". Any failure is rethrown as
        /// ProjenyException. With no matching tags the output splits to a single "", and new
        /// Version("") throws.
        /// </summary>
        public void GetLastVersionTag(string? tagPrefix, out string gitTag, out string versionStr)
        {
            if (tagPrefix == null)
            {
                tagPrefix = string.Empty;
            }

            string finalPrefix = tagPrefix;

            if (finalPrefix.Any())
            {
                finalPrefix += ".";
            }

            try
            {
                // Escapes each dot so git treats it literally in the glob pattern.
                var escapedPrefix = finalPrefix.Replace(".", @"\.");
                var pattern = escapedPrefix + "v[0-9]*";
                gitTag = GetLastTag(pattern);
                versionStr = gitTag.Remove(0, finalPrefix.Length);
                Assert.That(versionStr[0] == 'v');
            }
            catch (Exception e)
            {
                var msg = "Version tag not found by Git. Expected format '" + finalPrefix + "v0.0.0'";
                throw new ProjenyException(msg, e);
            }
        }

        public void GetLastVersionTag(string? tagPrefix, out string major, out string minor, out string patch, out string commits)
        {
            string versionStr;
            string gitTag;
            GetLastVersionTag(tagPrefix, out gitTag, out versionStr);

            // Exactly three numeric parts are required: "v1.2.3" gives 1, 2 and 3, while "v1.2" or
            // "v1.2.3-rc" throws.
            var regex = new Regex(@"^v(?<major>\d+)\.(?<minor>\d+)\.(?<patch>\d+)$");
            var match = regex.Match(versionStr);

            if (!match.Success)
            {
                throw new ProjenyException("Invalid version tag: '" + versionStr + "'");
            }

            major = match.Groups["major"].Value;
            minor = match.Groups["minor"].Value;
            patch = match.Groups["patch"].Value;
            // The count is taken from the full tag name, prefix included, not from versionStr.
            commits = GetNumCommitsSinceTag(gitTag).ToString();
        }

        public string GetBranchName()
        {
            return _context.Sys.ExecuteAndReturnOutput("git rev-parse --abbrev-ref HEAD");
        }

        public string GetCommitId()
        {
            var output = _context.Sys.ExecuteAndReturnOutput("git rev-parse HEAD");
            // Keeps the first 8 hex characters of the full commit hash.
            return output.Substring(0, 8);
        }

        public int GetNumCommitsSinceTag(string? gitTag)
        {
            // "TAG.." counts the commits reachable from HEAD but not from TAG; int.Parse throws if
            // the output is not a number.
            var output = _context.Sys.ExecuteAndReturnOutput("git rev-list " + gitTag + ".. --count");
            return int.Parse(output);
        }

        /// <summary>
        /// The version text is whatever follows the last 'v', so a prefix that contains 'v' still
        /// works. Tags are compared numerically: v10.23.4 beats v9.1.0 even though it sorts first
        /// as a string. Strict &gt; keeps the first of equal versions. System.Version needs 2 to 4
        /// parts, so a tag like "v1" throws.
        /// </summary>
        string GetLastTag(IEnumerable<string> tags)
        {
            string? lastTag = null;
            Version? lastVersion = null;

            foreach (var tag in tags)
            {
                // Format "SomeFile.v10.23.4"
                string versionText = tag.Remove(0, tag.LastIndexOf('v') + 1);

                Version thisVersion = new Version(versionText);

                if (lastTag == null || thisVersion > lastVersion)
                {
                    lastTag = tag;
                    lastVersion = thisVersion;
                }
            }

            return lastTag!;
        }

        // Get the last version, formatted however you want. I.e. v0.1.12
        // Filter via pattern if needed
        public string GetLastTag(string pattern)
        {
            // --merged HEAD limits the list to tags reachable from the current commit, filtered by
            // the quoted glob.
            var rawTags = _context.Sys.ExecuteAndReturnOutput("git tag --merged HEAD \"" + pattern + "\"", true);

            // Trim strips the '\r' that CRLF output leaves on each line.
            var versions = rawTags.Split(new char[] { '\n' }).Select(x => x.Trim()).ToList();

            return GetLastTag(versions);
        }
    }
}
