/*
 * Adds HasVersion to INuGetPackage; it is true when Version is neither null nor empty.
 */
using System;

namespace ProjenyLib.Util
{
    static class NuGetPackageExtensions
    {
        public static bool HasVersion(this INuGetPackage source)
        {
            return !string.IsNullOrEmpty(source.Version);
        }
    }
}
