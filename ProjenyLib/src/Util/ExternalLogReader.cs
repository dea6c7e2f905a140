/*
 * Follows a log file that another process writes and forwards its lines to the logger at noise
 * level. The constructor only makes sure the file's folder exists. Each Tick opens the file once
 * it appears and then reads every line available so far. The open reader keeps its position, so
 * later ticks return only lines appended since the last one. Dispose closes the reader and the
 * stream.
 */
using System;
using System.IO;
using System.Text;

namespace ProjenyLib.Util
{
    class ExternalLogReader : IDisposable
    {
        Logger _logger;
        string _externalLogPath;

        FileStream? _stream;
        StreamReader? _reader;
        bool _wasStarted;

        public ExternalLogReader(Logger logger, string externalLogPath)
        {
            _logger = logger;
            _externalLogPath = externalLogPath;

            var directoryPath = Path.GetDirectoryName(_externalLogPath);
            var fileName = Path.GetFileName(_externalLogPath);
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // repeat runs.
            Directory.CreateDirectory(directoryPath);
        }

        public void Tick()
        {
            if (!_wasStarted && File.Exists(_externalLogPath))
            {
                // FileShare.ReadWrite lets the writing process keep the file open for writing
                // while it is read here.
                _stream = new FileStream(_externalLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                _reader = new StreamReader(_stream, Encoding.UTF8);
                _wasStarted = true;
            }

            if (_reader != null)
            {
                string? line;
                // ReadLine returns null at the current end of the file; the next Tick resumes from
                // that point.
                while ((line = _reader.ReadLine()) != null)
                {
                    _logger.Noise(line);
                }
            }
        }

        public void Dispose()
        {
            _reader?.Dispose();
            _reader = null;

            _stream?.Dispose();
            _stream = null;
        }
    }
}
