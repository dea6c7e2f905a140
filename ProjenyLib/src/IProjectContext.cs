/*
 * Services and settings for one project: its schema, its name and its target platform.
 */
namespace ProjenyLib
{
	public interface IProjectContext : IProjenyContext, IProjenyServices
	{
		ProjectSchema ProjectSchema { get; }
		string ProjectName { get; }
		Platforms Platform { get; }
	}
}
