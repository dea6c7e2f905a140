/*
 * A build command line paired with the conditions attached to it.
 */
namespace ProjenyLib.ProjenyConfig
{
	public interface IBuildCommandLineArg
	{
		string CommandLine { get; }

		IBuildArgConditions Conditions { get; }
	}
}
