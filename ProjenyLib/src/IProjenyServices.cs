/*
 * Shared services a context offers: configuration, variables, system commands, git and the logger.
 */
using ProjenyLib.ProjenyConfig;
using ProjenyLib.PackageManager;
using ProjenyLib.Util;

namespace ProjenyLib
{
	public interface IProjenyServices
	{
		IProjenySettings Config { get; }
		VarManager Vars { get; }
		SystemUtil Sys { get; }
		GitProxy Git { get; }
		Logger Log { get; }
	}
}
