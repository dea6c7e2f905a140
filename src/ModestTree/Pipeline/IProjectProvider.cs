/*
 * Declares a disposable provider that logs in, lists projects and commits, and loads file systems
 * keyed by project Guid and commit, plus the enums naming provider sources and target platforms.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using ModestTree.Util;

namespace ModestTree.Pipeline {
    public interface IProjectProvider : IDisposable
    {
        ProjectProviderLogin CurrentUser { get; }
        IReadOnlyList<IFileSystemProvider> LoadedFileSystems { get; }

        /// <summary>
        /// SetCurrentUser is synchronous and takes a token directly, while Login is asynchronous
        /// and reports success as a bool.
        /// </summary>
        void SetCurrentUser(string username, string loginToken);
        
        Task<bool> Login(PipelineLog log, CancellationToken cancel,
            string username, string password);
        Task<ProjectProviderInfo[]> GetProjects(PipelineLog log, CancellationToken cancel);
        Task<ProjectProviderInfo[]> GetCommits(PipelineLog log, CancellationToken cancel,
            Guid key);
        Task<IFileSystemProvider> GetFileSystem(PipelineLog log, CancellationToken cancel,
            Guid key, string commit);    
        Task UpdateFileSystem(PipelineLog log, CancellationToken cancel,
            Guid key, string commit, bool forceReload);
        Task UpdateAllFileSystems(PipelineLog log, CancellationToken cancel, bool forceReload);
        Task<string> GetSyncPath(PipelineLog log, CancellationToken cancel, Guid key);

        /// <summary>
        /// Unloading is synchronous even though it still takes a log and a cancellation token.
        /// </summary>
        void UnloadFileSystem(PipelineLog log, CancellationToken cancel,
            Guid key, string commit);
    }
    
    public enum ProjectProviderSource {
        Local,
        PortalReadOnly,
        PortalSparse,
        GitReadOnly,
        RemoteClient,
        Generated,
    }

    /// <summary>
    /// Flags values combine bitwise, and no member uses 0x20. All is therefore 0x5F, and Pc | WebGl
    /// is 0x05.
    /// </summary>
    [Flags]
    public enum PipelinePlatforms {
        None = 0,
        Pc = 0x01,
        Android = 0x02,
        WebGl = 0x04,
        Ios = 0x08,
        Wsa = 0x10,
        OculusQuest = 0x40,
        All = Pc | Android | WebGl | Ios | Wsa | OculusQuest,
    }
}
