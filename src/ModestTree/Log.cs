/*
 * Every log call ends in Write, which builds one console line with LogStreamUtil.CreateLine and
 * sends it to standard error for Warning and higher or to standard output below that. Write then
 * passes the raw level, message and stack trace to a copy of the registered streams. One lock
 * guards the stream list and the subsystem-name map, and it is held only while they are copied or
 * changed, never while output is written. The level methods apply string.Format only when
 * arguments are given, and the exception variants build a text that chains inner exceptions. The
 * fatal paths write first, then call FatalErrorHandlerManager.OnFatalError with the same text and
 * trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ModestTree.Util;

namespace ModestTree
{
    /// <summary>
    /// The program's log: every message goes to the console and to each added stream (a log
    /// file, an in-memory copy). Fatal messages also go to the fatal error handlers.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Guards both _streams and _subSystemNames. Every read or change of either goes through
        /// it.
        /// </summary>
        static readonly object _lock = new object();
        static readonly List<ILogStream> _streams = new List<ILogStream>();
        static readonly Dictionary<int, string> _subSystemNames = new Dictionary<int, string>();

        /// <summary>
        /// One log record: level, text, the structured trace and its text form, all set once in the
        /// constructor and read-only after.
        /// </summary>
        public class LogMessageInfo
        {
            public LogMessageInfo(LogLevel level, string message, MtStackTrace stackTrace, string stackTraceString)
            {
                Level = level;
                Message = message;
                StackTrace = stackTrace;
                StackTraceString = stackTraceString;
            }

            public LogLevel Level { get; }
            public string Message { get; }
            public MtStackTrace StackTrace { get; }
            public string StackTraceString { get; }
        }

        /// <summary>
        /// The list does not check for duplicates, so a stream added twice records every message
        /// twice. Streams are called in the order they were added.
        /// </summary>
        public static void AddStream(ILogStream stream)
        {
            lock (_lock)
            {
                _streams.Add(stream);
            }
        }

        /// <summary>
        /// Removes every stream and disposes those that hold a file or other resource.
        /// </summary>
        public static void ClearStreams()
        {
            List<ILogStream> streams;

            lock (_lock)
            {
                // The list is copied and emptied under the lock and disposed outside it, so other
                // threads can keep logging and adding streams while the old ones dispose.
                streams = _streams.ToList();
                _streams.Clear();
            }

            // Streams that don't implement IDisposable are just dropped.
            foreach (var stream in streams.OfType<IDisposable>())
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// The first added stream of the given type, or null.
        /// </summary>
        public static T GetStream<T>()
            where T : class, ILogStream
        {
            lock (_lock)
            {
                // Matches by runtime type, so a stream of a type derived from T also counts.
                return _streams.OfType<T>().FirstOrDefault();
            }
        }

        public static void SetSubSystemName(int subSystemId, string name)
        {
            lock (_lock)
            {
                // A second call for the same id replaces the earlier name.
                _subSystemNames[subSystemId] = name;
            }
        }

        public static string GetSubSystemName(int subSystemId)
        {
            lock (_lock)
            {
                // An id that was never set gives null rather than throwing.
                return _subSystemNames.TryGetValue(subSystemId, out var name) ? name : null;
            }
        }

        public static void Trace(string message, params object[] args)
        {
            Write(LogLevel.Trace, Format(message, args), null);
        }

        public static void Debug(string message, params object[] args)
        {
            Write(LogLevel.Debug, Format(message, args), null);
        }

        public static void Info(string message, params object[] args)
        {
            Write(LogLevel.Info, Format(message, args), null);
        }

        public static void Heading(string message, params object[] args)
        {
            Write(LogLevel.Heading, Format(message, args), null);
        }

        public static void Warn(string message, params object[] args)
        {
            Write(LogLevel.Warning, Format(message, args), null);
        }

        public static void Error(string message, params object[] args)
        {
            Write(LogLevel.Error, Format(message, args), null);
        }

        public static void Fatal(string message, params object[] args)
        {
            var text = Format(message, args);
            // There is no exception here to take a trace from, so the trace is taken from the
            // current call stack.
            var stackTrace = MtStackTrace.FromCurrent(1);
            Write(LogLevel.Fatal, text, stackTrace);
            // Handlers run only after the console and every stream have the message, and they get
            // the same text and trace.
            FatalErrorHandlerManager.OnFatalError(text, stackTrace);
        }

        /// <summary>
        /// A message in "title: key=value, key=value" form.
        /// </summary>
        public static void InfoKvp(string title, params (string Key, object Value)[] values)
        {
            // E.g. InfoKvp("Load", ("id", 5), ("ok", true)) writes "Load: id=5, ok=True". A null
            // value gives "key=", because string concatenation treats null as empty.
            Write(LogLevel.Info, title + ": " + string.Join(", ", values.Select(x => x.Key + "=" + x.Value)), null);
        }

        public static void ErrorWithStackTrace(MtStackTrace stackTrace, string message)
        {
            Write(LogLevel.Error, message, stackTrace);
        }

        public static void ErrorException(Exception exception)
        {
            // The stack trace is built from the exception, not from this call.
            Write(LogLevel.Error, ExceptionText(null, exception), MtStackTrace.FromException(exception));
        }

        public static void ErrorException(string message, Exception exception)
        {
            Write(LogLevel.Error, ExceptionText(message, exception), MtStackTrace.FromException(exception));
        }

        public static void WarnException(Exception exception)
        {
            Write(LogLevel.Warning, ExceptionText(null, exception), MtStackTrace.FromException(exception));
        }

        public static void WarnException(string message, Exception exception)
        {
            Write(LogLevel.Warning, ExceptionText(message, exception), MtStackTrace.FromException(exception));
        }

        public static void FatalException(Exception exception)
        {
            // Passes a null message, so the text starts directly with the exception's type name.
            FatalException(null, exception);
        }

        public static void FatalException(string message, Exception exception)
        {
            var text = ExceptionText(message, exception);
            var stackTrace = MtStackTrace.FromException(exception);
            Write(LogLevel.Fatal, text, stackTrace);
            FatalErrorHandlerManager.OnFatalError(text, stackTrace);
        }

        /// <summary>
        /// E.g. message "Load failed" with an InvalidOperationException "x" wrapping an IOException
        /// "y" gives "Load failed: InvalidOperationException: x ---&gt; IOException: y". A null or
        /// empty message drops the prefix and its colon.
        /// </summary>
        static string ExceptionText(string message, Exception exception)
        {
            var builder = new StringBuilder();

            if (!string.IsNullOrEmpty(message))
            {
                builder.Append(message);
                builder.Append(": ");
            }

            // The inner exceptions are named too, since the outer one often only wraps them.
            for (var current = exception; current != null; current = current.InnerException)
            {
                // The separator goes only between links, never before the outermost exception.
                if (current != exception)
                {
                    builder.Append(" ---> ");
                }

                builder.Append(current.GetType().Name);
                builder.Append(": ");
                builder.Append(current.Message);
            }

            return builder.ToString();
        }

        static string Format(string message, object[] args)
        {
            // A null message becomes an empty line instead of reaching string.Format or
            // CreateLine.
            if (message == null)
            {
                return "";
            }

            // With no arguments the message is used as is, so literal braces in it are safe. With
            // arguments, string.Format throws FormatException on a malformed placeholder.
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        static void Write(LogLevel level, string message, MtStackTrace stackTrace)
        {
            ILogStream[] streams;

            lock (_lock)
            {
                // The streams are called from this copy after the lock is released, so streams
                // added or cleared meanwhile affect only later messages.
                streams = _streams.ToArray();
            }

            // The formatted line is only for the console. Streams receive the raw level, message
            // and trace and can format them themselves.
            var line = LogStreamUtil.CreateLine(level, message, stackTrace);

            // The split depends on the order of the LogLevel members: Warning and every level
            // ordered after it go to standard error.
            if (level >= LogLevel.Warning)
            {
                Console.Error.WriteLine(line);
            }
            else
            {
                Console.WriteLine(line);
            }

            foreach (var stream in streams)
            {
                stream.RecordLog(level, message, stackTrace);
            }
        }
    }
}
