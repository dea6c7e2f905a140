/*
 * Mutable description of one Visual Studio project. Its name, GUID, type and output path are set
 * at creation. Files, exclusions, dependencies, the ignore flag and the CsProjFile are filled in
 * later by the generator and read by the csproj and solution writers.
 */
using System;
using System.Collections.Generic;

namespace ProjenyLib.PackageManager.CustomSolution
{
    internal class VsProjectInfo
    {
        /// <summary>
        /// Visual Studio's unique ID for the project
        /// </summary>
        public string ProjectGuid = string.Empty;
        public string CsProjectName = string.Empty;
        public string OutputPath = string.Empty;
        public List<VsProjectInfo> Dependencies = new List<VsProjectInfo>();
        public bool IsIgnored;
        public List<string> Files = new List<string>();
        public List<string> ExcludeFolders = new List<string>();
        public ProjectTypes ProjectType;
        public string AssemblyName = string.Empty;
        public PackageSchema PackageSchema;
        public CsProjFile CsProjFile;

        public static string NewGuid()
        {
            // Format D has no braces: upper-case hex digits in 8-4-4-4-12 groups. The solution
            // writer adds the braces.
            return Guid.NewGuid().ToString("D").ToUpperInvariant();
        }

        public override string ToString()
        {
            return "VsProjectInfo: '" + (this.CsProjectName ?? string.Empty) + "'";
        }
    }
}
