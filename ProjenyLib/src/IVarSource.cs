/*
 * Key-value source of variables, read by key or by enumerating its keys.
 */
using System.Collections.Generic;

namespace ProjenyLib
{
	public interface IVarSource
	{
		bool TryGetValue(string key, out string value);
		IEnumerable<string> EnumerateKeys();
	}
}
