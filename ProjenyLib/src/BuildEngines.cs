/*
 * Names three build engines; settings pick one through nullable BuildEngines properties.
 */
namespace ProjenyLib
{
	public enum BuildEngines
	{
		MSBuild,
		DotNet,
		DevEnv
	}
}
