/*
 * Deletes generated outputs for one project and platform: either the platform folder with its
 * package junctions, or the release and debug bin folders. Each public method wraps its work in a
 * log heading and builds a ProjectContext for the core method.
 */
using ProjenyLib.ProjenyConfig;

namespace ProjenyLib.PackageManager
{
	internal class ClearProjectGeneratedFilesImplementation
	{
		public static void ClearProjectGeneratedFiles(IProjenyContext context, string projectName, Platforms platform) {
			using(context.Log.Heading("Clearing generated files for project '"+projectName+"' ("+platform.GetPlatformDirName()+")")) {
				IProjectContext pc = new ProjectContext(context, projectName, platform);
				ClearProjectGeneratedFilesCore(pc);
			}
		}
		public static void ClearProjectBinFiles(IProjenyContext context, string projectName, Platforms platform) {
			using(context.Log.Heading("Clearing bin files for project '"+projectName+"' ("+platform.GetPlatformDirName()+")")) {
				IProjectContext pc = new ProjectContext(context, projectName, platform);
				// Both the release and the debug bin folders are removed in one call.
				ClearProjectBinFilesCore(pc, true);
				ClearProjectBinFilesCore(pc, false);
			}
		}
		/// <summary>
		/// Removes the generated files that are created by UpdateProject.  Call this from a project context, obviously.
		/// </summary>
		private static void ClearProjectGeneratedFilesCore(IProjectContext pc) {

			// Unlink the junctions.  We will rebuild them next time.
			PackageManager.RemoveProjectJunctions(pc);

			string varName = "ProjectPlatformRoot";
			string root = pc.Vars.ExpandPath("["+varName+"]");

			string errMsg = "Unable to delete directory ["+varName+"]("+root+").";
			// A missing root is not an error. Otherwise the folder is deleted; if it survives, adb
			// is killed, the delete is tried once more, and an exception is thrown if the folder
			// is still there.
			if(pc.Sys.DirectoryExists(root)) {
				pc.Sys.DeleteDirectory(root);
				if(pc.Sys.DirectoryExists(root)) {
					pc.Log.Warn(errMsg+"  Trying to kill abd.exe to see if that will help...");
					// Compat - Try to kill ADB.exe
					pc.Sys.TryKillAdbExe();
				}

				// Runs even when the first delete already succeeded; only the check after it
				// decides failure.
				pc.Sys.DeleteDirectory(root);
				if(pc.Sys.DirectoryExists(root)) {
					pc.Log.Error(errMsg+"  A running process may have one of the files locked.  Ensure you have closed down Unity / Visual Studio / etc.");
					throw new ProjenyException(errMsg);
				}
				pc.Log.Trace("Successfully deleted project "+pc.ProjectName+" ("+pc.Platform.GetPlatformDirName()+").");
			}
		}
		private static void ClearProjectBinFilesCore(IProjectContext pc, bool isRelease) {
			// Falls back to the project name when no build id is mapped. A BuildContext is built
			// only to find GenericBinDir for that id and configuration.
			string rootBuildId = pc.GetBuildIdFromProjectName(pc.ProjectName, pc.Platform);
			if(string.IsNullOrEmpty(rootBuildId)) {
				rootBuildId = pc.ProjectName;
			}

			var buildContext = new BuildManager.BuildContext(pc, rootBuildId, null, isRelease, false);
			// Remove the build directory, which isn't really a project path.
			var genericBinDir = buildContext.GenericBinDir;
			if(pc.Sys.DirectoryExists(genericBinDir)) {
				pc.Sys.DeleteDirectory(genericBinDir);
			}
		}
	}
}
