using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree
{
    public static partial class PathUtil
    {
        /// <summary>
        /// Combine, with every separator turned into the platform's own.
        /// </summary>
        public static string CombineAndNormalize(params string[] paths)
        {
            return NormalizeDirectorySeparators(Combine(paths));
        }

        /// <summary>
        /// Writes the text like WriteAllTextAsync does: UTF-8 without a byte order mark, replacing
        /// the file.
        /// </summary>
        public static void WriteAllText(string fullPath, string text)
        {
            using (FileStream stream = new FileStream(
                fullPath, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(text);
            }
        }

        public static void CopyFile(string from, string to, bool overwrite)
        {
            File.Copy(from, to, overwrite);
        }

        /// <summary>
        /// Copies without overwriting; a cancelled copy leaves a partial file behind.
        /// </summary>
        public static async Task CopyFileAsync(string from, string to, CancellationToken cancelToken)
        {
            using (var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destination = new FileStream(to, FileMode.CreateNew, FileAccess.Write))
            {
                await source.CopyToAsync(destination, cancelToken);
            }
        }

        public static void MoveFile(string from, string to)
        {
            File.Move(from, to);
        }

        /// <summary>
        /// A new path in the system's temporary folder; no file is made there yet.
        /// </summary>
        public static string CreateTemporaryFilePath()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        /// <summary>
        /// Moves a finished file over the destination in one step, so readers find either the old
        /// file or the whole new one; the destination's folder is made first.
        /// </summary>
        public static void MoveConsistent(string from, string to)
        {
            CreateParentDirectory(to);
            File.Move(from, to, true);
        }

        /// <summary>
        /// Deletes the file if it is there.
        /// </summary>
        public static void DeleteFile(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }
    }
}
