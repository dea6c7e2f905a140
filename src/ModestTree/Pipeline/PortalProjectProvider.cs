/*
 * Resolves project listings, commit histories and file system providers from three sources: an
 * optional root project on disk, a local portal service, and a remote portal reached over HTTP,
 * possibly through a proxy. GetProjects and GetCommits merge every source's answers into one list
 * keyed by project key and commit through FindInfo, so later sources fill in or overwrite fields
 * of earlier entries. GetFileSystem reuses a cached provider or calls LoadFileSystem, which
 * resolves a project path and then tries each configured source in order. Cached providers stay
 * until UnloadFileSystem disposes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using ModestTree.Util;
using ModestTree;
using Assert = ModestTree.Assert;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// LoadFileSystem and TryCreateFileSystem are virtual, so a subclass can change how paths are
    /// resolved or which providers are built. The lookup and caching in GetFileSystem stay the same
    /// either way.
    /// </summary>
    public class PortalProjectProvider : IProjectProvider, IDisposable
    {
        /// <summary>
        /// The two clients and the initial login read these fields once, at construction. Root
        /// project, temp path and source order are read again on every call, so changing a field
        /// later affects only those.
        /// </summary>
        public class Settings
        {
            // Root Project in this case refers to the project that we're building locally, which is
            // independent of any of the projects that live in source control.
            // The root project will usually be queried first to determine which git repo we need to load the
            // XML project files from
            public Guid? RootProjectKey;
            /// <summary>
            /// When this is non-empty, the root project is listed in GetProjects under its folder
            /// name. GetSyncPath returns it directly for a matching key, and LoadFileSystem uses it
            /// as the project path.
            /// </summary>
            public string RootProjectPath;
            public string RootProjectCommit;

            /// <summary>
            /// Read only when building a PortalSparseFileSystemProvider.
            /// </summary>
            public string TempPath;

            /// <summary>
            /// Base URL of the local client. GetLocalUsername, GetLocalAuthToken and
            /// GetLocalServerAddress check it is valid, but then request fixed URIs of their own.
            /// </summary>
            public string LocalPortalUrl;
            /// <summary>
            /// Only the remote client receives the proxy settings below.
            /// </summary>
            public string RemotePortalUrl;
            public string PortalUsername;
            /// <summary>
            /// Starts out as the token of both clients and of CurrentUser. SetCurrentUser replaces
            /// it in all three places.
            /// </summary>
            public string PortalAuthToken;

            public string ProxyUrl;
            public string ProxyUsername;
            public string ProxyPassword;
            public string ProxyDomain;

            /// <summary>
            /// Forwarded unchanged to both clients.
            /// </summary>
            public TimeSpan? DebugNetworkDelay;

            /// <summary>
            /// Order matters: LoadFileSystem tries the sources in this order and keeps the first
            /// one that yields a provider. A null array makes the foreach in LoadFileSystem throw.
            /// </summary>
            public ProjectProviderSource[] ProjectSources;
        }

        protected readonly Settings _settings;
        protected readonly PortalCommunicationClient _localPortal;
        protected readonly PortalCommunicationClient _remotePortal;
        /// <summary>
        /// Cache matched on ProjectKey plus Commit. Entries are added only by LoadFileSystem and
        /// removed only by UnloadFileSystem, so loading through GetFileSystem gives one provider
        /// per key and commit.
        /// </summary>
        protected readonly List<IFileSystemProvider> _loadedFileSystems = new List<IFileSystemProvider>();

        protected readonly AssetSyncCache _assetSyncCache;
        protected readonly AssetHashCache _assetHashCache;
        protected readonly IContentHashProvider _contentHashProvider;
        protected readonly PipelinePromptUtil _pipelinePromptUtil;

        /// <summary>
        /// SetCurrentUser replaces this object and never mutates it, so a reference a caller
        /// already holds keeps the old name and token.
        /// </summary>
        ProjectProviderLogin _currentUser;

        public PortalProjectProvider(
            AssetSyncCache assetSyncCache,
            AssetHashCache assetHashCache,
            IContentHashProvider contentHashProvider,
            PipelinePromptUtil pipelinePromptUtil,
            Settings settings)
        {
            // The local client gets no proxy settings, unlike the remote one.
            _localPortal = new PortalCommunicationClient
            {
                BaseUrl = settings.LocalPortalUrl,
                AuthToken = settings.PortalAuthToken,
                DebugNetworkDelay = settings.DebugNetworkDelay,
            };

            _remotePortal = new PortalCommunicationClient
            {
                BaseUrl = settings.RemotePortalUrl,
                AuthToken = settings.PortalAuthToken,
                ProxyUrl = settings.ProxyUrl,
                ProxyUsername = settings.ProxyUsername,
                ProxyPassword = settings.ProxyPassword,
                ProxyDomain = settings.ProxyDomain,
                DebugNetworkDelay = settings.DebugNetworkDelay,
            };

            // The initial login comes straight from settings and is not checked against either
            // portal.
            _currentUser = new ProjectProviderLogin
            {
                Name = settings.PortalUsername,
                AuthToken = settings.PortalAuthToken,
            };

            _assetSyncCache = assetSyncCache;
            _assetHashCache = assetHashCache;

            _contentHashProvider = contentHashProvider;
            _pipelinePromptUtil = pipelinePromptUtil;

            _settings = settings;
        }

        /// <summary>
        /// Disposes only the two clients. Providers in _loadedFileSystems are not disposed here;
        /// callers release them through UnloadFileSystem.
        /// </summary>
        public virtual void Dispose()
        {
            _localPortal.Dispose();
            _remotePortal.Dispose();
        }
        
        public ProjectProviderLogin CurrentUser
        {
            get { return _currentUser; }
        }

        /// <summary>
        /// Reads and writes the client's BaseUrl directly. Later calls use the new value, while
        /// Settings.LocalPortalUrl keeps the old one.
        /// </summary>
        public string LocalUrl
        {
            get { return _localPortal.BaseUrl; }
            set { _localPortal.BaseUrl = value; }
        }

        public string RemoteUrl
        {
            get { return _remotePortal.BaseUrl; }
            set { _remotePortal.BaseUrl = value; }
        }

        /// <summary>
        /// Exposes the live list, so a caller holding it sees providers added or removed
        /// afterwards.
        /// </summary>
        public IReadOnlyList<IFileSystemProvider> LoadedFileSystems
        {
            get { return _loadedFileSystems; }
        }

        /// <summary>
        /// Both clients get the same token, so a login against the remote portal also authorizes
        /// later local portal calls. The user name is only stored here, never sent.
        /// </summary>
        public void SetCurrentUser(string username, string loginToken)
        {
            _localPortal.AuthToken = loginToken;
            _remotePortal.AuthToken = loginToken;

            _currentUser = new ProjectProviderLogin
            {
                Name = username,
                AuthToken = loginToken,
            };
        }

        /// <summary>
        /// Posts a password grant to the remote portal's auth/token endpoint and, on success,
        /// installs the returned access_token through SetCurrentUser. Any exception from the
        /// request, including cancellation, is logged and turned into false, leaving the previous
        /// user and tokens in place.
        /// </summary>
        public async Task<bool> Login(PipelineLog log, CancellationToken cancel, string username, string password)
        {
            var credentials = new PortalCommunicationClient.LoginCredentials
            {
                username = username,
                password = password,
                grant_type = "password",
            };

            try
            {
                var response = await _remotePortal.Post<PortalCommunicationClient.LoginResponse, PortalCommunicationClient.LoginCredentials>(log, cancel, "login", "auth/token", credentials, true);
                log.Info("logged in as {0}", username);
                SetCurrentUser(username, response.access_token);
                return true;
            }
            catch (Exception err)
            {
                log.Error(err.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the local client's URL is not valid or anything throws. The status
        /// code is not checked: whatever body comes back is deserialized, and an unreadable result
        /// ends in the empty catch and a null return.
        /// </summary>
        public async Task<string> GetLocalUsername()
        {
            if (!_localPortal.IsUrlValid)
            {
                return null;
            }

            try
            {
                var uri = new Uri(@"http://127.0.0.1:8212/users/current");
                Log.Info("Fetching local portal auth username from \"{0}\"", uri);
                // No cancellation token is passed here, so the request ends only by completing,
                // failing or hitting the client's own timeout.
                using (var request = await _localPortal.GetClient().GetAsync(uri))
                {
                    var jsonResponse = await request.Content.ReadAsStringAsync();
                    var item = JsonSerializerHelper.Deserialize<PortalCommunicationClient.User>(jsonResponse);
                    return item.username;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the raw response body as the token, untrimmed and unparsed, even when the status
        /// is an error. It returns null only for an invalid URL or a thrown exception.
        /// </summary>
        public async Task<string> GetLocalAuthToken()
        {
            if (!_localPortal.IsUrlValid)
            {
                return null;
            }

            try
            {
                var uri = new Uri(@"http://127.0.0.1:8212/project/gettoken");
                Log.Info("Fetching local portal auth token from \"{0}\"", uri);
                using (var request = await _localPortal.GetClient().GetAsync(uri))
                {
                    return await request.Content.ReadAsStringAsync();
                }
            }
            catch
            {
            }
            return null;
        }

        // This gives you back the current server that UEPipeline is logged into.  
        // This can be useful because the Local "Sync Project" will use the remote server.
        // Sometimes we need to ensure that this value doesn't change between client builds.
        public async Task<string> GetLocalServerAddress()
        {
            if (!_localPortal.IsUrlValid)
            {
                return null;
            }

            try
            {
                var uri = new Uri(@"http://127.0.0.1:8212/setting/server");
                Log.Info("Fetching local portal server address from \"{0}\"", uri);
                using (var request = await _localPortal.GetClient().GetAsync(uri))
                {
                    return await request.Content.ReadAsStringAsync();
                }
            }
            catch
            {
            }
            return null;
        }

        // Requests a list of projects from any valid source
        public async Task<ProjectProviderInfo[]> GetProjects(
            PipelineLog log, CancellationToken cancel)
        {
            // Sources are merged in a fixed order: root path, then local portal, then remote
            // portal. Root and local entries use a null commit and can merge with each other.
            // Remote entries carry headCommit, so they form separate entries unless headCommit is
            // null.
            var results = new List<ProjectProviderInfo>();

            // Root project is always a path
            if (!string.IsNullOrEmpty(_settings.RootProjectPath))
            {
                // With no key configured, the root project is listed under Guid.Empty.
                var projectKey = _settings.RootProjectKey ?? Guid.Empty;
                PopulateProjectsForPath(results, log, projectKey, _settings.RootProjectPath);
            }

            if (_localPortal.IsUrlValid)
            {
                try
                {
                    // Errors are logged rather than rethrown, so one unreachable portal does not
                    // hide the other sources' results.
                    await PopulateProjectsForLocal(results, log, cancel);
                }
                catch (Exception err)
                {
                    log.Error(err.Message);
                }
            }

            if (_remotePortal.IsUrlValid)
            {
                try
                {
                    await PopulateProjectsForRemote(results, log, cancel);
                }
                catch (Exception err)
                {
                    log.Error(err.Message);
                }
            }

            return results.ToArray();
        }

        // returns an empty array if not found
        public async Task<ProjectProviderInfo[]> GetCommits(
            PipelineLog log, CancellationToken cancel,
            Guid key)
        {
            // Local and remote commits both use commit.Id as Sha1. The same commit reported by
            // both portals therefore becomes one entry: local sets its fields first, then remote
            // overwrites Author, Message and Date and adds Name. With no portal answers the result
            // is an empty array.
            var results = new List<ProjectProviderInfo>();

            // Root project is always a path
            var projectKey = _settings.RootProjectKey ?? Guid.Empty;
            // The path step runs only when the requested key equals the root key; an unset
            // RootProjectKey makes Guid.Empty the root key. PopulateCommitsForPath adds nothing
            // even then.
            if (!string.IsNullOrEmpty(_settings.RootProjectPath) && key == projectKey)
            {
                PopulateCommitsForPath(results, log, projectKey, _settings.RootProjectPath);
            }

            if (_localPortal.IsUrlValid)
            {
                try
                {
                    await PopulateCommitsForLocal(results, log, cancel, key);
                }
                catch (Exception err)
                {
                    log.Error(err.Message);
                }
            }
            if (_remotePortal.IsUrlValid)
            {
                try
                {
                    await PopulateCommitsForRemote(results, log, cancel, key);
                }
                catch (Exception err)
                {
                    log.Error(err.Message);
                }
            }

            return results.ToArray();
        }

        // Gets the unique remote portal id for the given project.
        // Also caches it to other caches for quicker lookup.
        public async Task<string> GetRemotePortalId(
            PipelineLog log, CancellationToken cancel, Guid checkKey)
        {
            // Fetches the full remote project listing and returns the id of the first item whose
            // shortCode parses to checkKey. It returns null for an invalid URL, a null response,
            // no match or any exception. The id is what remote routes such as
            // projects/{id}/commits expect.
            if (!_remotePortal.IsUrlValid)
            {
                return null;
            }

            try
            {
                var response = await _remotePortal.Get<PortalCommunicationClient.ProjectListingResponse>(
                    log, cancel, "project information",
                    "projects", false);

                if (response == null)
                {
                    return null;
                }

                // A null items list throws here and ends in the empty catch, giving null.
                foreach (PortalCommunicationClient.ProjectListingItem item in response.items)
                {
                    Guid key;
                    if (GuidUtil.TryParseGuid(item.shortCode, out key)
                        && key == checkKey)
                    {
                        return item.id;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        // Refreshes file system content of all loaded projects 
        public async Task UpdateAllFileSystems(
            PipelineLog log, CancellationToken cancel,
            bool forceReload)
        {
            // Providers are refreshed one at a time, in load order. An exception from one provider
            // stops the loop and propagates, leaving later providers unrefreshed.
            foreach (IFileSystemProvider fileSystem in _loadedFileSystems)
            {
                if (forceReload || (await fileSystem.IsRefreshRequired(log, cancel)))
                {
                    await fileSystem.RefreshContent(log, cancel);
                }
            }
        }

        // Reloads a project filesystem if it is already loaded
        public async Task UpdateFileSystem(
            PipelineLog log, CancellationToken cancel,
            Guid key, string commit, bool forceReload)
        {
            // Null and empty commits are treated alike by normalizing to "". This matches what
            // GetFileSystem passes to LoadFileSystem, so the provider stored there can be found.
            commit = commit ?? "";
            IFileSystemProvider fileSystem = null;
            foreach (IFileSystemProvider f in _loadedFileSystems)
            {
                if (f.ProjectKey == key && f.Commit == commit)
                {
                    fileSystem = f;
                    break;
                }
            }

            if (fileSystem == null)
            {
                // Unlike GetFileSystem, this never loads a missing project; the caller must have
                // loaded it first.
                throw Assert.CreateException("project {0} with commit \"{1}\" not loaded", key, commit);
            }

            if (forceReload || (await fileSystem.IsRefreshRequired(log, cancel)))
            {
                await fileSystem.RefreshContent(log, cancel);
            }
        }

        // Gets or loads a project with the given key
        public async Task<IFileSystemProvider> GetFileSystem(
            PipelineLog log, CancellationToken cancel,
            Guid key, string commit)
        {
            commit = commit ?? "";
            
            // Linear search on key and normalized commit; the first match wins.
            foreach (IFileSystemProvider f in _loadedFileSystems)
            {
                if (f.ProjectKey == key && f.Commit == commit)
                {
                    return f;
                }
            }

            // LoadFileSystem caches the provider before this first refresh. Only the first request
            // for a key and commit refreshes here; later requests get the cached provider and rely
            // on UpdateFileSystem or UpdateAllFileSystems.
            IFileSystemProvider fileSystem = await LoadFileSystem(log, cancel, key, commit);
            await fileSystem.RefreshContent(log, cancel);
            return fileSystem;
        }

        /// <summary>
        /// Get-or-add on the merged result list. It returns the entry whose key and Sha1 match
        /// (null matches null) or appends a new one. Repeated calls for the same pair therefore
        /// update a single entry.
        /// </summary>
        static ProjectProviderInfo FindInfo(List<ProjectProviderInfo> list, Guid projectKey, string commit,
            bool createMissing = true)
        {
            for (int i = 0; i < list.Count; ++i)
            {
                var info = list[i];
                // String equality compares contents, so separately built strings with the same
                // hash still match.
                if (info.ProjectKey == projectKey && info.Sha1 == commit)
                {
                    return info;
                }
            }

            var newInfo = new ProjectProviderInfo();
            newInfo.ProjectKey = projectKey;
            newInfo.Sha1 = commit;
            list.Add(newInfo);
            return newInfo;
        }

        // Only one project can be found by a path and it'll always be named the same as the
        // project folder
        void PopulateProjectsForPath(List<ProjectProviderInfo> list, PipelineLog log,
            Guid projectKey, string fullPath)
        {
            // A null commit keys the path entry. Local portal entries for the same key are also
            // added with null, so they merge into this entry and overwrite Name.
            var item = FindInfo(list, projectKey, null);
            // Example: /work/game yields "game". A trailing separator would yield an empty name.
            item.Name = Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Maps each local portal project to one key. Projects that are local-only or have no
        /// remote key are listed under their local key. Synced projects, up to date or out of date,
        /// are listed under their remote key. Other sync states and keys that fail to parse are
        /// skipped.
        /// </summary>
        async Task PopulateProjectsForLocal(List<ProjectProviderInfo> list, PipelineLog log, CancellationToken cancel)
        {
            try
            {
                // A null result throws in the foreach and is logged by the catch below.
                var results = await _localPortal.Get<PortalCommunicationClient.ProjectResult[]>(log, cancel, "project information", "project/getall", false);
                foreach (PortalCommunicationClient.ProjectResult result in results)
                {
                    // An empty RemoteProjectKey takes precedence over the sync state, so such a
                    // project is listed by its local key even when marked as synced.
                    if (result.SyncState == PortalCommunicationClient.SyncStates.LocalOnly
                        || result.RemoteProjectKey == "")
                    {
                        Guid keyLocal;
                        if (GuidUtil.TryParseGuid(result.LocalProjectKey, out keyLocal))
                        {
                            var infoLocal = FindInfo(list, keyLocal, null, true);
                            infoLocal.Name = result.Name;
                        }
                    }
                    else if (result.SyncState == PortalCommunicationClient.SyncStates.UpToDate
                        || result.SyncState == PortalCommunicationClient.SyncStates.OutOfDate)
                    {
                        Guid keyRemote;
                        if (GuidUtil.TryParseGuid(result.RemoteProjectKey, out keyRemote))
                        {
                            var infoRemote = FindInfo(list, keyRemote, null, true);
                            infoRemote.Name = result.Name;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                log.Error(err.Message);
            }
        }

        /// <summary>
        /// Each remote item is keyed by its shortCode and headCommit, so it stays separate from the
        /// path and local entries unless headCommit is null. Items whose shortCode does not parse
        /// are skipped.
        /// </summary>
        async Task PopulateProjectsForRemote(List<ProjectProviderInfo> list, PipelineLog log, CancellationToken cancel)
        {
            try
            {
                var response = await _remotePortal.Get<PortalCommunicationClient.ProjectListingResponse>(
                    log, cancel, "project information",
                    "projects", false);

                if (response == null)
                {
                    return;
                }

                foreach (PortalCommunicationClient.ProjectListingItem item in response.items)
                {
                    Guid key;
                    if (GuidUtil.TryParseGuid(item.shortCode, out key))
                    {
                        var info = FindInfo(list, key, item.headCommit);
                        info.Name = item.name;
                    }
                }
            }
            catch (Exception err)
            {
                log.Error(err.Message);
            }
        }

        // No commits for path
        void PopulateCommitsForPath(List<ProjectProviderInfo> list, PipelineLog log,
            Guid projectKey, string fullPath)
        {
        }

        /// <summary>
        /// The key is sent in the short form from GuidUtil.EncodeShortGuid, the same form
        /// FormatProjectKey gives the other local routes.
        /// </summary>
        async Task PopulateCommitsForLocal(List<ProjectProviderInfo> list, PipelineLog log, CancellationToken cancel, Guid projectKey)
        {
            try
            {
                // used to be ".../project/getcommits/{0}"
                // now it is "project/getcommits?Guid={0}"
                var commitResults = await _localPortal.Get<PortalCommunicationClient.CommitResult[]>(
                    log, cancel, "commit information",
                    "project/getcommits?Guid={0}".Fmt(GuidUtil.EncodeShortGuid(projectKey)), true);
                // A null result adds nothing, leaving the list as it was.
                if (commitResults == null)
                {
                    return;
                }

                foreach (PortalCommunicationClient.CommitResult commit in commitResults)
                {
                    var info = FindInfo(list, projectKey, commit.Id);
                    info.Author = commit.Author;
                    info.Message = commit.Message;
                    // DateTime.Parse uses the current culture and throws on an unreadable date.
                    // The catch then ends the loop, but entries already added stay, including the
                    // current one with Author and Message set.
                    info.Date = DateTime.Parse(commit.Date);
                }
            }
            catch (Exception err)
            {
                log.Error(err.Message);
            }
        }

        /// <summary>
        /// Makes two requests: the full project listing, to translate the key into the remote id,
        /// then that project's commits. No match or a null response at either step adds nothing.
        /// </summary>
        async Task PopulateCommitsForRemote(List<ProjectProviderInfo> list, PipelineLog log, CancellationToken cancel, Guid projectKey)
        {
            try
            {
                var response = await _remotePortal.Get<PortalCommunicationClient.ProjectListingResponse>(
                    log, cancel, "project information",
                    "projects", false);

                if (response == null)
                {
                    return;
                }

                PortalCommunicationClient.ProjectListingItem remoteInfo = null;
                foreach (PortalCommunicationClient.ProjectListingItem item in response.items)
                {
                    Guid key;
                    if (GuidUtil.TryParseGuid(item.shortCode, out key) && key == projectKey)
                    {
                        remoteInfo = item;
                        break;
                    }
                }

                if (remoteInfo == null)
                {
                    return;
                }

                var commitInfo = await _remotePortal.Get<PortalCommunicationClient.CommitResponse>(
                    log, cancel, "commit information",
                    "projects/{0}/commits".Fmt(remoteInfo.id),
                    false);

                if (commitInfo == null)
                {
                    return;
                }

                foreach (PortalCommunicationClient.CommitResult commit in commitInfo.items)
                {
                    var info = FindInfo(list, projectKey, commit.Id);
                    // Each commit entry takes the project name from the listing item found above.
                    info.Name = remoteInfo.name;
                    info.Message = commit.Message;
                    info.Date = DateTime.Parse(commit.Date);
                    info.Author = commit.Author;
                }
            }
            catch (Exception err)
            {
                log.Error(err.Message);
            }
        }

        /// <summary>
        /// Disposes and removes the first provider matching key and normalized commit. Removing
        /// inside the foreach works only because the method returns before the enumerator advances.
        /// Throws when nothing matches.
        /// </summary>
        public void UnloadFileSystem(PipelineLog log, CancellationToken cancel, Guid key, string commit)
        {
            commit = commit ?? "";
            foreach (IFileSystemProvider f in _loadedFileSystems)
            {
                if (f.ProjectKey == key && f.Commit == commit)
                {
                    f.Dispose();
                    _loadedFileSystems.Remove(f);
                    return;
                }
            }

            throw Assert.CreateException("invalid filesystem");
        }

        /// <summary>
        /// Asks the local portal to sync the project and returns the path it reports. The response
        /// streams text lines: progress lines are logged, and the last line decides the result. A
        /// Path: line yields its remainder; an Error: line has its remainder logged and gives null.
        /// </summary>
        public async Task<string> GetSyncPath(PipelineLog log, CancellationToken cancel, Guid key)
        {
            // Comparing a Guid with a Guid? is lifted: a null RootProjectKey never equals a key,
            // so there is no root shortcut without a configured key.
            if (key == _settings.RootProjectKey && !string.IsNullOrEmpty(_settings.RootProjectPath))
            {
                return _settings.RootProjectPath;
            }

            if (!_localPortal.IsUrlValid)
            {
                return null;
            }

            string lastLine = null;
            bool isReceivingPath = false;

            // Unlike the fixed URIs above, this one is built from BaseUrl, with the key in its
            // short encoded form.
            var uri = new Uri(_localPortal.BaseUrl + "/project/syncproject?Guid={0}".Fmt(FormatProjectKey(key)));

            Log.Info("Fetching sync path from \"{0}\"", uri);
            // We need to do this in a convoluted way to make this call work with partial responses from the server:
            // https://github.com/dotnet/corefx/blob/master/src/System.Net.Http/src/System/Net/Http/MessageProcessingHandler.cs
            // Even though the .NET console apps run fine on this by default, when using mono with C# inside Unity, it seems to not work without this workaround.
            // For some reason HttpClient consumes the entire response, and only then starts returning the content strings

            try
            {
                // This code replicates HttpClient.Get, but with the ResponseHeaders completion option which works
                // around an issue I've been seeing with reading the stream from the response incrementally
                // For some reason the HttpClient is reading the entire server response and caching it in 
                // memory even though we only use ReadLine..
                // This isn't an issue with the UnityWebRequest and I am assuming it is not a problem with the 
                // Curl Sharp package .. Not sure why.

                using (HttpResponseMessage request = await _localPortal.GetClient().GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    // Absolutely no timeouts at all for this method.
                    request.RequestMessage.Properties["RequestTimeout"] = Timeout.InfiniteTimeSpan;

                    // The reader detects a byte order mark and otherwise decodes with
                    // Encoding.Default. Passing leaveOpen as true leaves closing the stream to the
                    // outer using.
                    using (Stream stream = await request.Content.ReadAsStreamAsync())

                    using (var sr = new StreamReader(stream, Encoding.Default, true, 4096, true))
                    {
                        // The status is checked only after headers arrive. The exception thrown
                        // here is caught by the general handler below, which logs it and returns
                        // null.
                        if (!request.IsSuccessStatusCode)
                        {
                            throw new PipelineException(string.Format("server returned {0} ({1}): {2}", request.StatusCode, (int)request.StatusCode, request.ReasonPhrase));
                        }

                        while (true)
                        {
                            // Reading line by line as data arrives lets progress reach the log
                            // during a long sync, rather than after it.
                            string line = await sr.ReadLineAsync();
                            if (line == null)
                            {
                                break;
                            }

                            // The flag is reset on every line, so after the loop it is true only
                            // if the very last line was a Path: line.
                            isReceivingPath = false;
                            if (line.StartsWith("Path:"))
                            {
                                isReceivingPath = true;
                            }
                            else if (line != lastLine)
                            {
                                // Only consecutive repeats are suppressed; the same text after a
                                // different line is logged again.
                                log.Info(line);
                            }
                            lastLine = line;
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Allow these exceptions through since they require special processing
                throw;
            }
            catch (Exception err)
            {
                // Any other failure, including a bad status, is logged and turned into null.
                // LoadFileSystem then proceeds with no path.
                log.Error("failed to fetch sync path: {0}", err.Message);
                return null;
            }

            // The request succeeded but the body had no lines at all.
            if (lastLine == null)
            {
                log.Error("The project provider failed to find a project for {0}", key);
                return null;
            }
            else if (lastLine.StartsWith("Error:"))
            {
                log.Error(lastLine.Substring("Error:".Length).Trim());
                return null;
            }

            // Example: the lines "Syncing" and "Path: /work/game" leave lastLine as the second one
            // and return "/work/game". A progress line after the Path: line would fail this
            // assertion.
            Assert.That(isReceivingPath && lastLine.StartsWith("Path:"));
                return lastLine.Substring("Path:".Length).Trim();
        }

        /// <summary>
        /// Encoding used for the Guid query parameter in local portal routes.
        /// </summary>
        string FormatProjectKey(Guid key)
        {
            return GuidUtil.EncodeShortGuid(key);
        }

        /// <summary>
        /// Returns the remote id rather than a bool: null means not found, not reachable or failed.
        /// TryCreateFileSystem passes the id straight into the portal providers. The lookup matches
        /// GetRemotePortalId's.
        /// </summary>
        public async Task<string> IsRemotePortalProject(PipelineLog log, CancellationToken cancel, Guid checkKey)
        {
            if (!_remotePortal.IsUrlValid)
            {
                return null;
            }

            try
            {
                var response = await _remotePortal.Get<PortalCommunicationClient.ProjectListingResponse>(
                    log, cancel, "project information",
                    "projects", false);

                if (response == null)
                {
                    return null;
                }

                foreach (PortalCommunicationClient.ProjectListingItem item in response.items)
                {
                    Guid key;
                    if (GuidUtil.TryParseGuid(item.shortCode, out key)
                        && key == checkKey)
                    {
                        return item.id;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Lists a remote project's contents, with a ref parameter only when commitHash is given.
        /// It returns the path of the first item whose sha equals fileHash. Only the single listing
        /// returned for that endpoint is searched, and any failure, including a null listing,
        /// yields null.
        /// </summary>
        public async Task<string> GetRemotePortalFile(PipelineLog log, CancellationToken cancel,
            string remoteId, string commitHash, string fileHash)
        {
            if (!_remotePortal.IsUrlValid)
            {
                return null;
            }

            string endpoint;

            if (string.IsNullOrEmpty(commitHash))
            {
                endpoint = "projects/{0}/contents".Fmt(remoteId);
            }
            else
            {
                endpoint = "projects/{0}/contents?ref={1}".Fmt(remoteId, commitHash);
            }

            try
            {
                var results = await _remotePortal.Get<PortalCommunicationClient.PortalItem[]>(
                    log, cancel, "portal git listing", endpoint, false);
                
                foreach (var result in results)
                {
                    if (result.sha == fileHash)
                    {
                        return result.path;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Queries one project and applies the same key rules as PopulateProjectsForLocal. checkKey
        /// counts only if it equals the local key of a local-only or unlinked project, or the
        /// remote key of a synced one. A synced project looked up by its local key therefore gives
        /// false.
        /// </summary>
        public async Task<bool> IsLocalPortalProject(PipelineLog log, CancellationToken cancel, Guid checkKey)
        {
            if (!_localPortal.IsUrlValid)
            {
                return false;
            }
            try
            {
                var endpoint = "/project/getproject?Guid={0}".Fmt(FormatProjectKey(checkKey));

                var response = await _localPortal.Get<PortalCommunicationClient.ProjectResult>(
                    log, cancel, "project information",
                    endpoint, false);

                if (response == null)
                {
                    return false;
                }

                if (response.SyncState == PortalCommunicationClient.SyncStates.LocalOnly
                    || response.RemoteProjectKey == "")
                {
                    Guid keyLocal;
                    if (GuidUtil.TryParseGuid(response.LocalProjectKey, out keyLocal)
                        && checkKey == keyLocal)
                    {
                        return true;
                    }
                }
                else if (response.SyncState == PortalCommunicationClient.SyncStates.UpToDate
                    || response.SyncState == PortalCommunicationClient.SyncStates.OutOfDate)
                {
                    Guid keyRemote;
                    if (GuidUtil.TryParseGuid(response.RemoteProjectKey, out keyRemote)
                        && checkKey == keyRemote)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Resolves a path, then asks each source in ProjectSources order to build a provider. The
        /// first non-null provider is cached in _loadedFileSystems and returned. No check for an
        /// existing provider is made here; GetFileSystem does that before calling.
        /// </summary>
        protected virtual async Task<IFileSystemProvider> LoadFileSystem(
            PipelineLog log, CancellationToken cancel, Guid projectKey, string commit)
        {
            string projectPath = "";

            // The path is resolved in priority order: first the root project path, then the local
            // service sync. A root key match takes precedence and skips the sync request. If both
            // steps fail, projectPath stays "".
            if (projectPath == ""
                && projectKey == _settings.RootProjectKey)
            {
                // If RootProjectPath is null, projectPath becomes null. That skips the sync step
                // below, because it tests against the empty string.
                projectPath = _settings.RootProjectPath;
            }

            // The sync request runs only for projects the local portal knows. A null result from
            // GetSyncPath becomes "", so the sources below see no path.
            if (projectPath == "" && (await IsLocalPortalProject(log, cancel, projectKey)))
            {
                // Sync project at local portal if it isn't "local-only"
                using (var portalLog = log.OpenItem(PipelineLogTypes.FileSystem, "requesting project path from portal"))
                {
                    projectPath = await GetSyncPath(portalLog, cancel, projectKey) ?? "";
                    if (!string.IsNullOrEmpty(projectPath))
                    {
                        portalLog.Info("project synced to '" + projectPath + "'");
                    }
                }
            }

            // Example: sources [Local, PortalReadOnly] with a non-empty path and commit "" give a
            // LocalProjectFileSystemProvider. The same call with commit "abc" skips Local and
            // falls through to PortalReadOnly if the remote portal knows the key.
            foreach (ProjectProviderSource source in _settings.ProjectSources)
            {
                var fileSystem = await TryCreateFileSystem(log, cancel, source, projectPath, projectKey, commit);
                if (fileSystem != null)
                {
                    Log.Info(String.Format("created {0} for project {1}, commit \"{2}\", at path \"{3}\"",
                        fileSystem.GetType().Name, projectKey, commit, projectPath));
                    _loadedFileSystems.Add(fileSystem);
                    return fileSystem;
                }
            }

            // Reached when every source returned null, including when ProjectSources is empty.
            throw new PipelineException(String.Format("could not determine a valid source for project {0}",
                projectKey));
        }

        /// <summary>
        /// Returns null rather than throwing when a source does not fit, so LoadFileSystem can try
        /// the next one. Local needs a path, an empty commit and a non-bare directory. Both portal
        /// sources need a remote id, and Sparse also needs a path. GitReadOnly needs a path that is
        /// a valid repository.
        /// </summary>
        protected virtual async Task<IFileSystemProvider> TryCreateFileSystem(
            PipelineLog log, CancellationToken cancel, ProjectProviderSource source, string projectPath, Guid projectKey, string commit)
        {
            // The commit must already be normalized; GetFileSystem turns null into "" before
            // loading.
            Assert.That(commit != null, "invalid commit string");

            switch (source)
            {
                case (ProjectProviderSource.Local):
                    // A bare repository has no working tree. Only a non-bare repository, or a path
                    // that is not a repository at all, counts as a local project.
                    if (projectPath != "" && commit == "" && !IsBareRepo(projectPath))
                    {
                        return new LocalProjectFileSystemProvider(
                            projectKey, projectPath, _assetHashCache, _contentHashProvider);
                    }

                    break;
                case (ProjectProviderSource.PortalReadOnly):
                case (ProjectProviderSource.PortalSparse):
                    // Both portal sources need the remote id, so it is fetched once before
                    // choosing between them. Each call means a full listing request.
                    string remoteId = await IsRemotePortalProject(log, cancel, projectKey);
                    if (remoteId != null)
                    {
                        switch (source)
                        {
                            case (ProjectProviderSource.PortalSparse):
                                // Sparse also takes the local path, so it is skipped when no path
                                // was resolved.
                                if (projectPath != "")
                                {
                                    return new PortalSparseFileSystemProvider(
                                        projectKey, remoteId, projectPath,
                                        _settings.TempPath,
                                        _remotePortal,
                                        _assetHashCache, _pipelinePromptUtil,
                                        _contentHashProvider);
                                }

                                break;
                            case (ProjectProviderSource.PortalReadOnly):
                                // ReadOnly needs no local path and is the only portal source given
                                // the commit.
                                return new PortalCachedFileSystemProvider(
                                    projectKey, commit, remoteId, _remotePortal,
                                    _assetSyncCache, _contentHashProvider);
                            default:
                                throw Assert.CreateException();
                        }
                    }

                    break;
                case (ProjectProviderSource.GitReadOnly):
                    // Unlike Local, this source accepts a non-empty commit and passes it on
                    // together with the opened repository.
                    if (projectPath != "" && LibGit2Sharp.Repository.IsValid(projectPath))
                    {
                        var repo = new LibGit2Sharp.Repository(projectPath);
                        return new GitFileSystemProvider(projectKey, repo, commit, _assetSyncCache, _contentHashProvider);
                    }

                    break;
            }

            return null;
        }

        /// <summary>
        /// Any failure while opening the repository counts as not bare, so the Local source treats
        /// the path as a plain folder.
        /// </summary>
        bool IsBareRepo(string projectPath)
        {
            bool isBare = false;
            try
            {
                if (LibGit2Sharp.Repository.IsValid(projectPath))
                {
                    var repo = new LibGit2Sharp.Repository(projectPath);
                    isBare = repo.Info.IsBare;
                    repo.Dispose();
                }
            }
            catch
            {
            }

            return isBare;
        }
    }
}
