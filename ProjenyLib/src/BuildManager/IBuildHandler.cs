/*
 * Contract for build steps, each run through Build with a BuildContext.
 */
namespace ProjenyLib.BuildManager
{
	interface IBuildHandler
	{
		void Build(BuildContext context);
	}
}
