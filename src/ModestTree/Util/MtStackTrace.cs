using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ModestTree.Util
{
    /// <summary>
    /// One frame of an MtStackTrace: where the code was and in which method.
    /// </summary>
    public class MtStackFrame
    {
        public MtStackFrame(string fileName, int lineNumber, int columnNumber, string className, string methodName)
        {
            FileName = fileName;
            LineNumber = lineNumber;
            ColumnNumber = columnNumber;
            ClassName = className;
            MethodName = methodName;
        }

        public MtStackFrame(StackFrame frame)
            : this(frame.GetFileName(), frame.GetFileLineNumber(), frame.GetFileColumnNumber(),
                frame.GetMethod()?.DeclaringType?.FullName, frame.GetMethod()?.Name)
        {
        }

        public string FileName { get; }
        public int LineNumber { get; }
        public int ColumnNumber { get; }
        public string ClassName { get; }
        public string MethodName { get; }

        public override string ToString()
        {
            var method = ClassName == null ? MethodName : ClassName + "." + MethodName;

            if (string.IsNullOrEmpty(FileName))
            {
                return method;
            }

            return string.Format("{0} (at {1}:{2})", method, FileName, LineNumber);
        }
    }

    /// <summary>
    /// A stack trace kept as plain frames, so it can be written to a log, sent in a report or
    /// stored with a script's state.
    /// </summary>
    public class MtStackTrace
    {
        public MtStackTrace(List<MtStackFrame> frames)
        {
            Frames = frames ?? new List<MtStackFrame>();
        }

        public List<MtStackFrame> Frames { get; }

        /// <summary>
        /// The frames of an exception and of its inner exceptions, innermost first.
        /// </summary>
        public static List<MtStackFrame> GetFramesForException(Exception exception)
        {
            var frames = new List<MtStackFrame>();

            if (exception.InnerException != null)
            {
                frames.AddRange(GetFramesForException(exception.InnerException));
            }

            var trace = new StackTrace(exception, true);

            for (int i = 0; i < trace.FrameCount; i++)
            {
                frames.Add(new MtStackFrame(trace.GetFrame(i)));
            }

            return frames;
        }

        public static MtStackTrace FromException(Exception exception)
        {
            return new MtStackTrace(GetFramesForException(exception));
        }

        /// <summary>
        /// The trace of the caller, leaving out the given number of frames above it.
        /// </summary>
        public static MtStackTrace FromCurrent(int skipFrames)
        {
            var trace = new StackTrace(skipFrames + 1, true);
            var frames = new List<MtStackFrame>();

            for (int i = 0; i < trace.FrameCount; i++)
            {
                frames.Add(new MtStackFrame(trace.GetFrame(i)));
            }

            return new MtStackTrace(frames);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();

            foreach (var frame in Frames)
            {
                builder.AppendLine(frame.ToString());
            }

            return builder.ToString();
        }
    }
}
