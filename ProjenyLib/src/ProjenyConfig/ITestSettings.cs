/*
 * Test settings: the list of builds to test.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface ITestSettings
	{
		IEnumerable<string> BuildsToTest { get; }
	}
}
