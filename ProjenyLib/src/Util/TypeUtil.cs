/*
 * Reflection shortcuts for attribute checks that also search inherited attributes, and the current
 * UTC time as whole Unix seconds.
 */
using System;
using System.Reflection;

namespace ProjenyLib.Util
{
	public static class TypeUtil
	{
		public static bool HasAttribute(this MemberInfo member, Type attributeType)
		{
			return member.IsDefined(attributeType, true);
		}

		public static bool HasAttribute<T>(this MemberInfo member) where T : Attribute
		{
			return member.IsDefined(typeof(T), true);
		}
	}

	public static class DateTimeUtil
	{
		public static string UtcNow_UnixTime()
		{
			// Whole seconds since 1970 UTC; any fraction of a second is dropped.
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		}
	}
}
