/*
 * Builds a version string from a configured override or the last git version tag, plus the branch,
 * commit id and current time, and caches it for the rest of the process. The public getters choose
 * a tag prefix from the product build id. GetCache then returns the cached VersionCache or builds
 * one through MakeVersionCache and CalculateVersion. CalculateVersion fills a LongVersion struct,
 * whose Make methods produce both the long and short strings. LongVersion.Parse splits a long
 * string back into its eight fields.
 */
using System;
using System.Collections.Generic;

namespace ProjenyLib.Util
{
    /// <summary>
    ///  Cache short version, so only 1-point of logic to calculate version number.
    /// </summary>
    public static class VersionUtil
    {
        // VERSION -----------------------------------------------------------

        public static string GetLongVersionS3(IProjenyContext context, string branch)
        {
            // Passing null makes the config pick the tag prefix it uses when no build id is given.
            return GetCache(context, branch, null).LongVersion;
        }

        public static string GetLongVersion(this IProjenyContext context, string branch, string productBuildId)
        {
            // Null and empty ids both go down the null path, so the config never sees an empty id.
            if (string.IsNullOrEmpty(productBuildId))
                return GetLongVersionS3(context, branch);

            return GetCache(context, branch, productBuildId).LongVersion;
        }

        public static string GetShortVersionS3(IProjenyContext context, string branch)
        {
            return GetCache(context, branch, null).ShortVersion;
        }

        public static string GetShortVersion(IProjenyContext context, string branch, string productBuildId)
        {
            if (string.IsNullOrEmpty(productBuildId))
                return GetShortVersionS3(context, branch);

            return GetCache(context, branch, productBuildId).ShortVersion;
        }


        // VERSION CACHE --------------------------------------------------

        private class VersionCache
        {
            public string Branch { get; set; }
            public string LongVersion { get; set; }
            public string ShortVersion { get; set; }
        }

        /// <summary>
        /// A process-wide cache keyed by tag prefix only. A later call with a different branch but
        /// the same prefix returns the version built for the first branch.
        /// </summary>
        private static Dictionary<string, VersionCache> _cache = new Dictionary<string, VersionCache>();

        /// <summary>
        /// A null or empty build id maps to whatever prefix the config returns for null.
        /// </summary>
        private static VersionCache GetCache(IProjenyContext context, string branch, string productBuildId)
        {
            // The prefix is the dictionary key, so the config must not return null here, or
            // TryGetValue throws ArgumentNullException.
            var tagPrefix = context.Config.GetVersionTagPrefix(productBuildId);

            if (_cache.TryGetValue(tagPrefix, out var result))
                return result;

            // If git lookup or parsing throws, nothing is stored, and the next call tries again.
            result = MakeVersionCache(context, branch, tagPrefix);
            // Not synchronised. Concurrent first calls for the same prefix can make Add throw.
            _cache.Add(tagPrefix, result);
            return result;
        }

        private static VersionCache MakeVersionCache(IProjenyContext context, string branch, string tagPrefix)
        {
            CalculateVersion(context, branch, tagPrefix, out var longVersion, out var shortVersion);
            var result = new VersionCache()
            {
                Branch = branch,
                LongVersion = longVersion,
                ShortVersion = shortVersion
            };
            return result;
        }

        // IMPLEMENTATION ------------------------------------------------

        private static void CalculateVersion(IProjenyContext context, string branch, string tagPrefix, out string longVersion, out string shortVersion)
        {
            branch = GitUtil.MakeBranchDirName(branch);

            string major, minor, patch, commits;

            // A non-empty override wins over git tags, and tagPrefix is then unused, so every
            // prefix gets the same numbers.
            var overrideVersion = context.Config.RuntimeSettings.OverrideVersion;

            if (!string.IsNullOrEmpty(overrideVersion))
            {
                ParseVersionStr(overrideVersion, out major, out minor, out patch, out commits);
            }
            else
            {
                context.Git.GetLastVersionTag(tagPrefix,
                    out major,
                    out minor,
                    out patch,
                    out commits);
            }

            // Time is captured once per cache entry, so later calls keep the first timestamp.
            var date = DateTimeUtil.UtcNow_UnixTime();
            // The commit id is read in both branches, so an override still carries the real
            // commit.
            var commitId = context.Git.GetCommitId();

            // The friendly name is fixed, so every long string starts with it. ShortBranch keeps
            // at most three characters of the converted branch name: "develop" becomes "dev", and
            // shorter names stay whole.
            var version = new LongVersion()
            {
                FriendlyName = "Wisteria",
                Major = major,
                Minor = minor,
                Patch = patch,
                Commits = commits,
                ShortBranch = branch.Substring(0, Math.Min(3, branch.Length)),
                CommitId = commitId,
                UtcUnixTime = date
            };

            // Both strings come from the same struct, so the short form always matches the first
            // fields of the long form.
            longVersion = version.MakeLongVersion();
            shortVersion = version.MakeShortVersion();
        }

