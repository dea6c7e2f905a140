using System;
using System.IO;
using System.Text;

namespace ModestTree.Util
{
    // Useful for unit tests or to record flow of application over time to look for pattern
    // (for example to fix flaky tests)
    public class LogStreamFile : ILogStream, IDisposable
    {
        readonly string _filePath;
        StreamWriter _fileWriter;
        readonly StringBuilder _lineBuffer = new StringBuilder();
        readonly char[] _charBuffer = new char[1024];

        public LogStreamFile(
            string filePath, bool append)
        {
            _filePath = Path.GetFullPath(filePath);

            var directory = Path.GetDirectoryName(_filePath);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (!append && File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }

            // FileMode.Append creates the file if it is missing, so overwrite mode relies on the
            // delete above. FileShare.Read lets other processes read the log while it is open.
            var stream = new FileStream(
                _filePath, FileMode.Append,
                FileAccess.Write, FileShare.Read);

            _fileWriter = new StreamWriter(stream, Encoding.UTF8);

            // Calling Flush explicitly is a lot faster
            _fileWriter.AutoFlush = false;
        }

        public LogStreamFile(string filePath)
            : this(filePath, false)
        {
        }

        public void RecordLog(LogLevel level, string message, MtStackTrace stackTrace)
        {
            try
            {
                // After Dispose, including the one in the catch below, further records are
                // silently dropped.
                if (_fileWriter != null)
                {
                    _lineBuffer.Clear();
                    LogStreamUtil.CreateLine(_lineBuffer, level, message, stackTrace);

                    int charIndex = 0;
                    // The line is copied out in chunks of the reusable 1024-char buffer, so no new
                    // string is built per line. For example, 2500 chars are written as 1024, 1024
                    // and 452.
                    while (charIndex < _lineBuffer.Length)
                    {
                        // Remaining chars in buffer
                        var charsToProcess = Math.Min(
                            _charBuffer.Length, _lineBuffer.Length - charIndex);

                        _lineBuffer.CopyTo(charIndex, _charBuffer, 0, charsToProcess);
                        _fileWriter.Write(_charBuffer, 0, charsToProcess);

                        // Advancing by the full buffer length overshoots only on the last chunk,
                        // which ends the loop.
                        charIndex += _charBuffer.Length;
                    }

                    _fileWriter.WriteLine();
                    // Each line is flushed so the file is complete up to a crash.
                    _fileWriter.Flush();
                    _lineBuffer.Clear();
                }
            }
            // Need to dispose upon exception because if we throw an exception it will
            // cause initialization to fail and Dispose won't be called later
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (_fileWriter != null)
            {
                _fileWriter.Close();
                // Clearing the field makes repeated Dispose calls harmless.
                _fileWriter = null;
            }
        }
    }
}
