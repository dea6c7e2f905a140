/*
 * Reads two optional text resources once, on first use, and caches what they yield: the version
 * text is split into parts, and the build time becomes a DateTime. Both public properties and the
 * version comparison call LazyInit first, so resources load only on first access. Any missing or
 * unparsable resource is logged as a warning and yields a default value instead of throwing.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ModestTree
{
    /// <summary>
    /// The BuildVersion file is a resource generated at build-time that lets us embed version information
    /// Its contents are parsed at runtime into a BuildVersionInfo
    /// The BuildTimeUtc file is a resource that stores when the build was completed
    /// </summary>
    public static partial class BuildVersionHelper
    {
        static BuildVersionInfo _versionInfo;
        static DateTime? _buildTimeUtc;
        /// <summary>
        /// Tracks whether LazyInit has run; after that, the cached values are returned even if
        /// loading produced only defaults.
        /// </summary>
        static bool _hasInitialized;
        public static BuildVersionInfo VersionInfo
        {
            get { LazyInit();  return _versionInfo; }
        }
        public static DateTime? BuildTimeUtc
        {
            get { LazyInit(); return _buildTimeUtc; }
        }
        static void LazyInit()
        {
            if (_hasInitialized)
                return;

            // The flag is set before loading, so a failed load is not retried on later calls.
            _hasInitialized = true;
            _versionInfo = GetVersionInfo();
            _buildTimeUtc = TryGetBuildUtcTime();
        }

        static BuildVersionInfo GetVersionInfo()
        {
            var versionInfo = Resources.Load<TextAsset>("BuildVersion");
            if (versionInfo == null)
                return new BuildVersionInfo();

            try
            {
                // The text must be eight dot-separated parts, with the second to fifth all digits,
                // for example "a.1.2.3.4.b.c.d"; the eighth part must be present but is not used.
                var match = Regex.Match(versionInfo.text, "^([^.]*)\\.(\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)\\.([^.]*)\\.([^.]*)\\.([^.]*)$", RegexOptions.Singleline);
                // If the match fails, the group values are empty and int.Parse throws, which the
                // catch turns into a default BuildVersionInfo.
                return new BuildVersionInfo(
                    match.Groups[1].Value,
                    int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture),
                    match.Groups[6].Value,
                    match.Groups[7].Value
                    );
            }
            catch (Exception e)
            {
                Log.WarnException("Error occurred while calculating version information", e);
                return new BuildVersionInfo();
            }
        }
        static DateTime? TryGetBuildUtcTime()
        {
            var buildTimeUtc = Resources.Load<TextAsset>("BuildTimeUtc");
            if (buildTimeUtc == null)
                return null;

            try
            {
                // The text is read as a tick count; a non-numeric or out-of-range value throws and
                // yields null.
                return new DateTime(long.Parse(buildTimeUtc.text, CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Log.WarnException("Error occurred while calculating version information", e);
                return null;
            }
        }


        // returns true if _versionInfo is behind givenVersion
        public static bool IsBehindGivenVersion(BuildVersionInfo givenVersion)
        {
            LazyInit();
            // Only these three numbers count, compared in order, so later fields never affect the
            // result.
            int[] myVersionSignificantNumbers = new int[] { _versionInfo.SuperMajor, _versionInfo.Major, _versionInfo.Minor };
            int[] givenVersionSignificantNumbers = new int[] { givenVersion.SuperMajor, givenVersion.Major, givenVersion.Minor };

            for (int i = 0; i < myVersionSignificantNumbers.Length; i++)
            {
                // The first differing position decides: 1.2.3 against 1.3.0 returns true at the
                // second position.
                if (myVersionSignificantNumbers[i] < givenVersionSignificantNumbers[i])
                    return true;
                if (myVersionSignificantNumbers[i] > givenVersionSignificantNumbers[i])
                    return false;
            }

            // Both myVersionSignificantNumbers and givenVersionSignificantNumbers are the same
            // Therefore, _versionInfo is not behind givenVersion
            return false;
        }
    }
}
