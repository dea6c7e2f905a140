using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjenyLib
{
	public static class StringUtil
	{
		public static string Fmt(this string format, params object[] args)
		{
			return string.Format(format, args);
		}

		public static string Join(this IEnumerable<string> items, string separator)
		{
			return string.Join(separator, items);
		}

		/// <summary>
		/// The items one after another for a message, e.g. "A, B, C" or "A -> B -> C".
		/// </summary>
		public static string MakeList(this IEnumerable<string> items, string separator = ", ")
		{
			return string.Join(separator, items);
		}

		public static string Repeat(string text, int count)
		{
			return count <= 0 ? string.Empty : string.Concat(Enumerable.Repeat(text, count));
		}

		public static bool ContainsWildcards(string pattern)
		{
			return pattern.IndexOfAny(new[] { '*', '?' }) >= 0;
		}

		/// <summary>
		/// "Foo.*" matches all of "Foo.Bar", "?" one character; the whole text must match.
		/// </summary>
		public static Regex WildcardsToRegex(string pattern, RegexOptions options)
		{
			var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			return new Regex(regex, options);
		}
	}

	public static class LinqExtensions
	{
		public static bool IsEmpty<T>(this IEnumerable<T> items)
		{
			return !items.Any();
		}

		public static bool HasAtMost<T>(this IEnumerable<T> items, int count)
		{
			return items.Take(count + 1).Count() <= count;
		}

		public static IEnumerable<T> Append<T>(IEnumerable<T> items, T item)
		{
			return Enumerable.Append(items, item);
		}
	}
}
