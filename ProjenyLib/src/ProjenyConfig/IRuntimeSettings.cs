/*
 * Mutable run options, the only settings interface here with setters: dry runs, skipped steps,
 * ignoring errors and a version override.
 */
namespace ProjenyLib.ProjenyConfig
{
	public interface IRuntimeSettings
	{
		bool DryRunBuilds { get; set; }
		bool SkipBuildPlayerApis { get; set; }
		bool SkipBuildPlayerApiDocs { get; set; }
		bool SkipSignTool { get; set; }
		bool IgnoreErrorsFromUpdatePlayerApis { get; set; }
		string OverrideVersion { get; set; }
	}
}
