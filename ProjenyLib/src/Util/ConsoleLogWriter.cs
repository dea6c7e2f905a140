/*
 * Prints each log message to the console as a plain line, dropping its log type, and can be
 * subscribed to Logger line events.
 */
using System;

namespace ProjenyLib.Util
{
    public class ConsoleLogWriter : ILogWriter
    {
        public void WriteLine(LogTypes logType, string message)
        {
            Console.WriteLine(message);
        }

        public void Log_OnWriteLine(object? sender, Logger.WriteLineEventArgs args)
        {
            WriteLine(args.LogType, args.Message);
        }
    }
}
