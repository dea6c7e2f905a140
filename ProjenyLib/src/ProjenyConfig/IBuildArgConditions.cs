/*
 * Conditions on a build argument: a nullable final-build flag and a branch name.
 */
namespace ProjenyLib.ProjenyConfig
{
	public interface IBuildArgConditions
	{
		bool? IsFinal { get; }

		string BranchName { get; }
	}
}
