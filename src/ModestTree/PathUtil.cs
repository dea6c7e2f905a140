/*
 * Provides static helpers for comparing, normalizing, splitting and resolving file system paths,
 * and for copying, enumerating, sizing and reading files and directories. Most methods are pure
 * string work over System.IO.Path and share the separator tables and compiled regexes declared at
 * the top of the class. NormalizeDirectorySeparators, IsDirectorySeperator and SplitPath are
 * building blocks that the comparison and resolution methods call. The file system methods act
 * directly on disk, and several recurse through directory trees. A few members read Unity's
 * platform or persistent data path, so they depend on the Unity runtime.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree
{
    // Do not store any paths, always accept paths directly
    // Which ever paths you get, assume they exist
    // because checking for the existence of a path in every method is tedious
    // and we shouldn't be lazy and just always check if paths are null or not relative or whatever.
    // The one exception to that is Create* methods which can handle cases when
    // directories already exist, since the caller should not have to know about whether
    // a path already exists or not
    public static partial class PathUtil
    {
        /// <summary>
        /// Matches any question mark; GetWildcardRegex uses it to decide that a pattern must match
        /// exactly.
        /// </summary>
        static Regex _hasQuestionMarkRegEx = new Regex(@"\?", RegexOptions.Compiled);
        /// <summary>
        /// Character class of the characters GetWildcardRegex rejects in a pattern: slash,
        /// backslash, colon, angle brackets, pipe and double quote.
        /// </summary>
        static Regex _illegalCharactersRegex = new Regex("[" + @"\/:<>|" + "\"]", RegexOptions.Compiled);
        /// <summary>
        /// Matches a trimmed pattern that has some text before a final dot, and captures the part
        /// after the last dot as group 1, which GetWildcardRegex treats as the extension.
        /// </summary>
        static Regex _catchExtentionRegex = new Regex(@"^\s*.+\.([^\.]+)\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Regex suffix that GetWildcardRegex appends so a three-character extension can be
        /// followed by more characters, but never by another dot.
        /// </summary>
        static string _nonDotCharacters = @"[^.]*";
        /// <summary>
        /// Both separator forms, so NormalizeDirectorySeparators rewrites forward and back slashes
        /// whatever the platform is.
        /// </summary>
        static readonly char[] _normalizeReplaceCharacters = new char[] { '/', '\\' };

        /// <summary>
        /// Always a backslash, whatever the platform; the array fields below hold the platform's
        /// own separators instead.
        /// </summary>
        public static readonly char DirectorySeparator = '\\';
        public static readonly string DirectorySeparatorString = "\\";
        /// <summary>
        /// The platform's primary and alternate separators; on platforms where they are the same
        /// character, both entries hold it.
        /// </summary>
        public static readonly char[] DirectorySeparatorCharacters = new char[]
        {
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar,
        };

        public static readonly string[] DirectorySeparatorStrings = new string[]
        {
            System.IO.Path.DirectorySeparatorChar.ToString(),
            System.IO.Path.AltDirectorySeparatorChar.ToString()
        };

        /// <summary>
        /// Linear scan of DirectorySeparatorCharacters, so any character the platform accepts as a
        /// separator counts.
        /// </summary>
        public static bool IsDirectorySeperator(char ch)
        {
            for (int i = 0; i < DirectorySeparatorCharacters.Length; ++i)
            {
                if (DirectorySeparatorCharacters[i] == ch)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares two paths case-insensitively, character by character, and treats any two
        /// separator characters as equal. Two nulls are equal, and one null is not. The lengths
        /// must match, so "a/b" and "a//b" are unequal, and so are paths that differ only by a
        /// trailing slash.
        /// </summary>
        public static bool IsPathEqual(string path1, string path2)
        {
            if (path1 == null && path2 == null)
            {
                return true;
            }
            if ((path1 == null || path2 == null) || path1.Length != path2.Length)
            {
                return false;
            }

            for (int i = 0; i < path1.Length; ++i)
            {
                var char1 = char.ToLower(path1[i]);
                var char2 = char.ToLower(path2[i]);

                if (char1 != char2)
                {
                    // The characters differ after lowering, and they still match only when both
                    // are separators, such as '/' against '\\' on a platform that uses both.
                    if (!IsDirectorySeperator(char1) || !IsDirectorySeperator(char2))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True only when child is exactly one folder level below parent. With parent "c:/foo", the
        /// child "c:/foo/bar" or "c:/foo/bar/" gives true, while "c:/foo/bar/baz" gives false. An
        /// empty parent accepts any single-segment child.
        /// </summary>
        public static bool IsChildSubPath(string parent, string child)
        {
            // Normalize to catch "foo/bar" and "foo\bar"
            parent = parent == "" ? "" : NormalizeDirectorySeparators(parent);
            child = child == "" ? "" : NormalizeDirectorySeparators(child);

            if (
                // If we don't at least make sure that they start the same then we
                // don't even need to continue
                !child.StartsWith(parent)

                // case "foo", "foo"
                // Also true if parent == child
                || parent == child

                // case "foo/bar", "foo"
                || parent.Length >= child.Length)
            {
                return false;
            }

            // The index in child where its remainder after the parent prefix starts.
            int matchIdx = parent.Length;

            // Account for possible trailing slash at end of the parent string
            if (matchIdx < child.Length && IsDirectorySeperator(child[matchIdx]))
            {
                matchIdx++;
            }
            else if (parent.Length > 0 && !IsDirectorySeperator(parent[parent.Length - 1]))
            {
                // case "c:/foo", "c:/foobar"
                return false;
            }

            // The remainder must be a single folder name, optionally followed by a slash
            //
            // "c:/foo", "c:/foo/bar"  =>  "bar" (doesn't contain slash - good)
            // "c:/foo", "c:/foo/bar/baz"  =>  "bar/baz" (contains slash - bad)
            var matchIdx2 = child.IndexOfAny(DirectorySeparatorCharacters, matchIdx);
            // A separator is allowed only as the last character, so one trailing slash after the
            // child folder name is still accepted.
            return matchIdx2 == -1 || matchIdx2 == child.Length-1;
        }

        /// <summary>
        /// Both paths are made absolute first, so relative and absolute forms of the same location
        /// compare alike. The test is a plain string prefix check, and it is case-sensitive.
        /// </summary>
        public static bool IsSubPath(string parent, string child)
        {
            // Normalize to catch "foo/bar" and "foo\bar"
            parent = parent == "" ? "" : System.IO.Path.GetFullPath(parent);
            child = child == "" ? "" : System.IO.Path.GetFullPath(child);

            return parent.Length <= child.Length && child.StartsWith(parent);
        }

        public static bool IsWildcardPath(string path)
        {
            for (int i = path.LastIndexOfAny(DirectorySeparatorCharacters) + 1; i < path.Length; ++i)
            {
                if (path[i] == '*')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws ArgumentException when Path.GetDirectoryName rejects the path; IsAssertPathValid
        /// runs the same check and returns a bool instead.
        /// </summary>
        public static void AssertPathIsValid(string path)
        {
            // There doesn't seem to be a standard .NET way to validate that the path
            // has valid characters and such
            // Therefore use the fact that Path.GetDirectoryName with an invalid path
            // will throw an exception

            try
            {
                Path.GetDirectoryName(path);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Invalid path '{0}'".Fmt(path, e));
            }
        }

        /// <summary>
        /// Same probe as AssertPathIsValid, but any exception becomes false.
        /// </summary>
        public static bool IsAssertPathValid(string path)
        {
            try
            {
                Path.GetDirectoryName(path);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes "." segments and collapses "folder/.." pairs. With '\\' as the separator,
        /// "a\.\b\..\c" becomes "a\c". A ".." that has no earlier folder to cancel is kept. Only
        /// the platform's primary separator splits the path, so call NormalizeDirectorySeparators
        /// first when the input mixes slashes.
        /// </summary>
        public static string NormalizeParentDirectories(string path)
        {
            var parts = path.Split(Path.DirectorySeparatorChar);
            var appendedFolders = new List<string>();

            for (int i = 0; i < parts.Length; ++i)
            {
                var part = parts[i];

                if (part == ".")
                {
                    continue;
                }

                // Only cancels a folder this loop has already kept; a leading ".." falls through
                // and is added as is.
                if (part == ".." && appendedFolders.Count > 0)
                {
                    appendedFolders.RemoveAt(appendedFolders.Count - 1);
                    continue;
                }

                appendedFolders.Add(part);
            }

            string newPath = "";

            foreach (var folder in appendedFolders)
            {
                // Rebuilds the path with the platform separator. An empty input produces an empty
                // result.
                newPath = Path.Combine(newPath, folder);
            }

            return newPath;
        }

        /// <summary>
        /// Rewrites every forward and back slash to the given separator in two Replace passes, so
        /// mixed input comes out uniform.
        /// </summary>
        public static string NormalizeDirectorySeparators(string path, char seperator)
        {
            foreach (var ch in _normalizeReplaceCharacters)
            {
                path = path.Replace(ch, seperator);
            }

            return path;
        }

        public static string NormalizeDirectorySeparators(string path)
        {
            return NormalizeDirectorySeparators(path, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Folds Path.Combine over the arguments from left to right. At least one argument is
        /// required, so the assert fails on an empty call.
        /// </summary>
        public static string Combine(params string[] paths)
        {
            Assert.That(paths.Length > 0);
            string fullPath = paths[0];

            for (int i = 1; i < paths.Length; i++)
            {
                fullPath = Path.Combine(fullPath, paths[i]);
            }

            return fullPath;
        }

        /// <summary>
        /// Keeps the directory and drops only the last extension, so "dir/a.b.c" becomes "dir/a.b".
        /// </summary>
        public static string RemoveExtension(string fullPath)
        {
            var directoryPath = Path.GetDirectoryName(fullPath);
            var modelName = Path.GetFileNameWithoutExtension(fullPath);
            return Path.Combine(directoryPath, modelName);
        }

        /// <summary>
        /// Builds a path from fromDirectory to toPath using ".." steps. For example, from "C:\a\b"
        /// to "C:\a\c\d.txt" the common segments are "C:" and "a", one ".." covers "b", and the
        /// result is "..\c\d.txt". Segments are compared case-insensitively. A call with only two
        /// string arguments binds to this overload rather than the one with an optional extension,
        /// because C# prefers the candidate that needs no default arguments.
        /// </summary>
        public static string GetRelativePath(string toPath, string fromDirectory)
        {
            Assert.IsNotNull(toPath);
            Assert.IsNotNull(fromDirectory);

            // An empty base directory leaves toPath unchanged, with no full-path resolution.
            if (string.IsNullOrEmpty(fromDirectory))
                return toPath;

            fromDirectory = Path.GetFullPath(fromDirectory);
            toPath = Path.GetFullPath(toPath);

            // Paths on different roots, such as different drives, have no relative form, so the
            // absolute target is returned.
            if (Path.IsPathRooted(fromDirectory) && Path.IsPathRooted(toPath)
                && String.Compare(System.IO.Path.GetPathRoot(fromDirectory), Path.GetPathRoot(toPath), true) != 0)
            {
                return toPath;
            }

            var relativePath = new List<String>();
            var fromParts = fromDirectory.Split(Path.DirectorySeparatorChar);
            var toParts = toPath.Split(Path.DirectorySeparatorChar);

            int length = Math.Min(fromParts.Length, toParts.Length);
            int lastCommonRoot = -1;

            // find common root
            for (int x = 0; x < length; x++)
            {
                if (String.Compare(fromParts[x], toParts[x], true) != 0)
                    break;

                lastCommonRoot = x;
            }

            // No shared first segment, so the absolute target is returned.
            if (lastCommonRoot == -1)
                return toPath;

            // add .. for each extra folder in fromDirectory
            for (int x = lastCommonRoot + 1; x < fromParts.Length; x++)
            {
                // Empty segments, such as the one left by a trailing separator, do not count as
                // folders to climb out of.
                if (fromParts[x].Length > 0)
                    relativePath.Add("..");
            }

            // add folders from toPath
            for (int x = lastCommonRoot + 1; x < toParts.Length; x++)
                relativePath.Add(toParts[x]);

            var outputParts = new String[relativePath.Count];
            relativePath.CopyTo(outputParts, 0);

            return String.Join(Path.DirectorySeparatorChar.ToString(), outputParts);
        }

        /// <summary>
        /// Keeps the directory of originalPath and replaces the whole file name, extension
        /// included.
        /// </summary>
        public static string ChangeFilename(string originalPath, string newFilename)
        {
            var directoryPath = Path.GetDirectoryName(originalPath);
            return Path.Combine(directoryPath, newFilename);
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing level and does nothing if the directory
        /// already exists.
        /// </summary>
        public static void CreateParentDirectory(string fullPath)
        {
            var parentPath = Path.GetDirectoryName(fullPath);
            Directory.CreateDirectory(parentPath);
        }

        /// <summary>
        /// Mirrors a source directory into a destination directory according to the flags. The copy
        /// pass handles files, then recurses into subfolders with removeMissing forced off. The
        /// remove pass deletes destination files that are absent from the source, deletes whole
        /// destination folders that are absent from the source, and recurses with all the copy
        /// flags off. The two passes therefore never run together inside one recursive call.
        /// </summary>
        public static void SyncDirectoryContents(
            string sourceDirectoryPath, string destDirectoryPath, bool copyMissing = true, bool overwriteExisting = false, bool skipUnmodified = false, bool removeMissing = false)
        {
            if (!Directory.Exists(destDirectoryPath))
            {
                Directory.CreateDirectory(destDirectoryPath);
            }

            if (copyMissing)
            {
                foreach (var sourceFilePath in Directory.GetFiles(sourceDirectoryPath))
                {
                    var destFilePath = Path.Combine(destDirectoryPath, Path.GetFileName(sourceFilePath));

                    bool destFileExists = File.Exists(destFilePath);

                    // With skipUnmodified, a source file that is no newer than an existing
                    // destination file is left alone, even when overwriteExisting is set.
                    if (destFileExists && skipUnmodified && File.GetLastWriteTime(sourceFilePath) <= File.GetLastWriteTime(destFilePath))
                    {
                        // Destination is same age or newer
                        continue;
                    }

                    // An existing destination file is replaced only when overwriteExisting is set;
                    // otherwise only missing files are copied.
                    if (!destFileExists || overwriteExisting)
                    {
                        File.Copy(sourceFilePath, destFilePath, true);
                    }
                }

                // Also copy folders
                foreach (var sourceSubDirectoryPath in Directory.GetDirectories(sourceDirectoryPath))
                {
                    SyncDirectoryContents(
                        sourceSubDirectoryPath, Path.Combine(destDirectoryPath, Path.GetFileName(sourceSubDirectoryPath)),
                        copyMissing, overwriteExisting, skipUnmodified, false);
                }
            }

            if (removeMissing)
            {
                foreach (var destFilePath in Directory.GetFiles(destDirectoryPath))
                {
                    var sourceFilePath = Path.Combine(sourceDirectoryPath, Path.GetFileName(destFilePath));

                    if (!File.Exists(sourceFilePath))
                    {
                        File.Delete(destFilePath);
                    }
                }

                // Also remove folders that aren't there
                foreach (var destSubDirectoryPath in Directory.GetDirectories(destDirectoryPath))
                {
                    var sourceSubDirectoryPath = Path.Combine(sourceDirectoryPath, Path.GetFileName(destSubDirectoryPath));

                    if (Directory.Exists(sourceSubDirectoryPath))
                    {
                        // The folder exists on both sides, so it recurses in remove-only mode to
                        // prune its contents.
                        SyncDirectoryContents(sourceSubDirectoryPath, destSubDirectoryPath, false, false, false, true);
                    }
                    else
                    {
                        Directory.Delete(destSubDirectoryPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields every file in the tree, breadth first: each directory's own files come
        /// before the files of its subdirectories. Because this is an iterator, the existence
        /// assert runs only when enumeration starts. A directory that cannot be listed is logged
        /// and skipped, and the walk goes on.
        /// </summary>
        public static IEnumerable<string> GetAllFilesUnderDirectory(string path)
        {
            Assert.That(Directory.Exists(path));

            var remainingDir = new Queue<string>();
            remainingDir.Enqueue(path);

            while (remainingDir.Count > 0)
            {
                path = remainingDir.Dequeue();

                try
                {
                    // Subdirectories are queued before this directory's files are read, so a
                    // failure to read the files still lets the walk descend.
                    foreach (var subDir in Directory.GetDirectories(path))
                    {
                        remainingDir.Enqueue(subDir);
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorException(e);
                }

                string[] files = null;

                try
                {
                    files = Directory.GetFiles(path);
                }
                catch (Exception e)
                {
                    Log.ErrorException(e);
                }

                if (files != null)
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        yield return files[i];
                    }
                }

                files = null;
            }
        }

        // Split the given path by any directory separators
        public static IEnumerable<string> SplitPath(string fullPath)
        {
            var currSearchIdx = 0;
            var nextSepIdx = fullPath.IndexOfAny(DirectorySeparatorCharacters);

            while (nextSepIdx >= 0)
            {
                yield return fullPath.Substring(currSearchIdx, nextSepIdx - currSearchIdx);
                currSearchIdx = nextSepIdx + 1;
                nextSepIdx = fullPath.IndexOfAny(DirectorySeparatorCharacters, currSearchIdx);
            }

            if (currSearchIdx < fullPath.Length)
            {
                yield return fullPath.Substring(currSearchIdx);
            }
        }

        // Given a path that is relative, attempt to convert it to work with the given base path
        // The only caveat is that the relative path can go outside of the basePath
        // For example: "../foo/../"
        public static bool TryEvaluatePath(string basePath, string relativePath, out string resultPath)
        {
            foreach (var fragment in SplitPath(relativePath))
            {
                // Empty fragments come from doubled or leading separators and are ignored, the
                // same as ".".
                if (fragment == ""
                    || fragment == ".")
                {
                    // base path so no change
                    continue;
                }

                if (fragment == "..")
                {
                    if (basePath == "")
                    {
                        resultPath = null;
                        return false;
                    }

                    // Go up one folder
                    basePath = Path.GetDirectoryName(basePath);
                    continue;
                }

                // New folder level
                basePath = Path.Combine(basePath, fragment);
            }

            resultPath = basePath;
            return true;
        }

        /// <summary>
        /// Wraps the string in a DirectoryInfo. The path does not have to exist for the walk
        /// upward.
        /// </summary>
        public static IEnumerable<DirectoryInfo> GetAllParentDirectories(string path)
        {
            return GetAllParentDirectories(new DirectoryInfo(path));
        }

        // Gets all parent directory infos
        public static IEnumerable<DirectoryInfo> GetAllParentDirectories(DirectoryInfo dirInfo)
        {
            if (dirInfo == null)
            {
                yield break;
            }

            // DirectoryInfo.Parent returns null for the root directory
            // So no need to test for that
            // However, it returns the namespace root for UNC paths
            // eg. "\\SERVER\SOMEFOLDER" would return "\\" instead of null as expected
            // Therefore test for the namespace root
            if (dirInfo.Name == dirInfo.Root.Name)
            {
                yield break;
            }

            yield return dirInfo;

            foreach (var subDir in GetAllParentDirectories(dirInfo.Parent))
            {
                yield return subDir;
            }
        }

        /// <summary>
        /// Walks upward from the file's directory and returns the full name of the first existing
        /// directory that holds at least one "*.mtproj" file. It returns null if it reaches the
        /// root, or a directory that does not exist, without finding one.
        /// </summary>
        public static string TryGetProjectRootFromFile(string filePath)
        {
            var currentDirInfo = new DirectoryInfo(Path.GetDirectoryName(filePath));

            while (currentDirInfo != null && currentDirInfo.Exists)
            {
                if (currentDirInfo.GetFiles("*.mtproj").Length == 0)
                {
                    // Continue up looking for a .mtproj file
                    currentDirInfo = currentDirInfo.Parent;
                    continue;
                }

                return currentDirInfo.FullName;
            }

            return null;
        }

        /// <summary>
        /// On Android and iOS players, backslashes become '/'. On every other platform, both slash
        /// forms become the platform separator. Then one trailing separator is removed; a second
        /// one would remain.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (UnityEngine.Application.platform == RuntimePlatform.Android 
                || UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
            {
                path = path.Replace('\\', '/');
            }
            else
            {
                path = NormalizeDirectorySeparators(path);
            }

            // Remove trailing slash
            if (path.EndsWith("\\") || path.EndsWith("/"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path;
        }

        /// <summary>
        /// Always uses forward slashes. For a folder, exactly one trailing '/' is ensured; files
        /// are not changed beyond the slash direction.
        /// </summary>
        public static string NormalizeProjectPath(string projectPath, bool isFolder)
        {
            var newPath = projectPath.Replace('\\', '/');

            if (isFolder && !newPath.EndsWith("/"))
            {
                newPath = newPath + "/";
            }

            return newPath;
        }

        /// <summary>
        /// Expands environment variables, then returns the full path of an existing file. Failing
        /// that, for a bare name with no directory part, it searches each ';'-separated PATH entry
        /// in order and returns the first match. Otherwise it throws FileNotFoundException carrying
        /// the expanded name.
        /// </summary>
        public static string FindExePathFromEnvPath(string exe)
        {
            exe = Environment.ExpandEnvironmentVariables(exe);
            if (!File.Exists(exe))
            {
                if (Path.GetDirectoryName(exe) == String.Empty)
                {
                    foreach (string test in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                    {
                        string path = test.Trim();
                        // The assignment inside the condition replaces path with the candidate
                        // file path, and that value is what gets returned.
                        if (!String.IsNullOrEmpty(path) && File.Exists(path = Path.Combine(path, exe)))
                            return Path.GetFullPath(path);
                    }
                }
                throw new FileNotFoundException(new FileNotFoundException().Message, exe);
            }
            return Path.GetFullPath(exe);
        }

        /// <summary>
        /// Climbs from a rooted path to the nearest ancestor that exists as a directory. A path
        /// that names an existing file resolves to its containing directory. It returns null for
        /// relative input or when no ancestor exists.
        /// </summary>
        public static string FindClosestValidPath(string absolutePath)
        {
            if (!Path.IsPathRooted(absolutePath))
            {
                return null;
            }

            while (!Directory.Exists(absolutePath))
            {
                var parent = Directory.GetParent(absolutePath);

                if (parent == null)
                {
                    return null;
                }

                absolutePath = parent.FullName;
            }

            return absolutePath;
        }

        /// <summary>
        /// Unity's persistent data path, rewritten to use the platform separator.
        /// </summary>
        public static string UserStoragePath
        {
            get
            {
                return NormalizeDirectorySeparators(UnityEngine.Application.persistentDataPath);
            }
        }

        /// <summary>
        /// Rooted paths are returned unchanged, and relative ones are placed under UserStoragePath.
        /// </summary>
        public static string GetFullUserStoragePath(string relativePath)
        {
            if (Path.IsPathRooted(relativePath))
            {
                return relativePath;
            }

            return Path.Combine(UserStoragePath, relativePath);
        }

        /// <summary>
        /// Other readers may open the file at the same time, but writers may not. The caller owns
        /// the stream and must dispose it.
        /// </summary>
        public static Stream OpenRead(string fullPath)
        {
            return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Creates or truncates the file and locks it against all other opens until the caller
        /// disposes the stream.
        /// </summary>
        public static Stream OpenWrite(string fullPath)
        {
            return new FileStream(fullPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// StreamReader detects a byte order mark to pick the encoding and otherwise reads as
        /// UTF-8.
        /// </summary>
        public static async Task<string> ReadAllTextAsync(string fullPath)
        {
            using (FileStream stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. Disposing the writer flushes the buffered
        /// text before the stream closes.
        /// </summary>
        public static async Task WriteAllTextAsync(string fullPath, string text)
        {
            using (FileStream stream = new FileStream(
                fullPath, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                await writer.WriteAsync(text);
            }
        }

        public static string ReadAllText(string fullPath)
        {
            using (FileStream stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Appends to the caller's list without clearing it and returns only the number of lines
        /// added by this call. Line terminators are stripped.
        /// </summary>
        public static int ReadAllLines(string fullPath, List<string> lines)
        {
            int count = 0;

            using (FileStream stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                while (true)
                {
                    var line = reader.ReadLine();

                    if (line == null)
                    {
                        break;
                    }

                    count++;

                    lines.Add(line);
                }
            }

            return count;
        }

        /// <summary>
        /// Async form of the line reader above, with the same append-only contract and return
        /// value.
        /// </summary>
        public static async Task<int> ReadAllLinesAsync(string fullPath, List<string> lines)
        {
            int count = 0;

            using (FileStream stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                while (true)
                {
                    var line = await reader.ReadLineAsync();

                    if (line == null)
                    {
                        break;
                    }

                    count++;

                    lines.Add(line);
                }
            }

            return count;
        }

        /// <summary>
        /// Convenience overload that collects the lines into a new list.
        /// </summary>
        public static List<string> ReadAllLines(string fullPath)
        {
            var lines = new List<string>();
            ReadAllLines(fullPath, lines);
            return lines;
        }

        public static async Task<List<string>> ReadAllLinesAsync(string fullPath)
        {
            var lines = new List<string>();
            await ReadAllLinesAsync(fullPath, lines);
            return lines;
        }

        /// <summary>
        /// Strips the relativeToPath prefix from fullPath. For example, "C:\a\b\c.txt" relative to
        /// "C:\a" with extension ".json" gives "b\c.json". The prefix match ignores case. It throws
        /// when fullPath lies outside relativeToPath, and it returns "." when the two paths are the
        /// same.
        /// </summary>
        public static string GetRelativePath(string fullPath, string relativeToPath, string extension = null)
        {
            fullPath = Path.GetFullPath(fullPath);
            relativeToPath = Path.GetFullPath(relativeToPath);

            if (!fullPath.StartsWith(relativeToPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("fullPath is not a subpath of relativeToPath");
            }

            var start = relativeToPath.Length;

            // Account for '\' at end
            if (start < fullPath.Length && fullPath[start] == '\\')
            {
                start++;
            }
            else if (start < fullPath.Length && start > 0 && !IsDirectorySeperator(fullPath[start]) && !IsDirectorySeperator(relativeToPath[start - 1]))
            {
                throw new ArgumentException("fullPath is not a subpath of relativeToPath");
            }

            if (start >= fullPath.Length)
            {
                // Guess the user is trying to get the path relative to the same directory
                return ".";
            }

            if (extension != null)
            {
                // The extension swap happens after start is fixed, which is safe because only the
                // tail of fullPath changes.
                fullPath = Path.Combine(Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(fullPath) + extension);
            }

            return fullPath.Substring(start);
        }

        /// <summary>
        /// Same prefix logic as GetRelativePath, but applied to fullPath's containing directory. A
        /// file directly inside relativeToPath therefore gives ".".
        /// </summary>
        public static string GetRelativeDirectory(string fullPath, string relativeToPath)
        {
            fullPath = Path.GetDirectoryName(Path.GetFullPath(fullPath));
            relativeToPath = Path.GetFullPath(relativeToPath);

            if (!fullPath.StartsWith(relativeToPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("fullPath {0} is not a subpath of relativeToPath {1}", fullPath, relativeToPath));
            }

            var start = relativeToPath.Length;

            // Account for '\' at end
            if (start < fullPath.Length && fullPath[start] == '\\')
            {
                start++;
            }
            else if (start < fullPath.Length && start > 0 && !IsDirectorySeperator(fullPath[start]) && !IsDirectorySeperator(relativeToPath[start - 1]))
            {
                throw new ArgumentException(string.Format("fullPath {0} is not a subpath of relativeToPath {1}", fullPath, relativeToPath));
            }

            if (start >= fullPath.Length)
            {
                // Guess the user is trying to get the path relative to the same directory
                return ".";
            }

            return fullPath.Substring(start);
        }

        /// <summary>
        /// Resolves relativePath against workingDirectory into an absolute path. An absolute
        /// relativePath supplies its own directory instead. The extension, when given, replaces the
        /// file's extension. makeUnique appends "_1", "_2" and so on until no file or folder of
        /// that name exists, so an existing "out.txt" becomes "out_1.txt".
        /// </summary>
        public static string GetFullPath(
            string workingDirectory, string relativePath, string extension = null, bool makeUnique = false)
        {
            bool isAbsolutePath = Path.IsPathRooted(relativePath);

            // The fast path applies when there is no extension swap, no uniqueness check and no
            // absolute input: a plain combine and resolve.
            if (extension == null && !makeUnique && !isAbsolutePath)
            {
                return Path.GetFullPath(Path.Combine(workingDirectory, relativePath));
            }

            if (isAbsolutePath)
            {
                // For an absolute path, its directory becomes the base and only the file name is
                // processed further.
                workingDirectory = Path.GetDirectoryName(relativePath);
                relativePath = Path.GetFileName(relativePath);
            }

            if (extension == null)
            {
                // With no extension given, the existing one is kept, so the uniqueness suffix can
                // go before it.
                extension = Path.GetExtension(relativePath);
            }

            if (!string.IsNullOrEmpty(relativePath))
            {
                // Any folders inside relativePath are moved into workingDirectory, so that
                // filenameBase holds only the bare file name.
                var subDirectory = Path.GetDirectoryName(relativePath);

                if (subDirectory != "")
                {
                    workingDirectory = Path.Combine(workingDirectory, subDirectory);
                }
            }

            var filenameBase = Path.GetFileNameWithoutExtension(relativePath);
            var fullPath = Path.Combine(workingDirectory, filenameBase + extension);

            if (makeUnique)
            {
                var idx = 0;
                while (File.Exists(fullPath) || Directory.Exists(fullPath))
                {
                    idx++;
                    fullPath = Path.Combine(workingDirectory, filenameBase + "_" + idx + extension);
                }
            }

            return Path.GetFullPath(fullPath);
        }

        public static string GetFullDirectory(string workingDirectory, string relativeDirectory)
        {
            return Path.GetFullPath(Path.Combine(workingDirectory, relativeDirectory));
        }

        // hasQuestionMarkRegEx computed only once for code simplicity and because static Regexes are thread-safe by spec:
        // http://msdn.microsoft.com/en-us/library/system.text.regularexpressions.regex.aspx
        public static Regex GetWildcardRegex(string pattern, RegexOptions options)
        {
            if (pattern == null)
                throw new ArgumentNullException();

            pattern = pattern.Trim();

            if (pattern.Length == 0)
                throw new ArgumentException("Pattern is empty.");

            if (_illegalCharactersRegex.IsMatch(pattern))
                throw new ArgumentException("Pattern contains illegal characters.");

            bool hasExtension = _catchExtentionRegex.IsMatch(pattern);
            bool matchExact = false;

            if (_hasQuestionMarkRegEx.IsMatch(pattern))
            {
                matchExact = true;
            }
            else if (hasExtension)
            {
                matchExact = _catchExtentionRegex.Match(pattern).Groups[1].Length != 3;
            }

            string regexString = Regex.Escape(pattern);
            // Regex.Escape turns '*' into "\*" and '?' into "\?", so these replacements act only
            // on the wildcards and leave every other character literal.
            regexString = "^" + Regex.Replace(regexString, @"\\\*", ".*");
            regexString = Regex.Replace(regexString, @"\\\?", ".");

            // Treat "*.abc" like "*.abc*" for three character extensions without a question mark
            if (!matchExact && hasExtension)
            {
                regexString += _nonDotCharacters;
            }

            regexString += "$";

            return new Regex(regexString, options);
        }

        /// <summary>
        /// Returns a file's length, or the total size of a directory tree. It throws
        /// ArgumentException when the path is neither a file nor a directory.
        /// </summary>
        public static long GetFileOrDirectorySize(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                FileInfo info = new FileInfo(fullPath);
                return info.Length;
            }
            
            if (Directory.Exists(fullPath))
            {
                return GetDirectorySize(fullPath, true);
            }

            throw new ArgumentException("Invalid path '{0}'".Fmt(fullPath));
        }

        public static long GetDirectorySize(string workingDirectory, bool recursive)
        {
            return GetDirectorySize(new DirectoryInfo(workingDirectory), recursive);
        }

        /// <summary>
        /// Sums the byte lengths of this directory's files, then adds each subdirectory's total by
        /// recursion when recursive is set. Directories themselves add nothing.
        /// </summary>
        public static long GetDirectorySize(DirectoryInfo dirInfo, bool recursive)
        {
            long size = 0;
            foreach (FileInfo file in dirInfo.EnumerateFiles())
                size += file.Length;
            if (recursive)
            {
                foreach (DirectoryInfo dir in dirInfo.EnumerateDirectories())
                    size += GetDirectorySize(dir, true);
            }
            return size;
        }
    }
}
