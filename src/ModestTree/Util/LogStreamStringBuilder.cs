/*
 * Gathers log messages into one in-memory text buffer, reached through a single lazily created
 * instance. RecordLog formats each message with LogStreamUtil.CreateLine, and GetFullLog returns
 * all the text appended so far.
 */
using System.Text;
using ModestTree.Util.Debugging;
using UnityEngine;

namespace ModestTree.Util
{
    public class LogStreamStringBuilder : ILogStream
    {
        readonly StringBuilder _stringBuilder = new StringBuilder();

        private static LogStreamStringBuilder _instance;
        public static LogStreamStringBuilder Instance
        {
            // Creates the instance on first read and returns that same one afterward.
            get { return _instance ?? (_instance = new LogStreamStringBuilder()); }
        }

        public string GetFullLog()
        {
            return _stringBuilder.ToString();
        }

        public void RecordLog(Log.LogMessageInfo messageInfo)
        {
            // Uses the text stack trace when one is set, and otherwise falls back to the
            // StackTrace value.
            if (string.IsNullOrEmpty(messageInfo.StackTraceString))
            {
                _stringBuilder.Append(LogStreamUtil.CreateLine(
                    messageInfo.Level, messageInfo.Message, messageInfo.StackTrace));
            }
            else
            {
                _stringBuilder.Append(LogStreamUtil.CreateLine(
                    messageInfo.Level, messageInfo.Message, messageInfo.StackTraceString));
            }

            // Ends each entry with a line break so entries stay apart in the full log.
            _stringBuilder.AppendLine();
        }
    }
}