        private static void ParseVersionStr(string versionStr, out string major, out string minor, out string patch, out string commits)
        {
            // Empty pieces are kept as they are. "1..3" parses with an empty minor, but "1.2" or
            // "1.2.3.4.5" reaches the throw below.
            var parts = versionStr.Split('.');

            if (parts.Length == 3)
            {
                major = parts[0];
                minor = parts[1];
                patch = parts[2];
                commits = "0";
                return;
            }

            if (parts.Length == 4)
            {
                major = parts[0];
                minor = parts[1];
                patch = parts[2];
                commits = parts[3];
                return;
            }

            throw new ArgumentException("'" + versionStr + "' is not a valid short version string.");
        }
    }

    /// <summary>
    /// Appname.1.0.0.0.001.ABCDEF.1524786310
    /// Appname.Major.Minor.Patch.Commits.ShortBranch.CommitId.UtcUnixTime
    /// </summary>
    public struct LongVersion
    {
        public string FriendlyName;
        public string Major;
        public string Minor;
        public string Patch;
        public string Commits;
        public string ShortBranch;
        public string CommitId;
        public string UtcUnixTime;

        /// <summary>
        /// Needs exactly 8 dot-separated parts. A field that itself contains a dot breaks the round
        /// trip with MakeLongVersion.
        /// </summary>
        public static LongVersion Parse(string value)
        {
            // For example, "Wisteria.1.0.0.12.dev.abc123.1524786310" yields Major "1", Commits
            // "12", ShortBranch "dev" and UtcUnixTime "1524786310".
            var parts = value.Split('.');
            if (parts.Length != 8) throw new ArgumentException("'" + value + "' is not a valid long version string.");

            return new LongVersion()
            {
                FriendlyName = parts[0],
                Major = parts[1],
                Minor = parts[2],
                Patch = parts[3],
                Commits = parts[4],
                ShortBranch = parts[5],
                CommitId = parts[6],
                UtcUnixTime = parts[7]
            };
        }

        /// <summary>
        /// A null or empty format, or "L", gives the long form. "S" gives the short form. Case is
        /// ignored, and anything else throws.
        /// </summary>
        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format))
                return MakeLongVersion();

            // The invariant ignore-case comparer lets "l" and "s" work too.
            var comparer = StringComparer.InvariantCultureIgnoreCase;

            if (comparer.Equals(format, "L"))
            {
                return MakeLongVersion();
            }
            else if (comparer.Equals(format, "S"))
            {
                return MakeShortVersion();
            }

            throw new ArgumentException("format: '" + format + "' is not a valid format string.");
        }

        public override string ToString()
        {
            // The parameterless overload always returns the long form.
            return ToString(null);
        }

        public string MakeLongVersion()
        {
            // Fields are joined in the fixed order that Parse expects. With Major 1, Minor 0,
            // Patch 0, Commits 12, ShortBranch dev, CommitId abc123 and time 1524786310, the
            // result is "Wisteria.1.0.0.12.dev.abc123.1524786310". A null field adds an empty
            // piece but keeps its dot.
            return FriendlyName + "." + Major + "." + Minor + "." + Patch + "." + Commits + "." + ShortBranch + "." + CommitId + "." + UtcUnixTime;
        }

        public string MakeShortVersion()
        {
            // Example: 1.0.0.12.
            return Major + "." + Minor + "." + Patch + "." + Commits;
        }
    }
}
