using System.IO;

namespace ModestTree
{
    /// <summary>
    /// Directory links: a folder that stands for another folder (a junction on Windows, a symbolic
    /// link elsewhere).
    /// </summary>
    public static class JunctionPoint
    {
        /// <summary>
        /// Makes junctionPoint a link to targetDir (the target comes first). An existing link there
        /// is replaced when overwrite is set; a real directory or file there throws.
        /// </summary>
        public static void Create(string targetDir, string junctionPoint, bool overwrite)
        {
            if (Exists(junctionPoint))
            {
                if (!overwrite)
                {
                    throw new IOException("Directory link '" + junctionPoint + "' already exists");
                }

                Delete(junctionPoint);
            }
            else if (Directory.Exists(junctionPoint) || File.Exists(junctionPoint))
            {
                throw new IOException("'" + junctionPoint + "' already exists and is not a directory link");
            }

            Directory.CreateSymbolicLink(junctionPoint, Path.GetFullPath(targetDir));
        }

        public static bool Exists(string path)
        {
            return Directory.Exists(path) && new DirectoryInfo(path).LinkTarget != null;
        }

        /// <summary>
        /// Removes the link itself; the target folder and its files stay.
        /// </summary>
        public static void Delete(string path)
        {
            if (Exists(path))
            {
                Directory.Delete(path);
            }
        }

        public static string GetTarget(string path)
        {
            return Exists(path) ? new DirectoryInfo(path).LinkTarget : null;
        }
    }
}
