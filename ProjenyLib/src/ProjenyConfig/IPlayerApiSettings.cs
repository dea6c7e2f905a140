/*
 * One player API entry: a source folder, its output folders and a skip flag.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface IPlayerApiSettings
	{
		string SourceDir { get; }
		IEnumerable<string> OutputDirs { get; }
		bool Skip { get; }
	}
}
