using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline
{
	// Utility-level functions. Might belong in Galmelia.FileSystem, or move to Galmelia.Util;
	// until we identify needed heirarchy they live here.
	public static class PipelineUtil
	{
		public static readonly string MetaExtension = ".mtmeta";

		public static readonly string InvalidFilenameCharacters = "\\/\":<>|?*";
		public static readonly List<string> ReservedPathNames = new List<string>
		{
			".svn",
			".git",
			".gitattributes",
			".gitignore",
			".temp",
		};
		public static readonly List<string> ReservedPathExtensions = new List<string>
		{
			".mtproj",
			MetaExtension,
		};
		public static readonly List<string> LfsFileExtensions = new List<string>
		{
			".fbx",
			".dae",
			".png",
			".cubemap",
			".tif",
			".jpg",
			".jpeg",
			".hdr",
			".bmp",
			".gif",
			".psd",
			".dib",
			".ico",
			".svg",
			".svgz",
			".tga",
			".wav",
			".ogg",
			".mp3",
			".oga",
			".avi",
			".mov",
			".mpg",
			".mpeg",
			".mp4",
			".webp",
			".dll",
			".ai",
			".exe",
			".unity3d",
			".unitypackage",
			".pdf",
			".zip",
			".pdb",
			".obj",
			".mtmodel",
			".abmodel",
			".abscene",
			".abimage",
			".absound",
		};

		// Really dangerous function, marked as Clean* because most use cases should avoid both
		// deleting the contents of the given path and deleting the path itself.
		public static void Clean(string path, bool deleteSelf = false)
		{
			try
			{
				if (File.Exists(path))
				{
					CleanFile(path);
				}
				else if (Directory.Exists(path))
				{
					CleanDirectory(path, deleteSelf);
				}
			}
			catch
			{}
		}

		// Recursively removes empty directories, ignoring all errors along the way. A directory is
		// considered empty if it does not directly contain any files.
		//
		// Normally it would be better to just call "git" and let git do the cleanup of empty
		// directories within the repository, but in some cases we might want to strip the git
		// repository entirely from a directory, at which point empty directory cleanup is very
		// useful.
		public static bool CleanEmptyDirectories(string path)
		{
			bool nonEmpty = false;
			try
			{
				foreach (var childDir in Directory.GetDirectories(path))
				{
					try
					{
						// A child is deleted only when its whole subtree holds no files. Such a child
						// therefore contains only empty folders, so the recursive delete removes
						// nothing else.
						if (CleanEmptyDirectories(childDir))
							Directory.Delete(childDir, true);
						else
							nonEmpty = true;
					}
					catch
					{
						nonEmpty = true;
					}
				}
			}
			catch
			{
				nonEmpty = true;
			}
			// A failure to list or clean above marks the path as non-empty, so it is kept.
			return !nonEmpty && Directory.GetFiles(path).Length == 0;
		}

		// Search recursively for junctions, deleting them
		public static void CleanJunctions(string path)
		{
			var directories = Directory.GetDirectories(path);
			foreach (var childPath in directories)
			{
				// A junction is removed as a link and not descended into, so files in its target
				// are never visited.
				if (JunctionPoint.Exists(childPath))
				{
					JunctionPoint.Delete(childPath);
					continue;
				}
				CleanJunctions(childPath);
			}
		}

		public static void CleanPermissions(string path)
		{
			var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
			foreach (var file in files)
			{
				File.SetAttributes(file, FileAttributes.Normal);
			}
		}

		// Delete file, quietly ignoring errors
		public static void CleanFile(string fullPath)
		{
			try
			{
				File.Delete(fullPath);
			}
			catch (Exception)
			{
				// Ignore failures, deleting files is best effort here
			}
		}

		// Delete directory contents in an error tolerant way. Intended for cleaning up bin/ directory
		// if we cannot delete the data because something is locked, or we didn't notice it is open,
		// or similar; we want to clean up files and junctions within the bin/ directory but leave it
		// present.
		public static void CleanDirectory(string fullPath, bool deleteSelf = false)
		{
			// Must check junctions before we check paths, otherwise we will continue onto
			// their true contents in subpaths.
			CleanJunctions(fullPath);
			// Clearing attributes such as read-only first lets the deletes below succeed on files
			// that would otherwise refuse them.
			CleanPermissions(fullPath);

			// Shallow delete all files.
			var files = Directory.GetFiles(fullPath);
			foreach (var file in files)
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception)
				{
					// Ignore failures, deleting files is best effort here
				}
			}

			// Recursively delete directories
			var dirs = Directory.GetDirectories(fullPath);
			foreach (var dir in dirs)
			{
				try
				{
					Directory.Delete(dir, true);
				}
				catch (Exception)
				{
					// Ignore failures, deleting files is best effort here
				}
			}

			// Finally, delete the directory itself.
			if (deleteSelf)
				Directory.Delete(fullPath);
		}

		public static byte[] HashToBytes(string hash)
		{
			// The input needs an even length of lowercase hex; uppercase characters give IndexOf
			// -1 and corrupt the byte. An odd length reads past the end and throws. Example: "a1"
			// gives (10<<4)|1 = 161.
			var bytes = new byte[hash.Length / 2];
			for (int i = 0; i < hash.Length; i += 2)
			{
				int b0 = _hexLookup.IndexOf(hash[i]);
				int b1 = _hexLookup.IndexOf(hash[i + 1]);
				bytes[i / 2] = (byte)((b0 << 4) | b1);
			}
			return bytes;
		}

		private static readonly char[] _hexLookup = {
			'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };

		public static string HashToString(byte[] hash)
		{
			var chars = new char[hash.Length * 2];
			for (int i = 0; i < hash.Length; i++)
			{
				// The high nibble comes first, so 161 becomes "a1", matching HashToBytes.
				chars[i * 2] = _hexLookup[(hash[i] >> 4) & 15];
				chars[i * 2 + 1] = _hexLookup[(hash[i]) & 15];
			}
			return new string(chars);
		}

		public static MetaFile ExtractMetaInfo(this MetaNode node, MetaUtil metaUtil)
		{
			var toReturn = new MetaFile();
			toReturn.Self.Key = node.AssetKey.Value;
			toReturn.Self.ReferenceKey = node.ReferenceKey;
			toReturn.Self.Binding = node.BindingKey;
			toReturn.Self.Configs = metaUtil.Clone(node.Configs);
			toReturn.Self.LastImportToolchain = node.LastImportToolchain;
			toReturn.Self.LastImportHash = node.LastImportHash;
			toReturn.Self.ContentReferences = metaUtil.Clone(node.ContentReferences);

			// We do not export the parent because it is this object.
			foreach (var childNode in node.DirectDescendants)
			{
				// Child keys are paths relative to this node, so the same subtree exports
				// identically wherever it sits.
				var relativePath = childNode.GetPathFromParent(node);
				var asset = new MetaAsset();
				asset.Key = childNode.AssetKey.Value;
				asset.ReferenceKey = childNode.ReferenceKey;
				asset.Binding = childNode.BindingKey;
				asset.Configs = metaUtil.Clone(childNode.Configs);
				asset.LastImportToolchain = childNode.LastImportToolchain;
				asset.LastImportHash = childNode.LastImportHash;
				asset.ContentReferences = metaUtil.Clone(childNode.ContentReferences);
				toReturn.Assets.Add(relativePath, asset);
			}
			return toReturn;
		}

		public static MetaFile CreateMeta(Guid? selfKey = null)
		{
			var toReturn = new MetaFile();
			toReturn.Self.Key = selfKey ?? Guid.NewGuid();

			return toReturn;
		}

		public static IEnumerable<MetaNode> FindPathWildcard(
			this MetaNode node,
			bool includeAllChildren,
			string wildcardString)
		{
			if (PathUtil.IsWildcardPath(wildcardString))
			{
				string parentDirectoryName = Path.GetDirectoryName(wildcardString);
				var directoryNode = node.FindPath(parentDirectoryName);
				if (directoryNode != null)
				{
					string selfDirectoryName = Path.GetFileName(wildcardString);
					var regex = PathUtil.GetWildcardRegex(selfDirectoryName, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Only direct children of the resolved parent are matched; the wildcard
					// applies to the last path element alone.
					for (int i = 0; i < directoryNode.Children.Count; ++i)
					{
						var childNode = directoryNode.Children[i];
						if (regex.IsMatch(childNode.Name))
							yield return childNode;
					}
				}
			}
			else
			{
				var found = node.FindPath(wildcardString);
				if (found != null)
					yield return found;
			}

			// If requested, descend into subdirectories
			if (includeAllChildren)
			{
				// Recursion restarts the same relative pattern from each child, so a single node
				// can be yielded more than once across levels.
				foreach (var childNode in node.Children)
				{
					foreach (var found in FindPathWildcard(childNode, true, wildcardString))
						yield return found;
				}
			}
		}

		// Finds a path and descends into it, matching individual path elements of it to children.
		//
		// Return:
		//   true if the entire path was found, false otherwise. In either case:
		//      topNode is the deepest node which matched the input path.
		//      missingElements is the remainder of the path, not including topNode's path,
		//      or null if nothing is missing.
		public static bool TryFindPath(
			this MetaNode node,
			string path,
			out MetaNode topNode,
			out string missingElements)
		{
			topNode = node;
			missingElements = null;

			foreach (var base_ in PathUtil.SplitPath(path))
			{
				if (missingElements == null)
				{
					var next = topNode.GetChild(base_);
					if (next != null)
					{
						topNode = next;
						continue;
					}
					else
					{
						// After the first miss every remaining element is appended without any
						// lookup, e.g. "a/b/c" with only "a" present gives topNode a and the
						// missing part "b/c".
						missingElements = "";
					}
				}
				missingElements = Path.Combine(missingElements, base_);
			}
			return missingElements == null;
		}

		public static Task SaveEntryFromGit(
			Repository repo,
			GitObject value,
			string fullPath,
			CancellationToken cancel)
		{
			if (value is Blob)
			{
				return SaveFileFromGit(repo, (Blob)value, fullPath, cancel);
			}
			else if (value is Tree)
			{
				return SaveDirectoryFromGit(repo, (Tree)value, fullPath, cancel);
			}
			else
			{
				throw Assert.CreateException("failed to evaluate element from git tree");
			}
		}

		public static async Task SaveDirectoryFromGit(
			Repository repo,
			Tree tree,
			string fullPath,
			CancellationToken cancel)
		{
			Directory.CreateDirectory(fullPath);
			foreach (var value in tree)
			{
				// Reserved entries such as .git or meta files are skipped and never written to
				// disk.
				if (IsReservedPath(value.Name))
					continue;
				if (value.Target is Blob)
				{
					await SaveFileFromGit(repo, value.Target.Peel<Blob>(), Path.Combine(fullPath, value.Name), cancel);
				}
				else if (value.Target is Tree)
				{
					await SaveDirectoryFromGit(repo, value.Target.Peel<Tree>(), Path.Combine(fullPath, value.Name), cancel);
				}
				else
				{
					throw Assert.CreateException("failed to evaluate element from git tree");
				}
			}
		}

		public static async Task SaveFileFromGit(
			Repository repo,
			Blob blob,
			string fullPath,
			CancellationToken cancel)
		{
			PathUtil.CreateParentDirectory(fullPath);

			// Need to overwrite because when saving from git, user intention is to roll
			// forward/back versions
			using (var inStream = GetStreamFromGit(repo, blob))
			using (var outStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
				await inStream.CopyToAsync(outStream, 81920, cancel);
		}

		// Returns the content of the blob. Small blobs may be git lfs pointers; those are passed
		// through "git-lfs smudge" so the real content is returned instead of the pointer.
		public static Stream GetStreamFromGit(
			Repository repo,
			Blob blob)
		{
			// Only blobs below this size are checked for being a git lfs pointer.
			const int MaxLfsSize = 1024;
			// Blobs of 1024 bytes or more are never treated as pointers and are returned as
			// stored; the size check comes first so large blobs are not read as text just to test
			// the prefix.
			if (blob.Size < MaxLfsSize && IsGitLfsPtr(blob.GetContentText()))
			{
				using (var process = new Process())
				{
					process.StartInfo.FileName = "git-lfs";
					process.StartInfo.Arguments = "smudge";
					process.StartInfo.WorkingDirectory = repo.Info.Path;
					process.StartInfo.RedirectStandardInput = true;
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.RedirectStandardError = true;
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.UseShellExecute = false;

					process.Start();
					using (var input = blob.GetContentStream())
					{
						// The whole pointer is written and stdin is closed before any output is
						// read, so smudge sees end of input and starts writing the real content.
						input.CopyTo(process.StandardInput.BaseStream);
						input.Flush();
					}
					process.StandardInput.Flush();
					process.StandardInput.Close();

					// The caller owns the returned stdout stream; the process object is disposed
					// when this block exits, but the stream is still handed back to the caller to
					// read the smudged content.
					return process.StandardOutput.BaseStream;
				}
			}
			return blob.GetContentStream();
		}

		private static bool IsGitLfsPtr(string data)
		{
			return data.StartsWith("version https://git-lfs.github.com/spec/");
		}

		public static async Task<string> CalculateFileHash(
			this IContentHashProvider hashProvider,
			string fullPath)
		{
			string ext = Path.GetExtension(fullPath).ToLower();
			// The extension is lowercased so ".PNG" counts as large-file content like ".png".
			bool isLfs = LfsFileExtensions.Contains(ext);

			try
			{
				using (var file = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					return await hashProvider.CalculateFileHash(file, isLfs);
			}
			catch (IOException exception)
			{
				// Only IOException is wrapped with the path; other exceptions pass through
				// unchanged.
				throw new Mellevo.PipelineIoException(fullPath, exception.Message, exception);
			}
		}

		public static async Task<string> CalculateDirectoryHash<TKey>(
			this IContentHashProvider hashProvider,
			IEnumerable<TKey> collection,
			Func<TKey, string> nameSelector,
			Func<TKey, string> hashSelector)
		{
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				string prior = null;

				foreach (var child in collection)
				{
					string name = nameSelector(child);
					string childHash = hashSelector(child);

					// Entries must arrive strictly ascending by PathComparer; the hash depends on
					// order, so an unsorted or duplicate name fails here instead of producing a
					// different hash for the same content.
					if (prior != null)
						Assert.That(PathComparer.Instance.Compare(prior, name) < 0, "invalid sort order of tree items");
					prior = name;

					// BinaryWriter length-prefixes each string, so the name/hash boundaries are
					// unambiguous in the hashed bytes.
					writer.Write(name);
					writer.Write(childHash);
				}

				writer.Flush();
				// The stream is rewound so the provider reads from the first written byte; an
				// empty collection hashes an empty stream.
				stream.Seek(0, SeekOrigin.Begin);

				return await hashProvider.CalculateDirectoryHash(stream);
			}
		}

		// Returns a bool indicating if the filename is a legal windows file name.
		public static bool IsValidFileName(string filename)
		{
			foreach (char illegal in InvalidFilenameCharacters)
			{
				// Every character is checked, so a separator makes any path with more than one
				// element invalid here.
				if (filename.Contains(illegal))
					return false;
			}

			foreach (string reserved in ReservedPathNames)
			{
				if (filename.CaseInsensitiveEquals(reserved))
					return false;
			}

			foreach (string suffix in ReservedPathExtensions)
			{
				if (filename.CaseInsensitiveEndsWith(suffix))
					return false;
			}
			return true;
		}

		// Returns true if any of the path elements in a given path is a reserved file name.
		public static bool IsReservedPath(string filename)
		{
			// Don't allow ending with reserved file extensions
			foreach (string suffix in ReservedPathExtensions)
			{
				if (filename.CaseInsensitiveEndsWith(suffix))
					return true;
			}

			// Check all near-matches; we want directory matches, not weakly-connected
			// matches, e.g. `.gitattributes` contains a prefix of the banned name `.git`
			// but should not be banned. But, `.git/index/README.txt` _is_ part of `.git`
			// and is banned.
			foreach (string reserved in ReservedPathNames)
			{
				// The loop keeps scanning one character past each partial hit, so one reserved
				// name can match at a later position, e.g. "a.gitx/.git" fails at 1 and then
				// matches at 7.
				for (int pos = 0; pos < filename.Length; )
				{
					pos = filename.IndexOf(reserved, pos, StringComparison.OrdinalIgnoreCase);
					// This is computed before the -1 check; when pos is -1 the value is never used
					// because the loop breaks first.
					int after = pos + reserved.Length;
					if (pos == -1)
						break;

					// A hit counts only when it starts the string or follows a separator, and ends
					// the string or precedes one; ".gitattributes" therefore does not match
					// ".git", but "x/.git/index" does.
					if ((pos > 0 && !PathUtil.IsDirectorySeperator(filename[pos - 1])) ||
					    (after < filename.Length && !PathUtil.IsDirectorySeperator(filename[after])))
					{
						pos += 1;
						continue;
					}

					return true;
				}
			}
			return false;
		}

		// Given a path which ENDS in a certain MetaExtension, return a new string
		// with the metaextension exactly removed from the end of the string.
		//
		// It asserts that the given path components ends-with the meta extension,
		// though it does not assert that the input path ends with the file extension
		// (it may be a path which does not exist, or a metafile, but it must end with)
		// the nondirectory separator `extension`.).
		public static string GetContentPath(string metaPath, string metaExtension)
		{
			// The assert is case-insensitive, while the substring below removes the extension by
			// length alone.
			Assert.That(metaPath.CaseInsensitiveEndsWith(metaExtension), "given path is not a metafile");

			// Example: "dir/.mtmeta" has length 11 and the extension has length 7, so offset is 3,
			// which is the '/', and "dir" is returned. "a.png.mtmeta" gives offset 4 at 'g', so
			// only the extension is stripped and "a.png" is returned.
			int offset = metaPath.Length - metaExtension.Length - 1;
			if (offset >= 0 && PathUtil.IsDirectorySeperator(metaPath[offset]))
			{
				// The given path is a directory; we want to return the path without
				// the metaextension AND without the path seperator character.
				return metaPath.Substring(0, offset);
			}
			else
			{
				// The given path is a normal file. Return the path with the metaextension
				// and not the path seperator character (because there wasn't one).
				return metaPath.Substring(0, metaPath.Length - metaExtension.Length);
			}
		}

		// Given a basePath, and whether this thing is a directory, returns a path which will
		// add the metaExtension in the right way. If the given path is a directory, the
		// directory seperator is not duplicated and the metaextension file is joined in a
		// new path.
		//
		// Asserts that the given path does not itself end with the metaextension; it is an
		// error to call GetMetaPath twice in a row, without any other work.
		public static string GetMetaPath(string basePath, bool isDirectory, string metaExtension)
		{
			Assert.That(!basePath.CaseInsensitiveEndsWith(metaExtension), "given path is already a metafile");
			if (!isDirectory)
				return basePath + metaExtension;
			// For a directory the meta file sits inside it under the bare extension name, e.g.
			// "dir" becomes "dir/.mtmeta"; GetContentPath reverses this.
			return Path.Combine(basePath, metaExtension);
		}

		public static string GetContentPath(string metaPath)
		{
			return PipelineUtil.GetContentPath(metaPath, PipelineUtil.MetaExtension);
		}

		public static string GetMetaPath(string basePath, bool isDirectory)
		{
			return PipelineUtil.GetMetaPath(basePath, isDirectory, PipelineUtil.MetaExtension);
		}

		public static readonly string TeakDirectoryProcessor = "Teak.ProjectCompile";
		static string[] _hiddenConfigurations = { TeakDirectoryProcessor };
		public static bool IsHiddenConfiguration(string name)
		{
			return _hiddenConfigurations.Contains(name);
		}
	}
}
