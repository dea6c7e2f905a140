/*
 * Adds AppendFormatLine, which is AppendFormat followed by a line break and returns the builder so
 * calls chain.
 */
using System.Text;

namespace ModestTree.Util
{
    public static class StringBuilderExtensions
    {
        public static StringBuilder AppendFormatLine(this StringBuilder builder, string format, params object[] args)
        {
            return builder.AppendFormat(format, args).AppendLine();
        }
    }
}
