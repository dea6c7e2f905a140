using System.Collections.Generic;
using ProjenyLib.BuildManager;

namespace ProjenyLib
{
	/// <summary>
	/// The variables each kind of context adds on top of its parent's. Values may refer to other
	/// variables; they are expanded when read, so "[UnityProjectsDir]" comes from Projeny.yaml's
	/// PathVars.
	/// </summary>
	public static class ProjenyVars
	{
		public static string GetProjectRoot(string projectName)
		{
			return "[UnityProjectsDir]/" + projectName;
		}

		public static string GetProjectPlatformRoot(string projectName, Platforms platform)
		{
			return GetProjectRoot(projectName) + "/" + platform.GetPlatformDirName();
		}

		/// <summary>
		/// The layout of a project's engine folder for one platform.
		/// </summary>
		public static IVarSource CreateBasicProjectVars(string projectName, Platforms platform)
		{
			var vars = new VarManager();
			vars.Add("ProjectName", projectName);
			vars.Add("ProjectRoot", GetProjectRoot(projectName));
			vars.Add("ProjectPlatformRoot", GetProjectPlatformRoot(projectName, platform));
			vars.Add("ProjectAssetsDir", "[ProjectPlatformRoot]/Assets");
			vars.Add("PluginsDir", "[ProjectAssetsDir]/Plugins");
			vars.Add("PluginsAndroidDir", "[PluginsDir]/Android");
			vars.Add("PluginsAndroidLibraryDir", "[PluginsAndroidDir]/libs");
			vars.Add("PluginsIosLibraryDir", "[PluginsDir]/iOS");
			vars.Add("PluginsWebGlLibraryDir", "[PluginsDir]/WebGL");
			vars.Add("StreamingAssetsDir", "[ProjectAssetsDir]/StreamingAssets");
			vars.Add("EditorDefaultResourcesDir", "[ProjectAssetsDir]/Editor Default Resources");
			vars.Add("GizmosDir", "[ProjectAssetsDir]/Gizmos");
			vars.Add("SolutionPath", "[ProjectPlatformRoot]/[ProjectName].sln");
			return vars;
		}

		/// <summary>
		/// The solution and project templates the project's settings name; null when it names none.
		/// </summary>
		public static IVarSource CreateExtraProjectVars(IProjectSettings projectSettings)
		{
			var values = new Dictionary<string, string>();
			AddIfSet(values, "CsSolutionTemplatePath", projectSettings.CsSolutionTemplatePath);
			AddIfSet(values, "CsProjectTemplatePath", projectSettings.CsProjectTemplatePath);
			AddIfSet(values, "CsProjectTemplateOutputPath", projectSettings.CsProjectTemplateOutputPath);
			return MakeSource(values);
		}

		/// <summary>
		/// Where a package lives ([PackageRoot]) and where it goes in the project
		/// ([ProjectPackageRoot], under its folder type's parent dir unless the package says
		/// otherwise); null when there is no package.
		/// </summary>
		public static IVarSource TryCreatePackageVars(PackageSchema packageInfo)
		{
			if (packageInfo == null)
			{
				return null;
			}

			var values = new Dictionary<string, string>();
			values["PackageName"] = packageInfo.PackageName;
			values["PackageRoot"] = packageInfo.PackageRootPath;
			values["ProjectPackageParentDir"] = packageInfo.ProjectPackageParentDir;
			values["ProjectPackageRoot"] = string.IsNullOrEmpty(packageInfo.ProjectPackageRoot)
				? "[ProjectPackageParentDir]/[PackageName]"
				: packageInfo.ProjectPackageRoot;
			values["ProjectPackageLinkDir"] = string.IsNullOrEmpty(packageInfo.ProjectPackageLinkDir)
				? "[ProjectPackageRoot]"
				: packageInfo.ProjectPackageLinkDir;
			values["PackageLinkDir"] = string.IsNullOrEmpty(packageInfo.PackageLinkDir)
				? "[PackageRoot]"
				: "[PackageRoot]/" + packageInfo.PackageLinkDir;
			AddIfSet(values, "CsProjectTemplatePath", packageInfo.CsProjectTemplatePath);
			AddIfSet(values, "CsProjectTemplateOutputPath", packageInfo.CsProjectTemplateOutputPath);
			return MakeSource(values);
		}

		/// <summary>
		/// The build id, for paths in Projeny.yaml that name the build.
		/// </summary>
		public static IVarSource TryCreateBuildVars(BuildContext context)
		{
			var values = new Dictionary<string, string>();
			AddIfSet(values, "BuildId", context.BuildId);
			return MakeSource(values);
		}

		static void AddIfSet(Dictionary<string, string> values, string key, string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				values[key] = value;
			}
		}

		static IVarSource MakeSource(Dictionary<string, string> values)
		{
			if (values.Count == 0)
			{
				return null;
			}
			var vars = new VarManager();
			vars.TryAddChild(values);
			return vars;
		}
	}
}
