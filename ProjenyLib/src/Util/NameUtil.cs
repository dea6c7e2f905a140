using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjenyLib.Util
{
	/// <summary>
	/// Project, package and alias names are matched without regard to case.
	/// </summary>
	public static class NameUtil
	{
		public static bool TryGetValue<T>(IDictionary<string, T> map, string name, out T value)
		{
			if (map != null && name != null)
			{
				foreach (var pair in map)
				{
					if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
					{
						value = pair.Value;
						return true;
					}
				}
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// A name that can be a package or project folder: not empty, and no path characters.
		/// </summary>
		public static bool IsValid(string name)
		{
			return !string.IsNullOrWhiteSpace(name)
				&& name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
				&& name.IndexOfAny(new[] { '/', '\\', ':', '*', '?' }) < 0
				&& name != "." && name != "..";
		}

		/// <summary>
		/// The known name spelt as it is on disk, or the name as given when none matches.
		/// </summary>
		public static string FixCase(string name, IEnumerable<string> knownNames)
		{
			return knownNames.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) ?? name;
		}
	}
}
