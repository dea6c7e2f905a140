namespace ProjenyLib.PackageManager
{
	/// <summary>
	/// Lays a project's packages into its engine folder for one platform: each package folder is
	/// linked (a directory junction) at the place its folder type gives it, so the project sees
	/// the packages' own files.
	/// </summary>
	internal static class UpdateProjectJunctionsImplementation
	{
		/// <summary>
		/// The project folder of this platform must exist before solutions or builds are made
		/// from it.
		/// </summary>
		public static void CheckProjectInitialized(IProjectContext pc)
		{
			var projectDir = pc.Vars.ExpandPath("[ProjectPlatformRoot]");
			if (!pc.Sys.DirectoryExists(projectDir))
			{
				throw new ProjenyException(
					$"Project '{pc.ProjectName}' ({pc.Platform.GetPlatformDirName()}) is not initialized: '{projectDir}' not found. Update its package directories first.");
			}
		}

		/// <summary>
		/// Removes the old links and makes one per package of the schema; a CopyFromSource package
		/// is copied instead of linked. The project's settings are read again first, so a project
		/// whose files were just written (a new or flash project) is linked as it is now.
		/// </summary>
		public static void UpdateProjectJunctions(IProjectContext projectContext)
		{
			var pc = new ProjectContext(projectContext, projectContext.ProjectName, projectContext.Platform);
			using (pc.Log.Heading($"Updating package directories for project '{pc.ProjectName}' ({pc.Platform.GetPlatformDirName()})"))
			{
				var schema = pc.ProjectSchema;

				pc.Sys.CreateDirectory("[ProjectPlatformRoot]");
				RemoveProjectJunctions(pc);
				pc.AddGeneratedProjenyFilesForProject();

				foreach (var packageInfo in schema.Packages.Values)
				{
					var packageContext = new PackageContext(pc, packageInfo);
					var sourceDir = packageContext.Vars.ExpandPath("[PackageLinkDir]");
					var linkDir = packageContext.Vars.ExpandPath("[ProjectPackageLinkDir]");

					if (packageInfo.FolderType == FolderTypes.CopyFromSource)
					{
						pc.Sys.DeleteDirectory(linkDir);
						pc.Sys.CopyDirectory(sourceDir, linkDir);
					}
					else
					{
						pc.Sys.CreateJunction(sourceDir, linkDir);
					}

					packageContext.AddGeneratedProjenyFilesForPackage();
					pc.Log.Verbose($"Package '{packageInfo.PackageName}' at '{linkDir}'");
				}

				pc.Log.Info($"Linked {schema.Packages.Count} packages into '{pc.Vars.ExpandPath("[ProjectPlatformRoot]")}'");
			}
		}

		public static void RemoveProjectJunctions(IProjectContext pc)
		{
			pc.Sys.RemoveJunctionsInDirectory("[ProjectPlatformRoot]", true);
		}
	}
}
