/*
 * Lists the kinds of package folder; IPackageSettings.FolderType reports one for each package.
 */
namespace ProjenyLib
{
	public enum FolderTypes
	{
		Normal,
		Editor,
		WebGl,
		AndroidPlugin,
		AndroidProject,
		AndroidLibraries,
		Ios,
		StreamingAssets,
		EditorDefaultResources,
		Gizmos,
		ProjectSettings,
		UnityPackages,
		Plugins,
		CopyFromSource
	}
}
