namespace ProjenyLib
{
	/// <summary>
	/// What every context hands to the commands: the shared services of one Projeny.yaml setup.
	/// Project, package and build contexts extend it with their own members.
	/// </summary>
	public interface IProjenyContext : IProjenyServices
	{
	}
}
