/*
 * Solution generation settings, holding only the root namespace.
 */
namespace ProjenyLib.ProjenyConfig
{
	public interface ISolutionGenerationSettings
	{
		string RootNamespace { get; }
	}
}
