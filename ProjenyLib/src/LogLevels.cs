/*
 * Log verbosity settings, from Normal up to VeryVerbose.
 */
namespace ProjenyLib
{
	public enum LogLevels
	{
		Normal,
		Verbose,
		VeryVerbose,
	}
}
