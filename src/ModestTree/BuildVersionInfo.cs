namespace ModestTree
{
    /// <summary>
    /// A build's version: product name, four numbers (e.g. 2.5.1 build 340), branch and commit.
    /// Only the first three numbers decide whether one version is behind or ahead of another.
    /// </summary>
    public class BuildVersionInfo
    {
        public BuildVersionInfo()
            : this("", 0, 0, 0, 0, "", "")
        {
        }

        public BuildVersionInfo(
            string name, int superMajor, int major, int minor, int micro, string branch = "", string commit = "")
        {
            Name = name;
            SuperMajor = superMajor;
            Major = major;
            Minor = minor;
            Micro = micro;
            Branch = branch;
            Commit = commit;
        }

        public string Name { get; }
        public int SuperMajor { get; }
        public int Major { get; }
        public int Minor { get; }
        public int Micro { get; }
        public string Branch { get; }
        public string Commit { get; }

        /// <summary>
        /// "2.5.1"
        /// </summary>
        public string ToStringSemVer()
        {
            return string.Format("{0}.{1}.{2}", SuperMajor, Major, Minor);
        }

        /// <summary>
        /// "2.5.1.340"
        /// </summary>
        public string ToStringWithMicroVersion()
        {
            return ToStringSemVer() + "." + Micro;
        }

        /// <summary>
        /// "2.5.1.340", followed by the branch when there is one: "2.5.1.340 (pub)".
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(Branch) ? ToStringWithMicroVersion() : ToStringWithMicroVersion() + " (" + Branch + ")";
        }
    }

    public static partial class BuildVersionHelper
    {
        // returns true if _versionInfo is ahead of givenVersion
        public static bool IsAheadGivenVersion(BuildVersionInfo givenVersion)
        {
            // Ahead means the given version is behind this one; equal versions are neither.
            return !IsBehindGivenVersion(givenVersion)
                && (VersionInfo.SuperMajor != givenVersion.SuperMajor
                    || VersionInfo.Major != givenVersion.Major
                    || VersionInfo.Minor != givenVersion.Minor);
        }

        /// <summary>
        /// The version text shown to the user.
        /// </summary>
        public static string GetBuildVersionInfo()
        {
            return VersionInfo.ToString();
        }

        /// <summary>
        /// A build of the public release branch ("pub"), as given to customers.
        /// </summary>
        public static bool IsPublicVersion()
        {
            return VersionInfo.Branch == "pub";
        }

        /// <summary>
        /// A build of the long-term support branch ("lts").
        /// </summary>
        public static bool IsLtsVersion()
        {
            return VersionInfo.Branch == "lts";
        }
    }
}
