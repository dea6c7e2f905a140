using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
	// Some basic utility functions operating on content directly.
	// Note that this code is agnostic to asset types.
	// In particular this handles any Meta Data files as well, moving and copying them along with
	// the content they belong to.  For this purpose the MetaUtil is used
	public class ContentUtil
	{
		readonly MetaUtil _metaUtil;

		public ContentUtil(MetaUtil metaUtil)
		{
			_metaUtil = metaUtil;
		}

		// dest may represent an individual file, or a folder
		// if both source and dest are folders then any included files and folders are checked
		// otherwise an existing dest is reported as a conflict
		// @source - can be any individual file or folder
		// @dest - can be any individual file or folder
		public IEnumerable<Conflict> FindCopyConflicts(ContentProvider source, ContentProvider dest)
		{
			if (!source.Exists)
			{
				throw new PipelineException("source asset must exist locally and may not be readonly");
			}

			if (dest.IsReadOnly)
			{
				throw new PipelineException("destination asset must be a local path and may not be readonly");
			}

			// Both are folders, so compare their contents
			if (source.IsDirectory && dest.IsDirectory)
			{
				foreach (var srcFile in source.GetFiles())
				{
					var name = Path.GetFileName(srcFile.LocalPath);

					var destFile = dest.OpenChildPath(name);

					if (destFile != null && destFile.Exists)
					{
						yield return new Conflict(srcFile, destFile);
					}
				}

				foreach (var srcDir in source.GetDirectories())
				{
					var name = Path.GetFileName(srcDir.LocalPath);

					var destDir = dest.OpenChildPath(name);

					if (destDir != null && destDir.Exists)
					{
						if (destDir.IsDirectory)
						{
							foreach (var conflict in FindCopyConflicts(srcDir, destDir))
							{
								yield return conflict;
							}
						}
						else
						{
							yield return new Conflict(srcDir, destDir);
						}
					}
				}
			}
			// Otherwise, an existing destination is a conflict
			else if (dest.Exists)
			{
				yield return new Conflict(source, dest);
			}
		}

		/// <summary>
		/// Pairs a source entry with the existing destination entry it would overwrite.
		/// </summary>
		public struct Conflict
		{
			public ContentProvider Source;
			public ContentProvider Destination;

			public Conflict(ContentProvider source, ContentProvider destination)
			{
				Source = source;
				Destination = destination;
			}
		}

		// @sourcePath - can be any individual file or folder
		// @destPath - can be any path relative to the current project folder
		// @overwrite - If set to true will overwrite any conflicting files
		public async Task Move(
			PipelineLog log, CancellationToken cancel, ContentProvider source, ContentProvider dest, bool overwrite)
		{
			if (source.IsDirectory != dest.IsDirectory)
			{
				throw new PipelineException("content type mismatch");
			}

			if (!source.Exists)
			{
				throw new PipelineException("source asset must exist locally and may not be readonly");
			}

			if (dest.IsReadOnly || dest.FileSystem.IsReadOnly)
			{
				throw new PipelineException("destination asset may not be readonly");
			}

			Exception errorEx = null;
			int errorCount = 0;

			using (var copyLog = log.OpenInfo("copying '{0}' to '{1}'", source.LocalPath, dest.LocalPath))
			{
				if (source.IsDirectory)
				{
					// A rename that only changes the case is done as a single move of the folder
					var sourcePath = source.LocalPath;
					var destPath = dest.LocalPath;
					// Comparing lower-invariant forms catches a rename such as "Foo" to "foo"; a
					// child-by-child move into a path that the file system may treat as the same
					// folder would then delete the content it just moved.
					if (sourcePath.ToLowerInvariant() == destPath.ToLowerInvariant()
						&& sourcePath != destPath
						&& source.FileSystem == dest.FileSystem)
					{
						// The destination is opened before the single folder move, which is given
						// the directory flag as true.
						dest.FileSystem.OpenPath(dest.LocalPath, true);
						await dest.FileSystem.MoveFile(copyLog, cancel, source.LocalPath, dest.LocalPath, true, overwrite);
					}
					else
					{
						// The destination folder is created before its meta and children so that
						// each recursive Move has a parent to write into.
						dest.FileSystem.OpenForCreate(dest.LocalPath, true);

						// The folder's own meta travels before its children; a failure here is
						// recorded and the children are still moved.
						if (source.MetaExists)
						{
							try
							{
								if (source.FileSystem == dest.FileSystem)
								{
									// On one file system the meta file is moved in place, so no
									// read and rewrite of its contents happens.
									await source.FileSystem.MoveMeta(copyLog, cancel, source.LocalPath, dest.LocalPath, source.IsDirectory, overwrite);
								}
								else
								{
									// Across file systems the meta is parsed and rewritten through
									// MetaUtil, and the source meta is left for the folder delete
									// below.
									using (var sourceStream = await source.GetMetaReadStream(copyLog, cancel))
									using (var destStream = await dest.GetMetaWriteStream(copyLog, cancel))
									{
										var meta = _metaUtil.ReadMetaFile(sourceStream);
										_metaUtil.WriteMetaFile(destStream, meta);
									}
								}
							} catch (Exception ex)
							{
								if (errorCount == 0)
								{
									errorEx = ex;
								}
								errorCount++;
							}
						}

						foreach (var srcFile in source.GetFiles())
						{
							var name = Path.GetFileName(srcFile.LocalPath);

							var destFile = dest.OpenChildPath(name, false);
							// Each child is moved by a recursive call; an exception from a child
							// is not caught here, so it ends the move of this folder and skips the
							// delete below.
							await Move(copyLog, cancel, srcFile, destFile, overwrite);
						}

						foreach (var srcDir in source.GetDirectories())
						{
							var name = Path.GetFileName(srcDir.LocalPath);

							var destDir = dest.OpenChildPath(name, true);
							await Move(copyLog, cancel, srcDir, destDir, overwrite);
						}

						// Deleting the source folder comes last, after every child call returned,
						// so a failed child leaves the source folder in place.
						await source.FileSystem.DeleteFile(copyLog, cancel, source.LocalPath, source.IsDirectory);
					}
				}
				else
				{
					if (source.Exists)
					{
						try
						{
							// Note that here a MOVE is a lot quicker than reading and writing all the bytes
							if (source.FileSystem == dest.FileSystem)
							{
								// On one file system a single move replaces the separate copy and
								// delete.
								await source.FileSystem.MoveFile(copyLog, cancel, source.LocalPath, dest.LocalPath, source.IsDirectory, overwrite);
							}
							else
							{
								using (var sourceStream = await source.GetFileReadStream(copyLog, cancel))
								using (var destStream = await dest.GetFileWriteStream(copyLog, cancel))
								{
									// The source file is deleted only after the stream copy
									// finished and both streams are disposed, so a failed copy
									// keeps the source.
									await sourceStream.CopyToAsync(destStream);
								}
								await source.FileSystem.DeleteFile(copyLog, cancel, source.LocalPath, source.IsDirectory);
							}
						} catch (Exception ex)
						{
							if (errorCount == 0)
							{
								errorEx = ex;
							}
							errorCount++;
						}

					}

					// The meta is handled even if moving the file failed, so one failure does not
					// keep the other half from moving.
					if (source.MetaExists)
					{
						try {
						if (source.FileSystem == dest.FileSystem)
						{
							await source.FileSystem.MoveMeta(copyLog, cancel, source.LocalPath, dest.LocalPath, source.IsDirectory, overwrite);
						}
						else
						{
							using (var sourceStream = await source.GetMetaReadStream(copyLog, cancel))
							using (var destStream = await dest.GetMetaWriteStream(copyLog, cancel))
							{
								var meta = _metaUtil.ReadMetaFile(sourceStream);
								_metaUtil.WriteMetaFile(destStream, meta);
							}
							await source.FileSystem.DeleteMeta(copyLog, cancel, source.LocalPath, source.IsDirectory);
						}
						} catch (Exception ex)
						{
							if (errorCount == 0)
							{
								errorEx = ex;
							}
							errorCount++;
						}
					}

				}

			}

			// Only the first exception is kept as the inner exception; the message does not show
			// how many steps failed.
			if (errorCount > 0) {
				throw new PipelineException ("failed to move content: " + errorEx.Message, errorEx);
			}
		}

		// @sourcePath - can be any individual file or folder
		// @destPath - can be any path relative to the current project folder
		public async Task Copy(PipelineLog log, CancellationToken cancel, ContentProvider source, ContentProvider dest, bool makeKeysUnique)
		{
			if (source.IsDirectory != dest.IsDirectory)
			{
				throw new PipelineException("content type mismatch");
			}

			if (!source.Exists)
			{
				throw new PipelineException("source asset must exist locally and may not be readonly");
			}

			if (dest.IsReadOnly || dest.FileSystem.IsReadOnly)
			{
				throw new PipelineException("destination asset may not be readonly");
			}

			Exception errorEx = null;
			int errorCount = 0;

			using (var copyLog = log.OpenInfo("copying '{0}' to '{1}'", source.LocalPath, dest.LocalPath))
			{
				if (source.IsDirectory)
				{
					// The destination folder is created first so that the recursive child copies
					// have a parent folder.
					dest.FileSystem.OpenForCreate(dest.LocalPath, true);
						
					if (source.MetaExists)
					{
						try
						{
							// On one file system without makeKeysUnique, CopyMeta copies the
							// folder meta as is, the same as the file branch below.
							if (source.FileSystem == dest.FileSystem && !makeKeysUnique)
							{
								await source.FileSystem.CopyMeta(copyLog, cancel, source.LocalPath, dest.LocalPath, source.IsDirectory);
							}
							else
							{
								using (var sourceStream = await source.GetMetaReadStream(copyLog, cancel))
								using (var destStream = await dest.GetMetaWriteStream(copyLog, cancel))
								{
									var meta = _metaUtil.ReadMetaFile(sourceStream);

									// Generate new keys since they have to be unique
									if (makeKeysUnique)
									{
										meta = _metaUtil.RegenerateMetaKeys(meta);
									}

									_metaUtil.WriteMetaFile(destStream, meta);
								}
							}
						} catch (Exception ex)
						{
							if (errorCount == 0)
							{
								errorEx = ex;
							}
							errorCount++;
						}
					}

					foreach (var srcFile in source.GetFiles())
					{
						var name = Path.GetFileName(srcFile.LocalPath);

						var destFile = dest.OpenChildPath(name, false);
						// A failing child throws out of this loop, so the remaining siblings are
						// not copied.
						await Copy(copyLog, cancel, srcFile, destFile, makeKeysUnique);
					}

					foreach (var srcDir in source.GetDirectories())
					{
						var name = Path.GetFileName(srcDir.LocalPath);

						var destDir = dest.OpenChildPath(name, true);
						await Copy(copyLog, cancel, srcDir, destDir, makeKeysUnique);
					}

				}
				else
				{
					if (source.Exists)
					{
						try
						{
							// Note that here a copy is a lot quicker than reading and writing all the bytes
							if (source.FileSystem == dest.FileSystem)
							{
								await source.FileSystem.CopyFile(copyLog, cancel, source.LocalPath, dest.LocalPath, source.IsDirectory);
							}
							else
							{
								using (var sourceStream = await source.GetFileReadStream(copyLog, cancel))
								using (var destStream = await dest.GetFileWriteStream(copyLog, cancel))
								{
									await sourceStream.CopyToAsync(destStream);
								}
							}
						}
						catch (Exception ex)
						{
							if (errorCount == 0)
							{
								errorEx = ex;
							}
							errorCount++;
						}
					}

					if (source.MetaExists)
					{
						try
						{
							// Note that here a copy is a lot quicker than reading and writing all the bytes
							if (source.FileSystem == dest.FileSystem && !makeKeysUnique)
							{
								await source.FileSystem.CopyMeta(copyLog, cancel, source.LocalPath, dest.LocalPath, source.IsDirectory);
							}
							else
							{
								using (var sourceStream = await source.GetMetaReadStream(copyLog, cancel))
								using (var destStream = await dest.GetMetaWriteStream(copyLog, cancel))
								{
									var meta = _metaUtil.ReadMetaFile(sourceStream);

									// Generate new keys since they have to be unique
									if (makeKeysUnique)
									{
										meta = _metaUtil.RegenerateMetaKeys(meta);
									}

									_metaUtil.WriteMetaFile(destStream, meta);
								}
							}
						} catch (Exception ex)
						{
							if (errorCount == 0)
							{
								errorEx = ex;
							}
							errorCount++;
						}
					}
				}
			}

			// Errors in file and meta steps are gathered so that both are tried; the first
			// exception is rethrown wrapped.
			if (errorCount > 0)
			{
				throw new PipelineException("failed to copy content: " + errorEx.Message, errorEx);
			}
		}
	}
}
