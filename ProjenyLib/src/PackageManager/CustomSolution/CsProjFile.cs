using System.Collections.Generic;

namespace ProjenyLib.PackageManager.CustomSolution
{
	/// <summary>
	/// What one generated csproj is written from: its project, source files, assembly references,
	/// and the references and defines the writer takes in addition to the template's.
	/// </summary>
	internal class CsProjFile
	{
		public VsProjectInfo CsProjInfo;
		public List<string> Files = new List<string>();
		public List<ReferenceInfo> RefItems = new List<ReferenceInfo>();
		public List<string> RefsToIgnore;
		public bool IsUsingDirectFileReferences;
		public string Defines;
	}

	/// <summary>
	/// An assembly reference: its name and the path of the dll.
	/// </summary>
	internal class ReferenceInfo
	{
		public string Name;
		public string HintPath;
	}
}
