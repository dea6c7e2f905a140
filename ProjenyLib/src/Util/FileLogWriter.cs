/*
 * Writes each log message as one line to a file, dropping its log type, and can be subscribed to
 * Logger line events. The constructor creates the folder if needed and truncates any existing
 * file.
 */
using System.IO;

namespace ProjenyLib.Util
{
    public class FileLogWriter : ILogWriter
    {
        StreamWriter _stream;

        public FileLogWriter(string filePath)
        {
            var directoryPath = Path.GetDirectoryName(filePath);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Passing false for append overwrites an existing file, so each writer starts with an
            // empty log.
            _stream = new StreamWriter(filePath, false);
            // Each WriteLine reaches the file at once, so the log is current while the program is
            // still running.
            _stream.AutoFlush = true;
        }

        public void WriteLine(LogTypes logType, string message)
        {
            _stream.WriteLine(message);
        }

        public void Log_OnWriteLine(object? sender, Logger.WriteLineEventArgs args)
        {
            WriteLine(args.LogType, args.Message);
        }
    }
}
