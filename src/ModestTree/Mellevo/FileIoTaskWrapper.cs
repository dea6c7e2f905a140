/*
 * Abstract base for file stores: subclasses supply Task-returning Impl members, and each public
 * method wraps one of them in an IEnumerator that the caller advances step by step. The wrapper
 * only polls the task's IsCompleted on each step, so nothing here blocks, and no state is shared
 * between routines. IsReadOnly and GetUrl are plain abstract members that are not wrapped.
 * Initialize is an empty hook for Zenject, and nothing in this class depends on it being called
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Adapts Task-based file stores to IEnumerator routines. Each method starts the task, yields
    /// null once per step until it completes, then yields its result as the final value.
    /// </summary>
    public abstract class FileIoTaskWrapper : IFileIo, IInitializable
    {
        /// <summary>
        /// No wrapper method checks this flag, so write, move and delete calls reach their Impl
        /// members whatever it returns.
        /// </summary>
        public abstract bool IsReadOnly { get; }

        /// <summary>
        /// Synchronous, alongside the Task-based GetUrlImpl; this class does not connect the two.
        /// </summary>
        public abstract string GetUrl(FileSystemEntry entry);

        protected abstract Task<FileSystemEntry[]> FindAllEntriesImpl();

        protected abstract Task<FileSystemEntry> FindEntryImpl(Guid assetKey);

        /// <summary>
        /// Overloaded by argument type: a Guid key selects the other overload, a project path
        /// selects this one.
        /// </summary>
        protected abstract Task<FileSystemEntry> FindEntryImpl(string projectPath);

        protected abstract Task<AssetBundle> ReadAssetBundleImpl(FileSystemEntry entry);

        protected abstract Task<WWW> ReadAssetImpl(FileSystemEntry entry);

        protected abstract Task<byte[]> ReadImpl(FileSystemEntry entry);

        protected abstract Task<string> ReadTextImpl(FileSystemEntry entry);

        protected abstract Task<string> GetUrlImpl(FileSystemEntry entry);

        protected abstract Task<DateTime?> GetLastModifiedTimeImpl(Guid assetKey);

        /// <summary>
        /// WriteAsync passes its own meta argument straight through, so this gets null when the
        /// caller omits it.
        /// </summary>
        protected abstract Task<FileSystemEntry> WriteImpl(FileSystemEntry entry, byte[] value, byte[] meta = null);

        protected abstract Task<FileSystemEntry> MoveImpl(FileSystemEntry entry, string projectPath);

        protected abstract Task DeleteImpl(FileSystemEntry entry);

        protected abstract Task<FileSystemEntry> CreateFolderImpl(string projectPath);

        /// <summary>
        /// Empty by default; subclasses override it to set up through Zenject's IInitializable.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// The task starts when the routine first advances, not when this method is called, because
        /// iterator bodies run lazily.
        /// </summary>
        public IEnumerator<FileSystemEntry[]> FindAllEntriesAsync()
        {
            var task = FindAllEntriesImpl();

            // IsCompleted is true for success, failure and cancellation alike, so each outcome
            // ends the wait. A task already done at the first step skips the loop, and the
            // routine's only value is the result. One that finishes after two polls yields null,
            // null, then the result.
            while (!task.IsCompleted)
            {
                yield return null;
            }

            // Task.Result rethrows a failed task's exception wrapped in an AggregateException, in
            // the step that finishes the routine.
            yield return task.Result;
        }

        public IEnumerator<FileSystemEntry> FindEntry(Guid key)
        {
            var task = FindEntryImpl(key);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            // A null result looks the same in Current as a waiting step, so callers can tell a
            // missing entry only from the step after which MoveNext returns false.
            yield return task.Result;
        }

        public IEnumerator<FileSystemEntry> FindEntry(string projectPath)
        {
            var task = FindEntryImpl(projectPath);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        public IEnumerator<UnityEngine.AssetBundle> ReadAssetBundleAsync(FileSystemEntry entry)
        {
            var task = ReadAssetBundleImpl(entry);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        public IEnumerator<UnityEngine.WWW> ReadAssetAsync(FileSystemEntry entry)
        {
            var task = ReadAssetImpl(entry);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        public IEnumerator<byte[]> ReadAsync(FileSystemEntry entry)
        {
            var task = ReadImpl(entry);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        public IEnumerator<string> ReadTextAsync(FileSystemEntry entry)
        {
            var task = ReadTextImpl(entry);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        public IEnumerator<string> GetUrlAsync(FileSystemEntry entry)
        {
            var task = GetUrlImpl(entry);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        /// <summary>
        /// The nullable result is passed through unchanged, so a null time and a waiting step also
        /// look alike in Current.
        /// </summary>
        public IEnumerator<DateTime?> GetLastModifiedTime(Guid assetKey)
        {
            var task = GetLastModifiedTimeImpl(assetKey);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        public IEnumerator<FileSystemEntry> WriteAsync(FileSystemEntry entry, byte[] value, byte[] meta = null)
        {
            var task = WriteImpl(entry, value, meta);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        /// <summary>
        /// FileSystemEntry fields are readonly, so the moved entry can reach the caller only as the
        /// final yielded value.
        /// </summary>
        public IEnumerator<FileSystemEntry> MoveAsync(FileSystemEntry entry, string projectPath)
        {
            var task = MoveImpl(entry, projectPath);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }

        /// <summary>
        /// Yields nothing when done; Wait rethrows a failed delete's exception wrapped in an
        /// AggregateException.
        /// </summary>
        public IEnumerator DeleteAsync(FileSystemEntry entry)
        {
            var task = DeleteImpl(entry);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            // The task has already completed at this point, so Wait does not block the step that
            // runs it.
            task.Wait();
        }

        public IEnumerator<FileSystemEntry> CreateFolder(string projectPath)
        {
            var task = CreateFolderImpl(projectPath);

            while (!task.IsCompleted)
            {
                yield return null;
            }

            yield return task.Result;
        }
    }
}
