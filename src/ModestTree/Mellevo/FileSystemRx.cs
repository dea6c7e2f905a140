/*
 * Wraps a FileSystemHACK and exposes the same operations. Synchronous queries are passed straight
 * through, and each asynchronous operation is handed to AsyncProcessor.ToObservable so callers
 * receive an IObservableRx instead. Both dependencies come in through the constructor and are held
 * readonly, and the class keeps no other state. Most operations have one overload keyed by Guid
 * and one by project path, each forwarding to the matching file system overload.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo
{
    // Takes the raw async/await interface of FileSystem and turns it
    // into a modern UniRX interface
    public class FileSystemRx
    {
        /// <summary>
        /// Used only by the asynchronous members, to turn each file system result into an
        /// observable.
        /// </summary>
        readonly AsyncProcessor _asyncProcessor;
        readonly FileSystemHACK _fileSystem;

        /// <summary>
        /// Neither argument is checked for null here, so a missing dependency shows up only when a
        /// member that uses it is first called.
        /// </summary>
        public FileSystemRx(
            FileSystemHACK fileSystem,
            AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// The file system's enumerable is returned as-is, with no copy made here; the same holds
        /// for AllFiles and AllFolders.
        /// </summary>
        public IEnumerable<FileSystemEntry> AllEntries
        {
            get
            {
                return _fileSystem.AllEntries;
            }
        }

        public IEnumerable<FileSystemEntry> AllFiles
        {
            get
            {
                return _fileSystem.AllFiles;
            }
        }

        public IEnumerable<FileSystemEntry> AllFolders
        {
            get
            {
                return _fileSystem.AllFolders;
            }
        }

        /// <summary>
        /// The Guid and path overloads forward to the file system overloads of the same shape.
        /// </summary>
        public DateTime GetLastModifiedTimeUtc(Guid key)
        {
            return _fileSystem.GetLastModifiedTimeUtc(key);
        }

        public DateTime GetLastModifiedTimeUtc(string path)
        {
            return _fileSystem.GetLastModifiedTimeUtc(path);
        }

        public bool HasFile(Guid key)
        {
            return _fileSystem.HasFile(key);
        }

        public bool HasFile(string projectPath)
        {
            return _fileSystem.HasFile(projectPath);
        }

        /// <summary>
        /// The file system call is an argument, so it is evaluated when this method runs, before
        /// ToObservable receives it. Any work it starts synchronously therefore happens at this
        /// call, not at subscription. Every asynchronous member below follows this pattern.
        /// </summary>
        public IObservableRx<string> ReadTextAsync(string projectPath)
        {
            return _asyncProcessor.ToObservable(_fileSystem.ReadTextAsync(projectPath));
        }

        public IObservableRx<string> ReadTextAsync(Guid key)
        {
            return _asyncProcessor.ToObservable(_fileSystem.ReadTextAsync(key));
        }

        public IObservableRx<byte[]> ReadBinaryAsync(string projectPath)
        {
            return _asyncProcessor.ToObservable(_fileSystem.ReadBinaryAsync(projectPath));
        }

        public IObservableRx<byte[]> ReadBinaryAsync(Guid key)
        {
            return _asyncProcessor.ToObservable(_fileSystem.ReadBinaryAsync(key));
        }

        /// <summary>
        /// Folder creation and both write overloads emit the FileSystemEntry produced by the
        /// underlying call.
        /// </summary>
        public IObservableRx<FileSystemEntry> CreateFolderAsync(string projectPath)
        {
            return _asyncProcessor.ToObservable(_fileSystem.CreateFolderAsync(projectPath));
        }

        public IObservableRx<FileSystemEntry> WriteTextAsync(Guid key, string value)
        {
            return _asyncProcessor.ToObservable(_fileSystem.WriteTextAsync(key, value));
        }

        public IObservableRx<FileSystemEntry> WriteTextAsync(string projectPath, string value)
        {
            return _asyncProcessor.ToObservable(_fileSystem.WriteTextAsync(projectPath, value));
        }

        public IObservableRx<FileSystemEntry> WriteBinaryAsync(Guid key, byte[] value)
        {
            return _asyncProcessor.ToObservable(_fileSystem.WriteBinaryAsync(key, value));
        }

        public IObservableRx<FileSystemEntry> WriteBinaryAsync(string projectPath, byte[] value)
        {
            return _asyncProcessor.ToObservable(_fileSystem.WriteBinaryAsync(projectPath, value));
        }

        /// <summary>
        /// Emits Unit, which carries no value, so the observable serves only to signal completion
        /// or an error.
        /// </summary>
        public IObservableRx<Unit> ForceUpdateCacheAsync()
        {
            return _asyncProcessor.ToObservable(_fileSystem.ForceUpdateCacheAsync());
        }

        /// <summary>
        /// Passes false as the second argument. That option is fixed for every caller of this
        /// wrapper, and all four GetEntry and TryGetEntry overloads do the same.
        /// </summary>
        public FileSystemEntry GetEntry(Guid key)
        {
            return _fileSystem.GetEntry(key, false);
        }

        public FileSystemEntry GetEntry(string projectPath)
        {
            return _fileSystem.GetEntry(projectPath, false);
        }

        public FileSystemEntry TryGetEntry(Guid key)
        {
            return _fileSystem.TryGetEntry(key, false);
        }

        public FileSystemEntry TryGetEntry(string projectPath)
        {
            return _fileSystem.TryGetEntry(projectPath, false);
        }

        /// <summary>
        /// Emits Unit once the file system's WaitForCacheInitialize result completes.
        /// </summary>
        public IObservableRx<Unit> WaitForCacheInitialize()
        {
            return _asyncProcessor.ToObservable(_fileSystem.WaitForCacheInitialize());
        }

        public string GetProjectPath(Guid key)
        {
            return _fileSystem.GetProjectPath(key);
        }

        /// <summary>
        /// Moves the entry identified by key to newProjectPath.
        /// </summary>
        public IObservableRx<Unit> MoveAsync(Guid key, string newProjectPath)
        {
            return _asyncProcessor.ToObservable(_fileSystem.MoveAsync(key, newProjectPath));
        }

        public IObservableRx<Unit> MoveAsync(string existingProjectPath, string newProjectPath)
        {
            return _asyncProcessor.ToObservable(_fileSystem.MoveAsync(existingProjectPath, newProjectPath));
        }

        /// <summary>
        /// Deletion also emits Unit and carries no payload.
        /// </summary>
        public IObservableRx<Unit> DeleteAsync(string projectPath)
        {
            return _asyncProcessor.ToObservable(_fileSystem.DeleteAsync(projectPath));
        }

        public IObservableRx<Unit> DeleteAsync(Guid key)
        {
            return _asyncProcessor.ToObservable(_fileSystem.DeleteAsync(key));
        }
    }
}
