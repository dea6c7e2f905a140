/*
 * Internal categories for the projects in a generated custom solution.
 */
namespace ProjenyLib.PackageManager.CustomSolution
{
	internal enum ProjectTypes
	{
		None,
		Prebuilt,
		Custom,
		CustomEditor,
		Standard
	}
}
