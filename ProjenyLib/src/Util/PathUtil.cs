using System;
using System.IO;

namespace ProjenyLib.Util
{
	public static class PathUtil
	{
		/// <summary>
		/// The path of toPath seen from the folder fromDir, e.g. "../Lib/Lib.csproj".
		/// </summary>
		public static string GetRelativePath(string fromDir, string toPath)
		{
			return Path.GetRelativePath(fromDir, toPath);
		}

		/// <summary>
		/// True when path lies inside parentDir (or is it).
		/// </summary>
		public static bool IsSubPath(string parentDir, string path)
		{
			var relative = Path.GetRelativePath(Path.GetFullPath(parentDir), Path.GetFullPath(path));
			return relative == "." || (!relative.StartsWith("..") && !Path.IsPathRooted(relative));
		}

		/// <summary>
		/// The path itself if no file is there, else the first free "name (2).ext", "name (3).ext"...
		/// </summary>
		public static string MakeUniqueFileName(string path)
		{
			if (!File.Exists(path))
			{
				return path;
			}
			var dir = Path.GetDirectoryName(path);
			var name = Path.GetFileNameWithoutExtension(path);
			var ext = Path.GetExtension(path);
			for (int i = 2; ; i++)
			{
				var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
				if (!File.Exists(candidate))
				{
					return candidate;
				}
			}
		}

		public static System.Collections.Generic.IEnumerable<DirectoryInfo> GetAllParentDirectories(this string path)
		{
			for (var dir = new DirectoryInfo(path); dir != null; dir = dir.Parent)
			{
				yield return dir;
			}
		}
	}
}
