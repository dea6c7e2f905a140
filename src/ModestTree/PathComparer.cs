using System;
using System.Collections.Generic;
using System.IO;

namespace ModestTree
{
    /// <summary>
    /// Compares file system paths as the same place: either separator, no trailing separator, and
    /// letter case ignored where the file system ignores it (Windows).
    /// </summary>
    public class PathComparer : IEqualityComparer<string>, IComparer<string>
    {
        public static readonly PathComparer Instance = new PathComparer();

        static StringComparison Comparison
        {
            get { return OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        static string Normalize(string path)
        {
            return path?.Replace('\\', '/').TrimEnd('/');
        }

        public bool Equals(string x, string y)
        {
            return string.Equals(Normalize(x), Normalize(y), Comparison);
        }

        public int GetHashCode(string path)
        {
            var normalized = Normalize(path);
            return normalized == null ? 0 : normalized.GetHashCode(Comparison);
        }

        public int Compare(string x, string y)
        {
            return string.Compare(Normalize(x), Normalize(y), Comparison);
        }
    }
}
