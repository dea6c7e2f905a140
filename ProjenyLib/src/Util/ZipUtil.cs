using System.IO.Compression;

namespace ProjenyLib.Util
{
    internal static class ZipUtil
    {
        public static void CreateZipFile(this IProjenyContext context, string dirPath, string zipPath)
        {
            dirPath = context.Vars.ExpandPath(dirPath, null);
            zipPath = context.Vars.ExpandPath(zipPath, null);

            context.Sys.CreateParentDirectory(zipPath);
            context.Sys.DeleteFile(zipPath);
            ZipFile.CreateFromDirectory(dirPath, zipPath);
        }

        public static void ExtractZipFile(this IProjenyContext context, string zipPath, string dirPath)
        {
            dirPath = context.Vars.ExpandPath(dirPath, null);
            zipPath = context.Vars.ExpandPath(zipPath, null);

            ZipFile.ExtractToDirectory(zipPath, dirPath);
        }
    }
}
