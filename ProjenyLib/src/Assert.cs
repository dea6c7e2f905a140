/*
 * Every check here either passes silently or throws a ProjenyException whose message starts with
 * "Assert hit! " through Throw. The typed checks only choose a default message and pass the
 * condition to That.
 */
using System;

namespace ProjenyLib
{
	/// <summary>
	/// Checks of the tool's own expectations; a failed check throws a ProjenyException with the
	/// message (formatted with its arguments).
	/// </summary>
	internal static class Assert
	{
		public static void That(bool condition)
		{
			if (!condition)
			{
				Throw("Assert hit!");
			}
		}

		public static void That(bool condition, string message, params object[] args)
		{
			if (!condition)
			{
				// A message with no arguments is used as it is, so braces in it need no escaping.
				// With arguments, string.Format fills them in, e.g. ("{0} files", 3) gives "3
				// files".
				Throw(args.Length == 0 ? message : string.Format(message, args));
			}
		}

		public static void IsNull(object value, string message = null)
		{
			That(value == null, message ?? "Expected null value");
		}

		public static void IsNotNull(object value, string message = null)
		{
			That(value != null, message ?? "Unexpected null value");
		}

		public static void IsEmpty(string value, string message = null)
		{
			// A null string counts as empty here, so it passes.
			That(string.IsNullOrEmpty(value), message ?? $"Expected empty string but found '{value}'");
		}

		public static void IsNotEmpty(string value, string message = null)
		{
			That(!string.IsNullOrEmpty(value), message ?? "Unexpected empty string");
		}

		public static void IsType<T>(object value)
		{
			That(value is T, $"Expected type '{typeof(T).Name}' but found '{value?.GetType().Name ?? "null"}'");
		}

		public static void Throw(string message)
		{
			throw new ProjenyException("Assert hit! " + message);
		}

		public static void ThrowWithException(Exception innerException, string message)
		{
			throw new ProjenyException("Assert hit! " + message, innerException);
		}
	}
}
