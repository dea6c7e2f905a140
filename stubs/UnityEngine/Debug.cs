// Stand-in of the game engine's Debug: writes to the console and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        /// <summary>
        /// Fixed true in this stub, unlike Unity, which gives false in player builds made without
        /// the development option.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message, null);
        /// <summary>
        /// This stub ignores the context object, as every overload taking one does; Unity uses it
        /// to highlight that object in the Editor when the message is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        // The inner exception, if any, is written too (the cause of a wrapped failure).
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message,
            exception.InnerException == null ? exception.StackTrace : exception.StackTrace + Environment.NewLine + "Inner: " + exception.InnerException);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed", null);
        }
        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, message, null);
        }

        static readonly object _lock = new object();

        static void Write(LogType type, object message, string stackTrace)
        {
            var text = message?.ToString() ?? "Null";
            lock (_lock)
            {
                var writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
                if (!string.IsNullOrEmpty(stackTrace)) writer.WriteLine(stackTrace);
            }
            Application.RaiseLogMessage(text, stackTrace ?? "", type);
        }
    }
}
