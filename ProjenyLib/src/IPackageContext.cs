/*
 * Extends the project context with a package name and that package's schema info.
 */
namespace ProjenyLib
{
	public interface IPackageContext : IProjectContext, IProjenyContext, IProjenyServices
	{
		string PackageName { get; }
		bool HasPackageInfo { get; }
		PackageSchema PackageInfo { get; }
	}
}
