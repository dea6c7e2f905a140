/*
 * Target platforms that project, package and build settings refer to.
 */
namespace ProjenyLib
{
	public enum Platforms
	{
		Windows,
		WebGL,
		Android,
		OsX,
		Ios,
		WindowsStoreApp,
		Linux
	}
}
