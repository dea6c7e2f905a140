/*
 * Implements IFileIo with no storage behind it. It reports itself read-only, GetUrl returns an
 * empty string, and every enumerator method ends without yielding a value, so callers that pull
 * from these enumerators see no elements. It keeps no state, so its calls may come in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MockFileIo : IFileIo
    {
        /// <summary>
        /// Always true, which matches WriteAsync, MoveAsync, DeleteAsync and CreateFolder changing
        /// nothing.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

		/// <summary>
		/// The parameterless constructor lets Zenject build the mock without any bound
		/// dependencies.
		/// </summary>
		[Inject]
        public MockFileIo()
        {
        }

        public IEnumerator<string> GetUrlAsync(FileSystemEntry entry)
        {
            yield break;
        }

        public IEnumerator<DateTime?> GetLastModifiedTime(Guid assetKey)
        {
			yield break;
        }

        /// <summary>
        /// Yields no array at all rather than an empty one, so a caller must handle MoveNext
        /// returning false on the first call.
        /// </summary>
        public IEnumerator<FileSystemEntry[]> FindAllEntriesAsync()
        {
            yield break;
        }

        public IEnumerator<AssetBundle> ReadAssetBundleAsync(FileSystemEntry file)
        {
			yield break;
        }

        public IEnumerator<WWW> ReadAssetAsync(FileSystemEntry file)
        {
			yield break;
        }

        public IEnumerator<byte[]> ReadAsync(FileSystemEntry file)
        {
			yield break;
        }

        public IEnumerator<string> ReadTextAsync(FileSystemEntry entry)
        {
			yield break;
        }

        /// <summary>
        /// Discards value and meta and yields no entry, so nothing written here can be read back.
        /// </summary>
        public IEnumerator<FileSystemEntry> WriteAsync(FileSystemEntry file, byte[] value, byte[] meta = null)
        {
			yield break;
        }

        public IEnumerator<FileSystemEntry> MoveAsync(FileSystemEntry file, string projectPath)
		{
			yield break;
        }

        public IEnumerator DeleteAsync(FileSystemEntry file)
        {
			yield break;
        }
        public IEnumerator<FileSystemEntry> CreateFolder(string projectPath)
        {
			yield break;
		}

        public IEnumerator<WWW> BuildAssetAsync(Guid entry)
        {
			yield break;
        }

        public IEnumerator<byte[]> BuildBytesAsync(Guid entry)
        {
			yield break;
        }

        public IEnumerator<T> BuildObjectAsync<T>(Guid entry, params object[] args)
        {
			yield break;
        }

        /// <summary>
        /// Returns an empty URL instead of a path, since nothing is stored.
        /// </summary>
        public string GetUrl(FileSystemEntry entry)
        {
			return "";
		}

        /// <summary>
        /// Both FindEntry overloads yield nothing, whatever key or path they are given.
        /// </summary>
        public IEnumerator<FileSystemEntry> FindEntry(Guid key)
        {
            yield break;
        }

        public IEnumerator<FileSystemEntry> FindEntry(string projectPath)
        {
            yield break;
        }

    }
}
