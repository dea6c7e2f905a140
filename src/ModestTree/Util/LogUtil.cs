using UnityAsyncAwaitUtil;

namespace ModestTree.Util
{
    public static class LogUtil
    {
        /// <summary>
        /// Logs a line of a sub-system that runs on another thread (a socket, a native callback):
        /// the line is written on the engine's main thread, as "subSystem: message".
        /// </summary>
        public static void WriteLogOnUnityThread(string subSystem, string message, LogLevel level)
        {
            SyncContextUtil.PostToUnity(_ => Write(level, "{0}: {1}", subSystem, message), null);
        }

        static void Write(LogLevel level, string format, params object[] args)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    Log.Trace(format, args);
                    break;
                case LogLevel.Debug:
                    Log.Debug(format, args);
                    break;
                case LogLevel.Heading:
                    Log.Heading(format, args);
                    break;
                case LogLevel.Warning:
                    Log.Warn(format, args);
                    break;
                case LogLevel.Error:
                    Log.Error(format, args);
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(format, args);
                    break;
                default:
                    Log.Info(format, args);
                    break;
            }
        }
    }
}
