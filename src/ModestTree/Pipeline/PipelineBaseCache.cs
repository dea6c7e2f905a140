using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
	/// <summary>
	/// Disk cache of build results, one numbered folder per item, grouped by key. Each group
	/// carries its own lock and an optional build lock; _contentsLock guards only the group table.
	/// </summary>
	public abstract class PipelineBaseCache<TKey, TValue> where TValue : class
	{
		static readonly int _maxFilenameIndex = 9999999;
		/// <summary>
		/// Produces folder names like "mesh_0000042": the name is cut to 15 characters and the
		/// index is zero-padded to seven digits, so _maxFilenameIndex keeps it within that width.
		/// </summary>
		static readonly string _filenameFormat = "{0}_{1:0000000}";
		public class Group
		{
			public TKey CacheKey;
			/// <summary>
			/// Holds every finished item for one key; a key can have several folders at once.
			/// </summary>
			public List<Item> Items;//number of items should be small(<32) so we can use a list instead of hashset
			public System.Object ContentsLock;
			/// <summary>
			/// Non-null while someone holds the build lock for this key; waiters await its Task and
			/// it is completed on unlock.
			/// </summary>
			public TaskCompletionSource<System.Object> BuildLock;
		}
		public class Item
		{
			public TKey CacheKey;
			public string WorkingPath;//includes cache item file and any extra data
			public FileStream ItemFileStream;
			/// <summary>
			/// Used as the eviction cost and summed into _totalCacheSize, so it must stay the same
			/// between Add and RemoveSingle.
			/// </summary>
			public long TotalSize;//cost heuristic
			public TValue Value;
			public DateTime LastUse;
			public string GetItemPath()
			{
				return Path.Combine(WorkingPath, ".cache");
			}
			/// <summary>
			/// The file's last write time is the persisted last use; Load reads it back, so LastUse
			/// changes only if the touch succeeds.
			/// </summary>
			public void SetLastUse()
			{
				var now = DateTime.UtcNow;
				try
				{
					File.SetLastWriteTimeUtc(GetItemPath(), now);
					LastUse = now;
				}
				catch (Exception e)
				{
					Log.Error("PipelineBaseCache - Item - SetLastUse - failed to set last write time for " + GetItemPath() + " - " + e.Message);
				}
			}
		}
		public class ItemSerializer : SerializerSimple<Item>
		{
			public override void SerializeContents(Item value, ISerializationWriter writer)
			{
				writer.Write<TKey>("Key", value.CacheKey);
				writer.Write<TValue>("Value", value.Value);
				writer.Write<long>("TotalSize", value.TotalSize);
			}
			public override void DeserializeContents(Item value, int version, ISerializationReader reader)
			{
				value.CacheKey = reader.Read<TKey>("Key", false);
				value.Value = reader.Read<TValue>("Value", false);
				value.TotalSize = reader.Read<long>("TotalSize", false);
			}
		}
		protected readonly string _cacheName;
		protected readonly MetaUtil _metaUtil;
		protected readonly string _workingDirectory;
		protected readonly SortedList<TKey, Group> _groups = new SortedList<TKey, Group>();
		protected readonly System.Object _contentsLock = new object();
		private long _totalCacheSize;
		private int _totalProductionCount;
		public PipelineBaseCache(string cacheName, string workingDirectory, MetaUtil metaUtil)
		{
			_cacheName = cacheName;
			_workingDirectory = workingDirectory;
			_metaUtil = metaUtil;
		}
		/// <summary>
		/// Does not take any lock, so it must not run while other threads use the cache.
		/// </summary>
		public virtual void Clear()
		{
			_groups.Clear();
			_totalCacheSize = 0;
			_totalProductionCount = 0;
		}
		protected virtual void Add(Item item)
		{
			// Counters are updated before the item is visible in its group, so for a moment they
			// can include an item that no reader can see yet.
			Interlocked.Add(ref _totalProductionCount, 1);
			Interlocked.Add(ref _totalCacheSize, item.TotalSize);
			// The table stays locked until the item is in, so RemoveSingle cannot drop its group
			// in between.
			lock (_contentsLock)
			{
				var group = GetGroup(item.CacheKey, true);
				lock (group.ContentsLock)
				{
					group.Items.Add(item);
				}
			}
		}
		public virtual void Load(bool removeInvalid)
		{
			// Creates the root folder on the first run so the enumeration below does not throw.
			_ = Directory.CreateDirectory(_workingDirectory);
			Clear();
			foreach (var path in Directory.GetDirectories(_workingDirectory))
			{
				Item item = null;
				try
				{
					var itemPath = Path.Combine(path, ".cache");
					var json = PathUtil.ReadAllText(itemPath);
					item = _metaUtil.DeserializeFromXml<Item>(json, _workingDirectory);
					item.WorkingPath = path;
					item.LastUse = File.GetLastWriteTimeUtc(itemPath);
					// An entry that parses but fails validation is deleted only when removeInvalid
					// is set; otherwise it stays on disk and is not loaded.
					if (Validate(item))
					{
						Add(item);
					}
					else if (removeInvalid)
					{
						PipelineUtil.Clean(path, true);
					}
				}
				catch (Exception)
				{
					Log.Error(string.Format("PipelineBaseCache - Load - failed to load cache entry at {0}. Does file exist? {1}", path, File.Exists(Path.Combine(path, ".cache"))));
					// A null item means the failure happened before or during deserialization,
					// which may be a passing read error, so the folder is kept rather than wiped.
					if (item == null || Validate(item))
					{
						Log.Error("PipelineBaseCache - Load - probable read error. Skip this path for now but don't clean it out yet.");
					}
					else if (removeInvalid)
					{
						PipelineUtil.Clean(path, true);
					}
				}
			}
			Log.Info("Loaded {0} cache: found {1:N0} items totaling {2:N0} bytes", _cacheName, _totalProductionCount, _totalCacheSize);
		}
		protected virtual bool Validate(Item item)
		{
			return item != null;
		}
		/// <summary>
		/// Non-blocking version of Lock: returns false at once if another caller already holds the
		/// build lock for this key.
		/// </summary>
		public bool TryLock(TKey assetKey)
		{
			// As in Add, the table stays locked so the group taken is the one RemoveSingle sees.
			lock (_contentsLock)
			{
				var group = GetGroup(assetKey, true);
				lock (group.ContentsLock)
				{
					if (group.BuildLock == null)
					{
						group.BuildLock = new TaskCompletionSource<object>();
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Re-checks in a loop after each wait because several waiters wake together and only one
		/// of them gets the new lock.
		/// </summary>
		public async Task Lock(TKey assetKey)
		{
			while (true)
			{
				TaskCompletionSource<object> buildLock;
				// As in Add, the table stays locked so the group taken is the one RemoveSingle sees.
				lock (_contentsLock)
				{
					var group = GetGroup(assetKey, true);
					lock (group.ContentsLock)
					{
						if (group.BuildLock == null)
						{
							group.BuildLock = new TaskCompletionSource<object>();
							break;
						}
						// Taken inside the lock: an unlock may clear the field as soon as it is released.
						buildLock = group.BuildLock;
					}
				}
				await buildLock.Task;
			}
		}
		/// <summary>
		/// Clears the field inside the lock but completes the task outside it, so waiters that
		/// resume inline cannot deadlock on ContentsLock.
		/// </summary>
		public void UnlockProduction(TKey assetKey)
		{
			var group = GetGroup(assetKey, false);
			Assert.That(group != null, "invalid asset key");
			TaskCompletionSource<object> unlockTCS;
			lock (group.ContentsLock)
			{
				Assert.That(group.BuildLock != null, "asset key is not locked for building");
				unlockTCS = group.BuildLock;
				group.BuildLock = null;
			}
			unlockTCS.SetResult(null);
		}
		public virtual Item Start(TKey key, string name)
		{
			//create a folder that will be the one and only production working directory
			var pi = new Item()
			{
				CacheKey = key,
				WorkingPath = null,
				ItemFileStream = null
			};
			string finalPath = null;
			string potentialFinalItemPath = null;
			FileStream itemFileStream = null;
			// Keeps the folder name short; only the numeric suffix tells entries with the same
			// prefix apart.
			if (name.Length > 15)
			{
				name = name.Substring(0, 15);
			}
			for (var i = 0; i < _maxFilenameIndex; i++)
			{
				var sanitized_name = string.Format(_filenameFormat, name, i);
				finalPath = Path.Combine(_workingDirectory, sanitized_name);
				potentialFinalItemPath = Path.Combine(finalPath, ".cache");
				// Checking first skips slots that are clearly taken. CreateNew below is what
				// actually claims the slot, because a directory that already exists does not make
				// CreateDirectory fail.
				if (!Directory.Exists(finalPath) && !File.Exists(potentialFinalItemPath))
				{
					try
					{
						_ = Directory.CreateDirectory(finalPath);
						itemFileStream = new FileStream(potentialFinalItemPath,
						FileMode.CreateNew);
					}
					catch (Exception)//collision: another thread has already taken this path on the OS level
					{
						Log.Info("PipelineCache - Start - failed to create production cache entry for " + name + " at " + finalPath + " - retrying");
						continue;//try again
					}
					// Leaves the loop holding an open stream, which reserves the slot until
					// EndBuild or EndEvaluate disposes it.
					break;
				}
			}
			// Fails if all 9,999,999 suffixes are taken or could not be created.
			Assert.That(File.Exists(potentialFinalItemPath), "failed to create production cache entry");
			Assert.That(itemFileStream != null, "failed to create production cache entry");
			pi.WorkingPath = finalPath;
			pi.ItemFileStream = itemFileStream;
			return pi;
		}
		/// <summary>
		/// The item was never added, so the counters stay as they are.
		/// </summary>
		public virtual void Abort(Item item)
		{
			Assert.That(item.Value == null, "production already set");
			// The stream Start opened is closed, as EndBuild does, before its folder is cleaned.
			item.ItemFileStream?.Dispose();
			item.ItemFileStream = null;
			PipelineUtil.CleanDirectory(item.WorkingPath, false);
		}
		public virtual void EndBuild(Item item, TValue value, long totalSize)
		{
			Assert.That(item.Value == null, "production already set");
			Assert.That(item.ItemFileStream != null, "production already set");
			item.Value = value;
			item.TotalSize = totalSize;
			try
			{
				//do not flush it to disk until it's fully built
				var serializer = _metaUtil.SerializeToXml("Production", item, _workingDirectory);
				serializer.Save(item.ItemFileStream);
				item.ItemFileStream.Flush();
			}
			finally
			{
				item.ItemFileStream.Dispose();
				item.ItemFileStream = null;
			}
			// Uses the file timestamp instead of the clock so LastUse here matches what a later
			// Load reads.
			item.LastUse = File.GetLastWriteTimeUtc(item.GetItemPath());
			Add(item);
		}
		/// <summary>
		/// Gives the item its value without writing it to disk or adding it, so a later Load sees
		/// only an empty .cache file unless doCleanup removed the folder.
		/// </summary>
		public virtual void EndEvaluate(Item item, TValue value, long totalSize, bool doCleanup = false)
		{
			Assert.That(item.Value == null, "production already set");
			Assert.That(item.ItemFileStream != null, "production already set");
			item.Value = value;
			item.TotalSize = totalSize;
			try
			{
				//don't care if it's interrupted in between building and writing to disk because it won't be serialized really
			}
			finally
			{
				item.ItemFileStream.Dispose();
				item.ItemFileStream = null;
				if (doCleanup)
				{
					PipelineUtil.CleanDirectory(item.WorkingPath, true);
				}
			}
			item.LastUse = DateTime.UtcNow;
			//we don't put these in the cache for now
		}
		/// <summary>
		/// This can be called by the cleanup phase in one thread or by HotRebuild in the main thread,
		/// so we need to lock.
		/// </summary>
		public void EvaluateCutoffs(List<Item> list, Predicate<Item> filterCallback, long sizeCutoff)
		{
			var removed = 0;
			long removedSize = 0;
			var sorted = new List<Item>();
			EvaluateList(sorted, filterCallback);
			// Sorts by last use descending, and the loop walks from the end, so removal starts with
			// the least recently used items. It stops once the total is at or below sizeCutoff.
			sorted.Sort((Item lhs, Item rhs) => { return DateTime.Compare(rhs.LastUse, lhs.LastUse); });
			for (var i = sorted.Count - 1; i >= 0 && _totalCacheSize > sizeCutoff; i--)
			{
				var len = sorted[i];
				// Can fail if the item's key was locked for building after the snapshot was taken;
				// such items are skipped.
				if (RemoveSingle(len))
				{
					removed++;
					removedSize += len.TotalSize;
					list.Add(len);
				}
			}
		}
		/// <summary>
		/// This can be called by the cleanup phase in one thread or by HotRebuild in the main thread,
		/// so we need to lock.
		/// </summary>
		public virtual void EvaluateList(List<Item> list, Predicate<Item> filterCallback)
		{
			lock (_contentsLock)
			{
				//go backwards so we can rewind through groups instead of having to restart
				for (var i = _groups.Count - 1; i >= 0; i--)
				{
					_ = _groups.Keys[i];
					var group = _groups.Values[i];
					lock (group.ContentsLock)
					{
						// Groups that are being built are skipped, so their items are never
						// offered for eviction.
						if (group.BuildLock != null)
						{
							continue;
						}
						for (var j = group.Items.Count - 1; j >= 0; j--)
						{
							var item = group.Items[j];
							if (filterCallback(item))
							{
								list.Add(item);
							}
						}
					}
				}
			}
		}
		public virtual bool RemoveSingle(Item item)
		{
			var key = item.CacheKey;
			var group = GetGroup(key);
			var removed = false;
			if (group != null)
			{
				// Lock order is _contentsLock, then group, as in EvaluateList.
				lock (_contentsLock)
				lock (group.ContentsLock)
				{
					if (group.BuildLock == null)
					{
						if (group.Items.Remove(item))
						{
							Interlocked.Add(ref _totalProductionCount, -1);
							Interlocked.Add(ref _totalCacheSize, -item.TotalSize);
							removed = true;
							if (group.Items.Count == 0)
							{
								_ = _groups.Remove(key);
							}
						}
					}
				}
			}
			return removed;
		}
		/// <summary>
		/// The log counts every item in the list, including ones RemoveSingle refused.
		/// </summary>
		public virtual void RemoveList(List<Item> list)
		{
			var removed = 0;
			long removedSize = 0;
			foreach (var item in list)
			{
				removed++;
				removedSize += item.TotalSize;
				_ = RemoveSingle(item);
			}
			Log.Info("Cleaned production cache: Removed {0} items totaling {1:N0} bytes, {2} items totaling {3:N0} bytes remaining", removed, removedSize, _totalProductionCount, _totalCacheSize);
		}
		/// <summary>
		/// Lookup and insert happen under one lock, so two callers can never create separate groups
		/// for the same key.
		/// </summary>
		protected Group GetGroup(TKey assetKey, bool createMissing = false)
		{
			Group group = null;
			lock (_contentsLock)
			{
				if (!_groups.TryGetValue(assetKey, out group) && createMissing)
				{
					group = new Group()
					{
						CacheKey = assetKey,
						ContentsLock = new System.Object(),
						Items = new List<Item>()
					};
					_groups.Add(assetKey, group);
				}
			}
			return group;
		}
	}
}
