/*
 * Plain data holder pairing a FolderTypes value with an optional allowed platform and three
 * package directory strings.
 */
using ProjenyLib.Util;

#pragma warning disable 1591

namespace ProjenyLib
{
    public class FolderTypeInfo
    {
        public FolderTypes EnumValue;
        public Platforms? AllowedPlatform;
        public string ProjectPackageParentDir;
        public string ProjectPackageRoot;
        public string ProjectPackageLinkDir;
    }
}
