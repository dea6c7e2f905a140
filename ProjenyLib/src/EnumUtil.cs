using System;

namespace ProjenyLib
{
	public static class EnumUtil
	{
		public static T Parse<T>(string value, bool ignoreCase) where T : struct, Enum
		{
			if (Enum.TryParse<T>(value, ignoreCase, out var result) && Enum.IsDefined(typeof(T), result))
			{
				return result;
			}
			throw new ProjenyException($"'{value}' is not one of {string.Join(", ", Enum.GetNames(typeof(T)))} ({typeof(T).Name}).");
		}

		/// <summary>
		/// Compares a name read from a settings file with an enum value, ignoring case; an empty
		/// name is the enum's first value.
		/// </summary>
		public static bool Equals<T>(string value, T enumValue) where T : struct, Enum
		{
			var parsed = string.IsNullOrEmpty(value) ? default(T) : Parse<T>(value, true);
			return parsed.Equals(enumValue);
		}
	}
}
