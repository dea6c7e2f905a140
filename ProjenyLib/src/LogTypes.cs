/*
 * Message kinds a filter can assign, declared in order from Noise up to Error.
 */
namespace ProjenyLib
{
	public enum LogTypes
	{
		Noise,
		Debug,
		Verbose,
		Info,
		Good,
		Warn,
		Error,
	}
}
