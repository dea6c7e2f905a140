/*
 * Splits NuGet version text into a numeric System.Version and an optional suffix, keeping the
 * source text for ToString. Every comparison operator, CompareTo and Equals go through the single
 * static Compare. Compare puts null below any version, orders by the numeric part first, and only
 * then looks at the suffix. NuGetVersionRange relies on these operators for its bounds checks.
 */
using ProjenyLib.Util;

namespace ProjenyLib.Util
{
    class NuGetVersion
    {
        string? _source;
        System.Version? _version;
        string? _suffix;

        public static NuGetVersion Parse(string source)
        {
            try
            {
                // The version group must parse with System.Version (2 to 4 dot-separated
                // integers); the suffix group may be empty. Any failure is wrapped in
                // ProjenyException.
                var matches = NuGetUtil.VersionRegex.Matches(source);
                var version = matches[0].Groups["version"].Value;
                var suffix = matches[0].Groups["suffix"].Value;
                return new NuGetVersion
                {
                    _source = source,
                    _version = System.Version.Parse(version),
                    _suffix = suffix
                };
            }
            catch (System.Exception e)
            {
                throw new ProjenyException("NuGetVersion failed to parse '" + source + "'", e);
            }
        }

        public static bool operator >(NuGetVersion versionA, NuGetVersion versionB)
        {
            return Compare(versionA, versionB) > 0;
        }

        public static bool operator <(NuGetVersion versionA, NuGetVersion versionB)
        {
            return Compare(versionA, versionB) < 0;
        }

        public static bool operator >=(NuGetVersion versionA, NuGetVersion versionB)
        {
            return Compare(versionA, versionB) >= 0;
        }

        public static bool operator <=(NuGetVersion versionA, NuGetVersion versionB)
        {
            return Compare(versionA, versionB) <= 0;
        }

        /// <summary>
        /// == goes through Compare, so comparing with null is well defined: it is true only when
        /// both sides are null.
        /// </summary>
        public static bool operator ==(NuGetVersion versionA, NuGetVersion versionB)
        {
            return Compare(versionA, versionB) == 0;
        }

        public static bool operator !=(NuGetVersion versionA, NuGetVersion versionB)
        {
            return Compare(versionA, versionB) != 0;
        }

        public int CompareTo(NuGetVersion other)
        {
            return Compare(this, other);
        }

        public override string ToString()
        {
            return _source!;
        }

        public static int Compare(NuGetVersion? versionA, NuGetVersion? versionB)
        {
            // Special case - if same object (including both null) then they are equal
            if (ReferenceEquals(versionA, versionB))
            {
                return 0;
            }
            // Any specified version is greater than versions a range of versions
            else if (ReferenceEquals(versionA, null))
            {
                return -1;
            }
            else if (ReferenceEquals(versionB, null))
            {
                return 1;
            }

            // Numeric parts decide first: 1.10.0 > 1.9.0. System.Version treats a missing part as
            // lower, so 1.0 < 1.0.0.
            var compareResult = versionA._version!.CompareTo(versionB._version!);

            if (compareResult != 0)
            {
                return compareResult;
            }

            // These are candidate versions
            var aIsCandidate = !string.IsNullOrEmpty(versionA._suffix);
            var bIsCandidate = !string.IsNullOrEmpty(versionB._suffix);

            // If one is candidate and one is not then the candidate is greater
            if (aIsCandidate != bIsCandidate)
            {
                // With equal numbers, "1.0.0-beta" compares greater than "1.0.0".
                return aIsCandidate ? 1 : -1;
            }

            // Otherwise if both are candidates then we compare alphabetically
            if (aIsCandidate && bIsCandidate)
            {
                // Suffixes sort in alphabetical order, ignoring case:
                // "-alpha" compares less than "-beta".
                return string.Compare(versionA._suffix, versionB._suffix, System.StringComparison.InvariantCultureIgnoreCase);
            }

            // Otherwise they are equal
            Assert.That(versionA._source == versionB._source, "NuGetVersion not equal. '" + versionA._source + "' vs '" + versionB._source + "'");
            // This point is reached only when both numeric parts are equal and neither has a
            // suffix. Differently written but equal numbers, such as "01.0.0" and "1.0.0", fail
            // this assertion.
            return 0;
        }

        public override bool Equals(object? obj)
        {
            // Anything that is not a NuGetVersion is unequal; otherwise equality is Compare
            // returning 0.
            return obj is NuGetVersion other && Compare(this, other) == 0;
        }

        public override int GetHashCode()
        {
            int hash = 17;

            // Combines the numeric part and the suffix with the usual 17/31 multipliers. Parse
            // always sets _suffix, to an empty string when there is none, so the call is on a
            // non-null value for parsed instances.
            hash = hash * 31 + this._version.GetHashCode();
            hash = hash * 31 + this._suffix.GetHashCode();

            return hash;
        }
    }
}
