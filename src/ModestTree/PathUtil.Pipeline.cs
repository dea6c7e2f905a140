/*
 * Thin wrappers over System.IO that answer questions about paths, plus string extensions that
 * forward to PathUtil's ChangeFilename and IsSubPath.
 */
using System;
using System.IO;

namespace ModestTree
{
    public static partial class PathUtil
    {
        /// <summary>
        /// A path that does not exist is not read-only; a directory never is.
        /// </summary>
        public static bool IsPathReadOnly(string path)
        {
            // GetAttributes runs only after File.Exists succeeds, so a missing path returns false
            // instead of throwing.
            return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
        }

        /// <summary>
        /// Null when nothing stands at the path.
        /// </summary>
        public static DateTime? GetPathLastModified(string path)
        {
            // Files are checked before directories. Both times are in UTC, so comparing them with
            // local times needs a conversion first.
            if (File.Exists(path))
                return File.GetLastWriteTimeUtc(path);
            if (Directory.Exists(path))
                return Directory.GetLastWriteTimeUtc(path);
            return null;
        }

        public static bool PathExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            // Also creates any missing parent directories, and does nothing when the directory
            // already exists.
            Directory.CreateDirectory(path);
        }
    }

    public static class PathStringExtensions
    {
        /// <summary>
        /// Extension form of PathUtil.ChangeFilename, so it can be called directly on a path
        /// string.
        /// </summary>
        public static string ChangeFilename(this string originalPath, string newFilename)
        {
            return PathUtil.ChangeFilename(originalPath, newFilename);
        }

        public static bool IsSubPath(this string parent, string child)
        {
            return PathUtil.IsSubPath(parent, child);
        }
    }
}
