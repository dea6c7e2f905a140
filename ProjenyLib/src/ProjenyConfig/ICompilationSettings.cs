/*
 * Compiler options: an optional build engine plus the WarnAsError and NoWarn lists.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface ICompilationSettings
	{
		BuildEngines? BuildEngine { get; }
		IEnumerable<string> WarnAsError { get; }
		IEnumerable<string> NoWarn { get; }
	}
}
