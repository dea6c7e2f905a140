/*
 * Presents one project's content at one commit as a read-only file system, built from the content
 * entries held by `_source`. Every lookup scans `_source.Content`, keeps only entries whose
 * project key and commit match this instance, and wraps the hits in `ContentProvider` objects.
 * Write, move, delete and meta operations throw `NotSupportedException`. Getting real bytes goes
 * through `GetFullPath`, which uses `_assetSyncCache` (keyed by content hash) so each hash is
 * fetched once. Fetching tries a local git repo first, then the portal server, then a request over
 * `_netAgent`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using LibGit2Sharp;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
	public class ClientFileSystemProvider : IFileSystemProvider, IDisposable
	{
		/// <summary>
		/// Supplies the entry list, and the git and portal access that `SyncFile` fetches through.
		/// </summary>
		ServerProjectProvider _source;
		PortalCommunicationClient _portal;
		PipelineNetAgent _netAgent;
		AssetSyncCache _assetSyncCache;

		/// <summary>
		/// `_projectKey` and `_commit` decide which of the source's entries this instance can see;
		/// see `IsFileSystemMatch`.
		/// </summary>
		Guid _projectKey;
		string _commit;

		public ClientFileSystemProvider(
			ServerProjectProvider source, PortalCommunicationClient portal, PipelineNetAgent netAgent,
			AssetSyncCache assetSyncCache, Guid projectKey, string commit)
		{
			_source = source;
			_portal = portal;
			_netAgent = netAgent;
			_assetSyncCache = assetSyncCache;
			_projectKey = projectKey;
			// A null commit becomes "" so the string equality in `IsFileSystemMatch` then matches
			// entries whose commit is empty.
			_commit = commit ?? "";
		}

		public Guid ProjectKey
		{
			get
			{
				return _projectKey;
			}
		}

		public string Commit
		{
			get
			{
				return _commit;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		public bool Exists
		{
			get
			{
				return true;
			}
		}

		public ProjectProviderSource Source
		{
			get
			{
				return ProjectProviderSource.RemoteClient;
			}
		}

		/// <summary>
		/// Results always come from whatever `_source.Content` holds when called, so there is
		/// nothing to refresh here.
		/// </summary>
		public Task<bool> IsRefreshRequired(PipelineLog log, CancellationToken cancel)
		{
			return Task.FromResult(false);
		}

		public Task RefreshContent(PipelineLog log, CancellationToken cancel)
		{
			return Task.CompletedTask;
		}

		bool IsFileSystemMatch(PipelineProtocol.ContentEntry entry)
		{
			return entry.ProjectKey == _projectKey && entry.Commit == _commit;
		}

		public void Dispose()
		{
		}

		public Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage)
		{
			throw new NotSupportedException();
		}
		public Task PullChanges(PipelineLog log, CancellationToken cancel)
		{
			throw new NotSupportedException();
		}

		ContentProvider GetProvider(PipelineProtocol.ContentEntry entry)
		{
			return new ContentProvider(
				this, entry.Path, entry.IsDirectory, entry.Hash);
		}

		/// <summary>
		/// Unlike `OpenPath`, the directory flag must also match; the first match in source order
		/// wins, and null means no match.
		/// </summary>
		PipelineProtocol.ContentEntry FindEntry(string path, bool isDirectory)
		{
			return _source.Content.Where(cur => IsFileSystemMatch(cur)).Where(
				cur => (
					PathUtil.IsPathEqual(cur.Path, path) &&
					(cur.IsDirectory == isDirectory)))
				.FirstOrDefault();
		}

		/// <summary>
		/// Ignores whether the entry is a file or directory, so the first entry with this path of
		/// either kind is returned; null when none.
		/// </summary>
		public ContentProvider OpenPath(string path)
		{
			var entry = _source.Content.Where(cur => IsFileSystemMatch(cur)).Where(
				cur => PathUtil.IsPathEqual(cur.Path, path)).FirstOrDefault();
			return entry != null ? GetProvider(entry) : null;
		}

		/// <summary>
		/// Entries at different paths may share a hash, and the first one in source order is the
		/// one opened.
		/// </summary>
		public ContentProvider OpenHash(string hash)
		{
			var entry = _source.Content.Where(cur => IsFileSystemMatch(cur)).Where(cur => cur.Hash == hash).FirstOrDefault();
			return entry != null ? GetProvider(entry) : null;
		}

		public ContentProvider OpenForCreate(string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// When no entry matches, this returns a provider with an empty hash instead of null, using
		/// the caller's directory flag.
		/// </summary>
		public ContentProvider OpenPath(string path, bool isDirectory)
		{
			var entry = _source.Content.Where(cur => IsFileSystemMatch(cur)).Where(
				cur => PathUtil.IsPathEqual(cur.Path, path)).FirstOrDefault();
			if(entry != null)
			{
				return GetProvider(entry);
			}
			return new ContentProvider(this, path, isDirectory, "");
		}

		public ContentProvider[] GetContents()
		{
			return _source.Content.Where(cur => IsFileSystemMatch(cur)).Select(cur => GetProvider(cur)).ToArray();
		}
		public ContentProvider[] GetContents(string parentPath)
		{
			return _source.Content.Where(cur => IsFileSystemMatch(cur)).Where(
				cur => PathUtil.IsChildSubPath(parentPath, cur.Path)).Select(cur => GetProvider(cur)).ToArray();
		}
		public bool FileExists(string path, bool isDirectory)
		{
			return _source.Content.Where(cur => IsFileSystemMatch(cur)).Where(cur =>
				PathUtil.IsPathEqual(cur.Path, path) && cur.IsDirectory == isDirectory).Any();
		}
		public bool MetaExists(string path, bool isDirectory)
		{
			return false;
		}
		public bool IsFileReadOnly(string path, bool isDirectory)
		{
			return true;
		}
		public bool IsMetaReadOnly(string path, bool isDirectory)
		{
			return true;
		}
		/// <summary>
		/// The time is the one carried on the matching entry; there is no local file to stat.
		/// </summary>
		public DateTime? GetFileLastModified(string path, bool isDirectory)
		{
			var entry = FindEntry(path, isDirectory);
			if (entry != null)
			{
				return entry.LastModified;
			}
			return null;
		}
		public DateTime? GetMetaLastModified(string path, bool isDirectory)
		{
			return null;
		}
		public long? GetFileSize(string path, bool isDirectory)
		{
			return null;
		}
		public long? GetMetaSize(string path, bool isDirectory)
		{
			return null;
		}
		public Task<string> GetFileFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			var entry = FindEntry(path, isDirectory);
			return GetFullPath(log, cancel, entry);
		}

		/// <summary>
		/// Double-checked production of a cached copy: look up the hash, take its production lock
		/// (waiting if another caller holds it), then look again. Example: two calls for the same
		/// hash; the first gets the lock and fetches, the second waits in `Lock`, then its second
		/// `TryFind` succeeds, so it reuses the copy and aborts its own item.
		/// </summary>
		async Task<string> GetFullPath(PipelineLog log, CancellationToken cancel, PipelineProtocol.ContentEntry content)
		{
			string fullPath;
			if (_assetSyncCache.TryFind(content.Hash, out fullPath))
			{
				await ReuseExisting(log, fullPath);
				return fullPath;
			}

			// `TryLock` fails while another caller is producing the same hash; this waits for it
			// instead of fetching twice.
			if (!_assetSyncCache.TryLock(content.Hash))
			{
				using (var sublog = log.OpenInfo("waiting for file system for {0} to become free", content.Hash))
				{
					sublog.SetProgress(0, null);
					await _assetSyncCache.Lock(content.Hash);
				}
			}

			// The cache item's `WorkingPath` is the directory the fetch writes into.
			var item = _assetSyncCache.Start(content.Hash, Path.GetFileName(content.Path));
			try
			{
				// Checked again because the copy may have been finished by the caller this one
				// waited for.
				if (!_assetSyncCache.TryFind(content.Hash, out fullPath))
				{
					// fetch new file from client
					fullPath = await SyncImmediate(log, cancel, item.WorkingPath, content);
					// Registers the fetched path with its size on disk so later `TryFind` calls
					// return it.
					_assetSyncCache.EndBuild(item, fullPath, PathUtil.GetFileOrDirectorySize(fullPath));
				}
				else
				{
					await ReuseExisting(log, fullPath);
					_assetSyncCache.Abort(item);
				}
			}
			catch
			{
				// A failed fetch aborts the cache item and the failure is passed on to the caller.
				_assetSyncCache.Abort(item);
				throw;
			}
			finally
			{
				// The lock is released on success, reuse or failure alike, so callers waiting in
				// `Lock` always continue.
				_assetSyncCache.UnlockProduction(content.Hash);
			}

			return fullPath;
		}

		/// <summary>
		/// Fetches one file entry to `syncPath` from the first source that yields data; each
		/// successful branch returns right after copying.
		/// </summary>
		async Task SyncFile(PipelineLog log, CancellationToken cancel, string syncPath, PipelineProtocol.ContentEntry entry)
		{
			// The file streams below create only the file itself, not its folders.
			PathUtil.CreateParentDirectory(syncPath);

			if (await _source.IsLocalPortalProject(log, cancel, entry.ProjectKey))
			{
				var repo = await _source.GetGitRepo(log, cancel, entry.ProjectKey);
				// A missing repo, or a hash that is not a blob in it, falls through to the portal
				// attempt.
				var blob = repo?.Lookup(entry.Hash) as Blob;
				if(blob != null)
				{
					using (var transferLog = log.OpenInfo("fetching file {0} for project {1} from git repo", entry.Path, entry.ProjectKey))
					{
						using (var readStream = PipelineUtil.GetStreamFromGit(repo, blob))
						{
							using (var writeStream = new FileStream(
								syncPath, FileMode.Create, FileAccess.Write, FileShare.None))
							{
								await readStream.CopyToAsync(writeStream, transferLog.SetProgress, cancel);
								return;
							}
						}
					}
				}
			}

			// can't load directly from git repo, try server project provider
			var portalProjectId = await _source.IsRemotePortalProject(log, cancel, entry.ProjectKey);
			// The portal is used only when its URL is valid and the project has a portal id.
			if (_portal.IsUrlValid && portalProjectId != null)
			{
				var path = await _source.GetRemotePortalFile(log, cancel, portalProjectId, entry.Commit, entry.Hash);
				if (path != null)
				{
					// Each path segment is escaped on its own so the separators between them stay
					// intact.
					var escapedParts = new List<string>();
					foreach (var cur in PathUtil.SplitPath(path))
					{
						escapedParts.Add(UrlUtil.EscapeUrl(cur));
					}
					path = UrlUtil.NormalizeUrl(PathUtil.Combine(escapedParts.ToArray()));
					string url;
					// With no commit the request carries no `ref` parameter; otherwise the entry's
					// commit is passed as `ref`.
					if (String.IsNullOrEmpty(entry.Commit))
					{
						url = $"/projects/{portalProjectId}/contents/{path}?autocrlf=true";
					}
					else
					{
						url = $"/projects/{portalProjectId}/contents/{path}?ref={entry.Commit}&autocrlf=true";
					}
					// A null stream falls through to the remote client fetch below.
					var readStream = await _portal.GetFile(log, cancel, "fetching file from portal", url, false);
					if (readStream != null)
					{
						using (readStream)
						{
							using (var writeStream = File.Open(syncPath, FileMode.Create, FileAccess.Write, FileShare.None))
							{
								using (var transferLog = log.OpenInfo("fetching file {0} for project {1} from portal server", entry.Path, entry.ProjectKey))
								{
									await readStream.CopyToAsync(writeStream, transferLog.SetProgress, cancel);
									return;
								}
							}
						}
					}
				}
			}

			// can't load directly from git repo or portal server, try shelling to client
			using (var transferLog = log.OpenInfo("fetching file {0} for project {1} from remote client", entry.Path, entry.ProjectKey))
			{
				// The request is the command string followed by the entry; the file then comes
				// back as a binary stream.
				await _netAgent.Send("fetch");
				await _netAgent.Send(entry);

				// receive binary stream
				using (var readStream = await _netAgent.RecieveStream(null))
				{
					using (var writeStream = File.Open(syncPath, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						await readStream.CopyToAsync(writeStream, transferLog.SetProgress, cancel);
					}
				}
			}
		}

		/// <summary>
		/// A file lands at `syncPath` plus its own file name, and that path is returned. For
		/// example, "Assets/Tex/a.png" with `syncPath` W gives W/a.png. A directory is rebuilt
		/// under `syncPath` itself, entry by entry, and `syncPath` is returned.
		/// </summary>
		async Task<string> SyncImmediate(PipelineLog log, CancellationToken cancel, string syncPath, PipelineProtocol.ContentEntry content)
		{
			log.Info("requesting content for {0} from client", content.Path);

			if (content.IsDirectory)
			{
				foreach (var entry in _source.GetAllEntriesUnderDirectory(content))
				{
					// Each entry's path relative to the directory being synced places it at the
					// same relative spot under `syncPath`.
					var relativePath = PathUtil.GetRelativePath(entry.Path, content.Path);
					var entryPath = Path.Combine(syncPath, relativePath);
					if (entry.IsDirectory)
					{
						Directory.CreateDirectory(entryPath);
					}
					else
					{
						await SyncFile(log, cancel, entryPath, entry);
					}
				}
				return syncPath;
			}
			else
			{
				var fileName = Path.GetFileName(content.Path);
				var fullPath = Path.Combine(syncPath, fileName);
				await SyncFile(log, cancel, fullPath, content);
				return fullPath;
			}
		}

		/// <summary>
		/// Logs only; the cached path is used as it is.
		/// </summary>
		Task ReuseExisting(PipelineLog log, string fullPath)
		{
			log.Info("reusing cached copy of content");
			return Task.CompletedTask;
		}

		/// <summary>
		/// Resolves the entry to a local cached copy, fetching it if needed, and opens that copy
		/// for reading; directories are rejected by the assert.
		/// </summary>
		public async Task<System.IO.Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			var entry = FindEntry(path, isDirectory);
			Assert.That(!entry.IsDirectory, "can't get stream for directory asset");
			var fullPath = await GetFullPath(log, cancel, entry);
			return PathUtil.OpenRead(fullPath);
		}
		public Task<System.IO.Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task<System.IO.Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task<System.IO.Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task CopyFile(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task MoveFile(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory, bool overwrite)
		{
			throw new NotSupportedException();
		}
		public Task DeleteFile(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task CopyMeta(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory)
		{
			throw new NotSupportedException();
		}
		public Task MoveMeta(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory, bool overwrite)
		{
			throw new NotSupportedException();
		}
		public Task DeleteMeta(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
		{
			throw new NotSupportedException();
		}
	}
}
