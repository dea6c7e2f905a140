/*
 * Git settings, holding just the list of clean-ignore paths.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface IGitSettings
	{
		IEnumerable<string> CleanIgnorePaths { get; }
	}
}
