namespace ModestTree.Util
{
    public static partial class UrlUtil
    {
        /// <summary>
        /// A path joined with the file system's separator, made into URL form: every separator a
        /// single forward slash.
        /// </summary>
        public static string NormalizeUrl(string path)
        {
            return string.Join("/", path.Split(PathSeparators, System.StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
