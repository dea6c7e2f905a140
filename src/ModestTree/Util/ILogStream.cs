namespace ModestTree.Util
{
    /// <summary>
    /// A sink that Log writes every message to. A stream implements either form of RecordLog;
    /// each form passes on to the other by default.
    /// </summary>
    public interface ILogStream
    {
        void RecordLog(LogLevel level, string message, MtStackTrace stackTrace)
        {
            RecordLog(new Log.LogMessageInfo(level, message, stackTrace, null));
        }

        void RecordLog(Log.LogMessageInfo messageInfo)
        {
            RecordLog(messageInfo.Level, messageInfo.Message, messageInfo.StackTrace);
        }
    }
}
