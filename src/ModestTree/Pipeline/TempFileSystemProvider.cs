using System.IO;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The file system of a builder's working directory, where generated files are written. A new
    /// file never replaces another: "mesh.bin" taken gives "mesh_1.bin", then "mesh_2.bin".
    /// </summary>
    public class TempFileSystemProvider : LocalExternalFileSystemProvider
    {
        readonly string _workingDirectory;

        // A command's builder has no working directory of its own.
        public TempFileSystemProvider(string workingDirectory)
            : base(workingDirectory ?? "")
        {
            _workingDirectory = workingDirectory;
        }

        public FileStream CreateGeneratedWriteStream(string preferredLocalPath, out ContentProvider content)
        {
            var directory = Path.GetDirectoryName(preferredLocalPath);
            var name = Path.GetFileNameWithoutExtension(preferredLocalPath);
            var extension = Path.GetExtension(preferredLocalPath);
            var localPath = preferredLocalPath;

            for (int numTaken = 1; ; ++numTaken)
            {
                var fullPath = Path.Combine(_workingDirectory, localPath);

                if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                {
                    PathUtil.CreateParentDirectory(fullPath);

                    try
                    {
                        var stream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write);
                        content = OpenPath(localPath, false);
                        return stream;
                    }
                    catch (IOException) when (File.Exists(fullPath))
                    {
                        // Taken between the check and the create: try the next name.
                    }
                }

                localPath = Path.Combine(directory, name + "_" + numTaken + extension);
            }
        }
    }
}
