using System;
using System.IO;

namespace ModestTree
{
    public static partial class PathUtil
    {
        /// <summary>
        /// A new path in the system's temporary folder that no file holds yet; the file is not
        /// made.
        /// </summary>
        public static string CreateTemporaryFilePath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
        }

        /// <summary>
        /// Moves a finished file into place in one step, replacing what stands there, so a reader
        /// never sees half of it; the target's folder is made when missing.
        /// </summary>
        public static void MoveConsistent(string sourcePath, string targetPath)
        {
            var targetDir = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            Directory.CreateDirectory(targetDir);
            File.Move(sourcePath, targetPath, true);
        }

        /// <summary>
        /// Deletes the file when it is there.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
