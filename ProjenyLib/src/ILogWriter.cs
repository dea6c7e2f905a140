/*
 * Writes typed log lines, either directly or through a handler that takes Logger's
 * WriteLineEventArgs.
 */
using static ProjenyLib.Logger;

namespace ProjenyLib
{
	public interface ILogWriter
	{
		void WriteLine(LogTypes logType, string message);
		void Log_OnWriteLine(object sender, WriteLineEventArgs args);
	}
}
