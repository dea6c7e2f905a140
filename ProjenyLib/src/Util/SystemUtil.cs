/*
 * Wraps file, directory, junction and process operations for the rest of the library, expanding
 * most incoming paths and command lines through the context's Vars before use. Deletes go through
 * DeleteRecursive and DeleteCore. They remove a folder's files first, then its subfolders, then
 * the folder itself, unlinking junctions instead of descending into them and retrying each removal
 * with pauses. Copies, moves and writes create missing parent folders first. Process launches
 * funnel into ExecuteCore and a ProcessExecutor, while mklink runs through cmd.exe. Besides the
 * context and default encoding, the only shared state is the static set of names that junction
 * cleanup spares at the root.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace ProjenyLib.Util
{
    public class SystemUtil
    {
        /// <summary>
        /// Used only for the extra hint DeleteCore logs on its last failed try; it limits no path.
        /// </summary>
        const int MAX_PATH = 260;

        readonly ProjenyServices _context;
        /// <summary>
        /// Used by the text read, write and append methods when no encoding is passed.
        /// WriteAllLines and AppendAllLines don't use it and take File's own default.
        /// </summary>
        readonly Encoding DefaultEncoding = Encoding.UTF8;

        public SystemUtil(ProjenyServices context)
        {
            _context = context;
        }

        public bool DirectoryExists(string dirPath)
        {
            dirPath = _context.Vars.Expand(dirPath);
            return Directory.Exists(dirPath);
        }

        public void DeleteDirectory(string dirPath)
        {
            dirPath = _context.Vars.ExpandPath(dirPath);
            // Passing wait=true gives every file and folder in the tree up to ten delete attempts.
            // A directory that doesn't exist is a no-op, because DeleteCore treats an absent path
            // as done.
            DeleteRecursive(dirPath, true, true);
        }

        // Returns number of total directories deleted
        public int DeleteEmptySubDirectories(string dirPath, bool includeSelf = false)
        {
            // Works bottom-up and counts each removed folder. Example: for A/B/C, where C is empty
            // and B holds only C, C is removed (1), then B finds itself empty and goes (1), so the
            // result is 2. A itself is kept unless includeSelf is true.
            dirPath = _context.Vars.Expand(dirPath);

            if (!Directory.Exists(dirPath))
            {
                return 0;
            }

            if (dirPath.Length >= 256)
            {
                // Path too long windows cannot handle this - assume it is empty
                // Won't get deleted now though
                return 0;
            }

            if (IsJunction(dirPath))
            {
                // Otherwise this will delete source directory too
                return 0;
            }

            int total = 0;

            // Children are processed before the emptiness check below, so a parent that held only
            // empty folders becomes empty in the same call.
            foreach (var subDir in Directory.GetDirectories(dirPath))
            {
                total += DeleteEmptySubDirectories(subDir, true);
            }

            if (includeSelf && Directory.EnumerateFileSystemEntries(dirPath).IsEmpty())
            {
                Log.Debug($"Removing empty folder '{dirPath}'");
                // This non-recursive delete throws if something appeared in the folder after the
                // check.
                Directory.Delete(dirPath, false);
                total += 1;

                var metaPath = Path.Combine(dirPath, Path.GetFileName(dirPath) + ".meta");

                if (File.Exists(metaPath))
                {
                    Log.Debug($"Removing meta file '{metaPath}'");
                    File.Delete(metaPath);
                }
            }

            return total;
        }

        public void CreateDirectory(string path)
        {
            path = _context.Vars.Expand(path);
            Directory.CreateDirectory(path);
        }

        public void CreateParentDirectory(string fullPath)
        {
            fullPath = _context.Vars.Expand(fullPath);
            // For a bare file name GetDirectoryName returns an empty string, and CreateDirectory
            // throws on that, so the path must contain a folder part.
            string folder = Path.GetDirectoryName(fullPath);
            Directory.CreateDirectory(folder);
        }

        public IEnumerable<string> EnumerateDirectories(
            string path, string searchPattern = null, bool recursive = false, bool namesOnly = false)
        {
            // This is an iterator, so expansion and the scan start only when the caller first
            // enumerates, and a missing folder throws at that point. With namesOnly and recursive
            // together, same-named folders in different branches come back as duplicates.
            path = _context.Vars.ExpandPath(path);
            searchPattern = searchPattern == null ? "*" : searchPattern;
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (var dir in Directory.EnumerateDirectories(path, searchPattern, searchOption))
            {
                yield return namesOnly ? Path.GetFileName(dir) : dir;
            }
        }

        /// <summary>
        /// With namesOnly, recursive results lose their folder and keep only the name and
        /// extension.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(
            string path, string searchPattern = null, bool recursive = false, bool namesOnly = false)
        {
            path = _context.Vars.ExpandPath(path);
            searchPattern = searchPattern == null ? "*" : searchPattern;
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (var file in Directory.EnumerateFiles(path, searchPattern, searchOption))
            {
                yield return namesOnly ? Path.GetFileName(file) : file;
            }
        }

        public IEnumerable<string> GetParentDirectories(string path, bool includeSelf)
        {
            // Walks upward until GetDirectoryName yields null or empty past the root. Example: for
            // folder C:\a\b, includeSelf=true yields C:\a\b, C:\a, C:\, and false yields C:\a,
            // C:\. An existing file is replaced by its folder first, so it is never yielded
            // itself.
            path = _context.Vars.Expand(path);

            if (File.Exists(path))
            {
                path = Path.GetDirectoryName(path);
            }

            if (string.IsNullOrEmpty(path))
            {
                yield break;
            }

            if (!includeSelf)
            {
                path = Path.GetDirectoryName(path);
            }

            while (!string.IsNullOrEmpty(path))
            {
                yield return path;
                path = Path.GetDirectoryName(path);
            }
        }

        public void CopyDirectory(string srcPath, string destPath, bool overwrite = false, bool silent = false)
        {
            srcPath = _context.Vars.Expand(srcPath);
            destPath = _context.Vars.Expand(destPath);

            // overwrite goes to each File.Copy, and silent swallows only IOException. So
            // overwrite=false with silent=true keeps existing destination files and carries on
            // with the rest.
            CopyDirectoryRecursive(new DirectoryInfo(srcPath), destPath, overwrite, silent);
        }

        public void MoveDirectory(string srcPath, string destPath)
        {
            srcPath = _context.Vars.Expand(srcPath);
            destPath = _context.Vars.Expand(destPath);

            // Merges into the destination: same-named files there are replaced, and the source
            // folder is removed only if it ends up empty.
            MoveDirectoryRecursive(new DirectoryInfo(srcPath), new DirectoryInfo(destPath));
        }

        public bool FileExists(string path)
        {
            path = _context.Vars.Expand(path);
            return File.Exists(path);
        }

        public void DeleteFile(string path)
        {
            path = _context.Vars.ExpandPath(path);
            // Shares the retrying path with directory deletes, so a missing file is a no-op and a
            // locked one gets up to ten attempts.
            DeleteRecursive(path, false, true);
        }

        public void CopyFile(string srcPath, string destPath)
        {
            srcPath = _context.Vars.Expand(srcPath);
            destPath = _context.Vars.Expand(destPath);
            CreateParentDirectory(destPath);
            File.Copy(srcPath, destPath, true);
        }

        public void MoveFile(string srcPath, string destPath)
        {
            srcPath = _context.Vars.Expand(srcPath);
            destPath = _context.Vars.Expand(destPath);

            // File.Move throws when the destination exists, so the old file is removed first
            // through DeleteFile and its retries.
            if (FileExists(destPath))
            {
                DeleteFile(destPath);
            }

            CreateParentDirectory(destPath);
            File.Move(srcPath, destPath);
        }

        public void WriteAllLines(string path, IEnumerable<string> lines)
        {
            path = _context.Vars.Expand(path);
            CreateParentDirectory(path);
            // The sequence is fully materialized before the file is opened.
            File.WriteAllLines(path, lines.ToArray());
        }

        public void WriteAllText(string path, string contents, Encoding encoding = null)
        {
            path = _context.Vars.Expand(path);
            encoding = encoding ?? DefaultEncoding;
            CreateParentDirectory(path);
            File.WriteAllText(path, contents, encoding);
        }

        public void AppendAllLines(string path, IEnumerable<string> lines)
        {
            path = _context.Vars.Expand(path);
            CreateParentDirectory(path);
            File.AppendAllLines(path, lines.ToArray());
        }

        public void AppendAllText(string path, string contents, Encoding encoding = null)
        {
            path = _context.Vars.Expand(path);
            encoding = encoding ?? DefaultEncoding;
            CreateParentDirectory(path);
            File.AppendAllText(path, contents, encoding);
        }

        public IEnumerable<string> ReadAllLines(string path, Encoding encoding = null)
        {
            path = _context.Vars.Expand(path);
            encoding = encoding ?? DefaultEncoding;
            // Reads the whole file at call time; the result is an array, not a lazy reader.
            return File.ReadAllLines(path, encoding);
        }

        public string ReadAllText(string path, Encoding encoding = null)
        {
            path = _context.Vars.Expand(path);
            encoding = encoding ?? DefaultEncoding;
            return File.ReadAllText(path, encoding);
        }

        public void EditTextFile(string filePath)
        {
            filePath = _context.Vars.ExpandPath(filePath);

            if (!FileExists(filePath))
            {
                _context.Log.Error($"Cannot open '{filePath}': File does not exist.");
                return;
            }

            try
            {
                // Test this by setting default extension to 2 different programs, then changing
                // it several times and ensuring this works
                var progPaths = Interop.AssocQueryString(Interop.AssocStr.Command, ".txt");

                // The association is a command template, and its %1 placeholder is replaced by the
                // expanded path. Example: prog.exe %1 becomes prog.exe followed by the path.
                if (progPaths.Contains("%1"))
                {
                    progPaths = progPaths.Replace("%1", filePath);
                }

                // This doesn't block, so the editor keeps running after this method returns.
                ExecuteNoWait(progPaths);
            }
            catch (Exception e)
            {
                _context.Log.Error($"Cannot open '{filePath}' with default text file association.\n{e.GetType().Name}: {e.Message}");

                // This fallback covers any exception above. It goes through ExecuteAndWait with
                // its default ThrowOnError=true.
                var cmd = "start file://" + filePath;
                ExecuteAndWait(cmd);
            }
        }

        public void CreateJunction(string srcPath, string linkPath)
        {
            // Both ends are made absolute, so mklink receives full paths.
            srcPath = Path.GetFullPath(_context.Vars.Expand(srcPath));
            linkPath = Path.GetFullPath(_context.Vars.Expand(linkPath));

            if (!Directory.Exists(srcPath))
            {
                throw new ProjenyException($"Directory not found: srcPath='{srcPath}'");
            }

            // mklink doesn't create missing folders, so the parent is created here. If a link path
            // already exists, mklink fails and ExecuteShellCommand's assert reports it.
            CreateParentDirectory(linkPath);

            // We might have to use native code http://www.codeproject.com/Articles/15633/Manipulating-NTFS-Junction-Points-in-NET
            // But that requires a whole bunch of interop - simpler to just run the command shell
            ExecuteShellCommand("mklink /J \"" + linkPath + "\" \"" + srcPath + "\"");
        }

        public void DeleteJunction(string linkDir)
        {
            linkDir = _context.Vars.Expand(linkDir);

            // Only a directory carrying the reparse attribute is touched, and anything else is
            // left alone silently. RemoveDirectory deletes the link entry and leaves the target
            // folder's contents in place.
            if (Directory.Exists(linkDir) && IsJunction(linkDir))
            {
                NativeUtils.RemoveDirectory(linkDir);
            }
        }

        // Returns true if the path exists and is a reparse point (such as a junction)
        public bool IsJunction(string dirPath)
        {
            // Since only the attribute is checked, directory symlinks and reparse-point files also
            // report true.
            dirPath = _context.Vars.Expand(dirPath);

            if (Directory.Exists(dirPath) || File.Exists(dirPath))
            {
                var attributes = File.GetAttributes(dirPath);
                return (attributes & FileAttributes.ReparsePoint) != 0;
            }
            return false;
        }

        public void RemoveJunctionsInDirectory(string dirPath, bool recursive)
        {
            dirPath = _context.Vars.Expand(dirPath);
            // isRoot starts true, so the skip list applies to the first level only.
            RemoveJunctionsInternal(dirPath, recursive, true);
        }

        void RemoveJunctionsInternal(string dirPath, bool recursive, bool isRoot)
        {
            // Do some special handling for the root dir since we want to preserve some directories
            if (!Directory.Exists(dirPath))
            {
                return;
            }

            foreach (string subdir in Directory.GetDirectories(dirPath))
            {
                // Do not delete these directories because Unity regenerates them
                // which is expensive.  Assume that user will not want them inside
                // a unity project
                if (isRoot && _skippedJunctions.Contains(Path.GetFileName(subdir)))
                {
                    continue;
                }

                // Names in _skippedJunctions are spared only at the top level and are matched
                // case-sensitively. Deeper down, such junctions are removed like any other.
                var subdirPath = Path.Combine(dirPath, subdir);

                if (IsJunction(subdirPath))
                {
                    DeleteJunction(subdirPath);

                    // Removes the .meta file beside the link folder; File.Delete does nothing when
                    // it is absent.
                    File.Delete(subdirPath + ".meta");
                }
                else if (recursive)
                {
                    // By construction, we know this is not a junction because we check above.
                    RemoveJunctionsInternal(subdirPath, true, false);
                }
            }
        }

        /// <summary>
        /// Blocks until cmd exits, then asserts a zero exit code, so a failed builtin surfaces with
        /// its command line. The text gets no Vars expansion.
        /// </summary>
        public void ExecuteShellCommand(string commandLine)
        {
            // For now just pass it directly to a cmd shell
            // This is useful for running builtin stuff like copy or mklink
            var procInfo = new Process();
            procInfo.StartInfo.FileName = "cmd.exe";
            procInfo.StartInfo.Arguments = "/C " + commandLine;
            procInfo.StartInfo.RedirectStandardInput = false;
            procInfo.StartInfo.RedirectStandardOutput = false;
            // CreateNoWindow only takes effect with UseShellExecute false.
            procInfo.StartInfo.CreateNoWindow = true;
            procInfo.StartInfo.UseShellExecute = false;
            procInfo.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procInfo.Start();
            procInfo.WaitForExit();

            Assert.That(procInfo.ExitCode == 0,
                "Cmd failed: ExitCode={0} CommandLine={1}",
                procInfo.ExitCode, commandLine);
        }

        public void ExecuteNoWait(string commandLine, string startDir = null)
        {
            // Returns once the process has started, because ExecuteCore's wait defaults to false.
            // The returned code is discarded.
            ExecuteCore(commandLine, startDir);
        }

        // Returns the process exit code
        public int ExecuteAndWait(
            string commandLine, string startDir = null, bool outputAll = false,
            bool newWindow = false, float timeout = 0,
            bool? throwOnError = null, string externalLogPath = null)
        {
            // A null throwOnError reaches ProcessExecutor as ThrowOnError=true, so pass false
            // explicitly to opt out. timeout is passed on as TimeoutInSeconds.
            return ExecuteCore(commandLine, startDir, outputAll,
                newWindow, true, timeout, throwOnError, externalLogPath);
        }

        public string ExecuteAndReturnOutput(string commandLine, bool skipExpandVars = false)
        {
            if (!skipExpandVars)
            {
                commandLine = _context.Vars.Expand(commandLine);
            }

            var options = new ExecuteOptions()
                {
                    ReturnOutput = true,
                    ThrowOnError = true,
                    WaitForExit = true,
                };

            // Output is read before the executor is disposed at the end of the using block.
            using (var process = new ProcessExecutor(_context.Log, commandLine, options))
            {
                process.Execute();
                return process.Output;
            }
        }

        public bool ConfirmChoice(string promptMessage)
        {
            Console.WriteLine(promptMessage);
            // ReadKey echoes the key without a newline, hence the WriteLine after it. Only y or Y
            // confirms; any other key, Enter included, declines.
            var key = Console.ReadKey();
            Console.WriteLine();

            if (key.KeyChar == 'y' || key.KeyChar == 'Y')
            {
                return true;
            }

            return false;
        }

        public void TryKillAdbExe()
        {
            try
            {
                // /f /IM force-ends every adb.exe by image name. The catch below swallows any
                // exception, not only the not-running case.
                ExecuteAndWait("taskkill /f /IM adb.exe");
            }
            catch
            {
                // This will throw if the program doesn't currently exist, which is fine
            }
        }

        public bool IsDotNetAssembly(string path)
        {
            path = _context.Vars.ExpandPath(path);

            try
            {
                // BadImageFormatException means the file isn't a managed assembly.
                // FileLoadException still counts as one, because the file was recognised but
                // couldn't be loaded. A missing file isn't caught and throws.
                AssemblyName.GetAssemblyName(path);
                return true;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
            catch (System.IO.FileLoadException)
            {
                return true;
            }
        }

        /// <summary>
        /// Creates destPath (a no-op if present), copies this level's files, then recurses into
        /// each subfolder with the combined destination.
        /// </summary>
        void CopyDirectoryRecursive(DirectoryInfo srcDir, string destPath, bool overwrite, bool silent)
        {
            // Check if the target directory exists, if not, create it.
            Directory.CreateDirectory(destPath);

            // Copy each file into it’s new directory.
            foreach (FileInfo fi in srcDir.GetFiles())
            {
                try
                {
                    File.Copy(fi.FullName, Path.Combine(destPath, fi.Name), overwrite);
                }
                catch (IOException)
                {
                    if (silent)
                    {
                        continue;
                    }
                    throw;
                }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo di in srcDir.GetDirectories())
            {
                CopyDirectoryRecursive(di, Path.Combine(destPath, di.Name), overwrite, silent);
            }
        }

        // This is much faster than using copy + delete
        // This is more efficient than moving the individual files because
        // the OS will see that it is the same volume
        // See http://support.microsoft.com/kb/310316
        void MoveDirectoryRecursive(DirectoryInfo srcDir, DirectoryInfo destDir)
        {
            // Check if the source directory exists
            if (!srcDir.Exists)
            {
                throw new ArgumentException("srcDir not found.");
            }

            // Trailing separators are trimmed so C:\src\ and C:\src compare equal. The separator
            // added before StartsWith keeps C:\srcOld from counting as inside C:\src.
            var srcFullPath = srcDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destFullPath = destDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (destFullPath == srcFullPath || destFullPath.StartsWith(srcFullPath + Path.DirectorySeparatorChar))
            {
                // I don't think this will ever happen given the checks we have above
                // but just to be safe .. 
                // http://ngotogithub.codeplex.com/workitem/6927
                throw new InvalidOperationException("destDir cannot be a subdirectory of srcDir.");
            }

            // Check if the target directory exists.  If not, create it.
            if (!destDir.Exists)
            {
                destDir.Create();
            }

            foreach (FileInfo file in srcDir.GetFiles())
            {
                // Move each file into the new directory, replacing any files
                // of the same name
                var destFilePath = Path.Combine(destDir.FullName, file.Name);

                if (File.Exists(destFilePath))
                {
                    // MoveTo throws if the target exists, so deleting it first is what makes
                    // same-named files get replaced.
                    File.Delete(destFilePath);
                }

                file.MoveTo(destFilePath);
            }

            foreach (DirectoryInfo subDir in srcDir.GetDirectories())
            {
                // Move each subdirectory using recursion.
                var newDestDir = Path.Combine(destDir.FullName, subDir.Name);
                var newDestDirInfo = new DirectoryInfo(newDestDir);
                MoveDirectoryRecursive(subDir, newDestDirInfo);
            }

            // It's possible at this point that srcDir has some remaining files due to there
            // being multiple files on srcDir or one of its subdirectories that had the same
            // name
            // To be consistent with a regular file move, don't delete the remaining files
            // but preserve them

            if (srcDir.EnumerateFileSystemInfos().IsEmpty())
            {
                // If the directory is now empty, delete it
                srcDir.Delete(true);
            }
        }

        /// <summary>
        /// Deletes depth-first: this folder's files, then each subfolder, then the folder itself
        /// through DeleteCore. The listings are copied with ToList so that deleting doesn't alter
        /// the enumeration. A file, or a folder that doesn't exist, goes straight to DeleteCore.
        /// </summary>
        void DeleteRecursive(string path, bool isDir, bool wait)
        {
            if (isDir && Directory.Exists(path))
            {
                foreach (var subFile in Directory.EnumerateFiles(path).ToList())
                {
                    DeleteRecursive(subFile, false, wait);
                }

                foreach (var subDir in Directory.EnumerateDirectories(path).ToList())
                {
                    // Remove only the link itself, never the folder it points at.
                    if (IsJunction(subDir))
                    {
                        // Because the link is gone before DeleteCore deletes this folder
                        // recursively, that delete can't reach the target.
                        DeleteJunction(subDir);
                        continue;
                    }

                    DeleteRecursive(subDir, true, wait);
                }
            }

            DeleteCore(path, isDir, wait);
        }

        /// <summary>
        /// wait gives 10 attempts, otherwise 1. The counter is decremented before each attempt, so
        /// the tenth attempt is the last, after nine 5-second sleeps (about 45s). A path that is
        /// absent afterwards counts as done. Earlier exceptions are swallowed. On the last attempt
        /// the exception is wrapped, and a path still present without any exception also throws.
        /// </summary>
        void DeleteCore(string path, bool isDir, bool wait)
        {
            var successMessage = isDir ? "Directory deleted: \"{0}\"".Fmt(path) : "File deleted: \"{0}\"".Fmt(path);
            var errorMessage = isDir ?
                "Could not delete directory at \"{0}\"".Fmt(path)
                : "Could not delete file at \"{0}\"".Fmt(path);

            int tries = wait ? 10 : 1;
            bool didWarn = false;

            while (true)
            {
                tries--;
                var isLastTry = tries <= 0;

                try
                {
                    bool done = false;

                    if (isDir)
                    {
                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, true);
                        }

                        if (!Directory.Exists(path))
                        {
                            done = true;
                        }
                    }
                    else
                    {
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }

                        if (!File.Exists(path))
                        {
                            done = true;
                        }
                    }

                    if (done)
                    {
                        // The success line is traced only after a retry warning, so it pairs with
                        // that warning in the log.
                        if (didWarn)
                        {
                            _context.Log.Trace(successMessage);
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    if (isLastTry)
                    {
                        _context.Log.Warn($"{e.GetType().Name}: {e.Message}");

                        if (path.Length >= MAX_PATH
                            && e.Message.Contains("Could not find a part of the path"))
                        {
                            _context.Log.Warn($"Possible cause: path exceeds MAX_PATH. '{path}'");
                        }

                        throw new ProjenyException(errorMessage, e);
                    }
                }

                if (isLastTry)
                {
                    throw new ProjenyException(errorMessage);
                }

                _context.Log.Warn($"{errorMessage}  Waiting to try again...");
                didWarn = true;
                Thread.Sleep(5000);
            }
        }

        // Returns the process exit code
        int ExecuteCore(
            string commandLine, string startDir = null, bool outputAll = false,
            bool newWindow = false, bool wait = false, float timeout = 0,
            bool? throwOnError = null, string externLogPath = null)
        {
            // Expands both the command line and startDir, with a null startDir turned into an
            // empty string first, and maps the arguments one-to-one onto ExecuteOptions.
            commandLine = _context.Vars.Expand(commandLine);
            startDir = _context.Vars.Expand(startDir ?? String.Empty);

            var options = new ExecuteOptions()
                {
                    WorkingDirectory = startDir,
                    ShowWindow = newWindow,
                    ThrowOnError = throwOnError ?? true,
                    WaitForExit = wait,
                    TimeoutInSeconds = timeout,
                    ExternalLogPath = externLogPath,
                    OutputAll = outputAll
                };

            using (var process = new ProcessExecutor(_context.Log, commandLine, options))
            {
                process.Execute();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Static and shared by all instances. The default comparer makes these names
        /// case-sensitive.
        /// </summary>
        static HashSet<string> _skippedJunctions = new HashSet<string>()
        {
            "Library",
            "Temp",
            ".mtnuget",
        };

        static class NativeUtils
        {
            /// <summary>
            /// SetLastError makes the Win32 error code available after a false return.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool RemoveDirectory(string lpPathName);
        }
    }
}
