/*
 * Formats a log entry as a local time stamp, the level in brackets and the message, with any stack
 * trace on the lines that follow. The builder overload appends to a builder that the caller owns.
 * The other two overloads make their own builder and return the text.
 */
using System;
using System.Text;

namespace ModestTree.Util
{
    /// <summary>
    /// Builds the one line that a log stream writes for a message: time, level, message and,
    /// when there is one, the stack trace on the lines below.
    /// </summary>
    public static class LogStreamUtil
    {
        public static void CreateLine(StringBuilder builder, LogLevel level, string message, MtStackTrace stackTrace)
        {
            AppendHeader(builder, level, message);

            // A null trace or one without frames adds nothing, so the entry stays on a single
            // line.
            if (stackTrace != null && stackTrace.Frames.Count > 0)
            {
                builder.AppendLine();
                // Trailing whitespace and line breaks are trimmed, so the entry does not end in a
                // blank line.
                builder.Append(stackTrace.ToString().TrimEnd());
            }
        }

        public static string CreateLine(LogLevel level, string message, MtStackTrace stackTrace)
        {
            var builder = new StringBuilder();
            CreateLine(builder, level, message, stackTrace);
            return builder.ToString();
        }

        public static string CreateLine(LogLevel level, string message, string stackTrace)
        {
            var builder = new StringBuilder();
            AppendHeader(builder, level, message);

            if (!string.IsNullOrEmpty(stackTrace))
            {
                builder.AppendLine();
                builder.Append(stackTrace.TrimEnd());
            }

            return builder.ToString();
        }

        static void AppendHeader(StringBuilder builder, LogLevel level, string message)
        {
            // Local time with milliseconds, then the enum member's name, giving text such as
            // 14:03:07.250 [Level] message.
            builder.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
            builder.Append(" [");
            builder.Append(level.ToString());
            builder.Append("] ");
            builder.Append(message);
        }
    }
}
