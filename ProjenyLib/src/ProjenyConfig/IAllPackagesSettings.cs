/*
 * Lists the package folders and the projects known across all packages.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface IAllPackagesSettings
	{
		IEnumerable<string> PackagesFolders { get; }
		IEnumerable<string> Projects { get; }
	}
}
