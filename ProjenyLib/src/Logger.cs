using System;

namespace ProjenyLib
{
	/// <summary>
	/// The process-wide log. Each line is first offered to the OnFilterLine handlers, which may
	/// reclassify or rewrite it, then handed to the OnWriteLine handlers (console, log file).
	/// Headings indent the lines written inside them.
	/// </summary>
	public class Logger
	{
		public static readonly Logger Shared = new Logger();

		int _indent;

		public event EventHandler<FilterLineEventArgs> OnFilterLine;
		public event EventHandler<WriteLineEventArgs> OnWriteLine;

		public void Noise(string message) => Write(LogTypes.Noise, message);
		public void Debug(string message) => Write(LogTypes.Debug, message);
		public void Verbose(string message) => Write(LogTypes.Verbose, message);
		public void Trace(string message) => Write(LogTypes.Info, message);
		public void Info(string message) => Write(LogTypes.Info, message);
		public void Warn(string message) => Write(LogTypes.Warn, message);
		public void Error(string message) => Write(LogTypes.Error, message);

		/// <summary>
		/// Writes the heading and indents what follows until the returned scope is disposed.
		/// </summary>
		public IDisposable Heading(string message)
		{
			Write(LogTypes.Info, "=== " + message);
			_indent++;
			return new HeadingScope(this);
		}

		void Write(LogTypes logType, string message)
		{
			message = message ?? string.Empty;

			var filterArgs = new FilterLineEventArgs(logType, message);
			OnFilterLine?.Invoke(this, filterArgs);

			var text = new string(' ', 2 * _indent) + filterArgs.Message;
			OnWriteLine?.Invoke(this, new WriteLineEventArgs(filterArgs.LogType, text));
		}

		sealed class HeadingScope : IDisposable
		{
			Logger _logger;

			public HeadingScope(Logger logger)
			{
				_logger = logger;
			}

			public void Dispose()
			{
				if (_logger != null)
				{
					_logger._indent--;
					_logger = null;
				}
			}
		}

		public class WriteLineEventArgs : EventArgs
		{
			public WriteLineEventArgs(LogTypes logType, string message)
			{
				LogType = logType;
				Message = message;
			}

			public LogTypes LogType { get; }
			public string Message { get; }
		}

		/// <summary>
		/// A filter may raise a line's type (a matched error pattern makes a noise line an error)
		/// but never lower it, so a line logged as an error stays one; an empty rewrite is declined.
		/// </summary>
		public class FilterLineEventArgs : EventArgs
		{
			public FilterLineEventArgs(LogTypes logType, string message)
			{
				LogType = logType;
				Message = message;
			}

			public LogTypes LogType { get; private set; }
			public string Message { get; private set; }

			public bool TrySetLogType(LogTypes logType)
			{
				if (logType <= LogType)
				{
					return false;
				}
				LogType = logType;
				return true;
			}

			public bool TrySetMessage(string message)
			{
				if (string.IsNullOrEmpty(message))
				{
					return false;
				}
				Message = message;
				return true;
			}
		}
	}

	/// <summary>
	/// The shared log for code that has no context at hand.
	/// </summary>
	public static class Log
	{
		public static void Debug(string message) => Logger.Shared.Debug(message);
		public static void Trace(string message) => Logger.Shared.Trace(message);
		public static void Warn(string message) => Logger.Shared.Warn(message);
	}
}
