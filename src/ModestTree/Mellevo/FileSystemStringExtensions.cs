namespace ModestTree.Mellevo
{
    public static class FileSystemStringExtensions
    {
        // Keeps the first length characters (FileSystemEntry drops a folder name's trailing separator).
        public static string Truncate(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }
    }
}
