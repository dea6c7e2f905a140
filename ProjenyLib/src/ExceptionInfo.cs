using System;

namespace ProjenyLib
{
	/// <summary>
	/// What is kept of an exception to report it later: its message and stack trace.
	/// </summary>
	public class ExceptionInfo
	{
		public string Message;
		public string StackTrace;
	}

	public static class ExceptionUtil
	{
		public static ExceptionInfo MakeExceptionInfo(Exception e)
		{
			return new ExceptionInfo { Message = e.Message, StackTrace = e.StackTrace };
		}
	}
}
