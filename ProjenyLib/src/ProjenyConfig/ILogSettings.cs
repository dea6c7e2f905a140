/*
 * Log classification settings: a flag for clearing external logs, one regex list per message kind
 * and one pattern-map list per kind.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ProjenyLib.ProjenyConfig
{
	public interface ILogSettings
	{

		bool ClearExternalLogs { get; }
		IEnumerable<Regex> DebugPatterns { get; }
		IEnumerable<Regex> InfoPatterns { get; }
		IEnumerable<Regex> GoodPatterns { get; }
		IEnumerable<Regex> WarningPatterns { get; }
		/// <summary>
		/// Only the warning kind has an ignore list; the other kinds have none.
		/// </summary>
		IEnumerable<Regex> WarningPatternsIgnore { get; }
		IEnumerable<Regex> ErrorPatterns { get; }

		IEnumerable<TextPatternMap> DebugPatternMaps { get; }
		IEnumerable<TextPatternMap> InfoPatternMaps { get; }
		IEnumerable<TextPatternMap> GoodPatternMaps { get; }
		IEnumerable<TextPatternMap> WarningPatternMaps { get; }
		IEnumerable<TextPatternMap> ErrorPatternMaps { get; }
	}
}
