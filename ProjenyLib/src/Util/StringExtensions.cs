/*
 * String extensions for emptiness checks; IsValid is true only for a non-null, non-empty string.
 */
namespace ProjenyLib.Util
{
    public static class StringExtensions
    {

        public static bool IsNullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool IsValid(this string str)
        {
            return !str.IsNullOrEmpty();
        }

    }
}
