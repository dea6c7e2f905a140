/*
 * Loads assets for handles by routing all work through two queues, which one asynchronous pass
 * drains. Handles from Load, RefreshFileSystem and UnloadAll go to the update queue, and disposed
 * handles go to the dispose queue. Each pass releases every queued disposal, then attaches one
 * handle: it resolves the key to a manifest entry (or, for a source key, to a source entry
 * readable as the handle's type), then finds or creates a matching request in _content or _missing
 * and joins it. A request's loader loads once, and each of its handles then gets its own instance
 * from CreateInstance, which goes back through ReturnInstance on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// The loading half: handles wait in the update queue until they are attached to a request
    /// (one per entry and compatible loader, or one per missing key), and disposed handles wait in
    /// the dispose queue until their instance is given back.
    /// </summary>
    public abstract partial class AssetProvider
    {
        readonly Subject<FileManifestEntry> _onAddedAvailableEntry = new Subject<FileManifestEntry>();

        /// <summary>
        /// Set from when a pass is handed to _asyncProcessor until that pass's finally block. While
        /// it is set, ProcessQueues leaves new work to the running pass.
        /// </summary>
        bool _isProcessingQueues;

        public IObservableRx<FileManifestEntry> OnAddedAvailableEntryStream
        {
            get { return _onAddedAvailableEntry; }
        }

        /// <summary>
        /// Forwards the source's AssetKey to the key-based overload.
        /// </summary>
        public IEnumerable<FileManifestEntry> FindEntriesBySource(FileManifestSource source)
        {
            return FindEntriesBySource(source.AssetKey);
        }

        /// <summary>
        /// Re-queues every handle of every missing request so its key is resolved again. A key that
        /// now resolves to an entry moves its handle to a content request. One that still doesn't
        /// resolve finds its own missing request again in AttachHandle and stays put. The work runs
        /// in the queue pass, not before the returned task completes.
        /// </summary>
        public Task RefreshFileSystem()
        {
            foreach (var request in _missing)
            {
                foreach (var handle in request.Handles)
                {
                    _updateQueue.Enqueue(handle);
                }
            }

            ProcessQueues();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The handle is returned before anything loads, and its state arrives later through
        /// SetLoadState. OnHandleDisposed is passed so that disposing the handle queues its
        /// release.
        /// </summary>
        public AssetHandle<T> Load<T>(Guid assetKey)
        {
            var handle = new AssetHandle<T>(assetKey, OnHandleDisposed);
            _updateQueue.Enqueue(handle);
            ProcessQueues();
            return handle;
        }

        /// <summary>
        /// Drops only requests that no handle uses. Nothing is re-queued, so no pass is started.
        /// </summary>
        public void UnloadUnused()
        {
            UnloadRequests(_content, false);
            UnloadRequests(_missing, false);
        }

        /// <summary>
        /// Drops every request. The handles of used requests are reset to loading and re-queued, so
        /// the pass attaches them to fresh requests and the same keys load again.
        /// </summary>
        public void UnloadAll()
        {
            UnloadRequests(_content, true);
            UnloadRequests(_missing, true);
            ProcessQueues();
        }

        void OnHandleDisposed(IAssetHandle handle)
        {
            // The release is not done here. The pass releases every queued disposal before it
            // attaches the next handle.
            _disposeQueue.Enqueue(handle);
            ProcessQueues();
        }

        /// <summary>
        /// With includeUsed, the handles of a request are released and queued to load again.
        /// </summary>
        void UnloadRequests(List<AssetRequest> requests, bool includeUsed)
        {
            // Runs backwards so that RemoveAt(i) never shifts a request that has not been visited
            // yet.
            for (var i = requests.Count - 1; i >= 0; i--)
            {
                var request = requests[i];

                if (request.Handles.Count > 0)
                {
                    if (!includeUsed)
                    {
                        continue;
                    }

                    // The loop runs over a copy, because ReleaseHandle removes each handle from
                    // request.Handles.
                    foreach (var handle in request.Handles.ToArray())
                    {
                        ReleaseHandle(handle);
                        handle.SetLoadState(true, null, null);
                        _updateQueue.Enqueue(handle);
                    }
                }

                requests.RemoveAt(i);
                // Cancels any load still running. The loader is unloaded only after a load that
                // finished without error, but it is disposed in every case.
                request.CancelSource.Cancel();

                if (request.IsLoadedComplete && request.LoadException == null)
                {
                    request.Loader.Unload();
                }

                request.Loader.Dispose();
            }
        }

        void ProcessQueues()
        {
            // One pass at a time; handles queued meanwhile are taken by the running pass.
            if (_isProcessingQueues)
            {
                return;
            }

            _isProcessingQueues = true;
            _asyncProcessor.Process(ProcessQueuesTask());
        }

        async Task ProcessQueuesTask()
        {
            try
            {
                // Both queues are checked again after each attach, so handles queued during an
                // await are handled by this same pass.
                while (_disposeQueue.Count > 0 || _updateQueue.Count > 0)
                {
                    while (_disposeQueue.Count > 0)
                    {
                        ReleaseHandle(_disposeQueue.Dequeue());
                    }

                    if (_updateQueue.Count > 0)
                    {
                        var handle = _updateQueue.Dequeue();

                        // A handle disposed while it waited in the queue is skipped. Its release
                        // comes through the dispose queue.
                        if (!handle.IsDisposed)
                        {
                            await AttachHandle(handle);
                        }
                    }
                }
            }
            finally
            {
                // Runs even if an attach throws, so a later ProcessQueues call can start a new
                // pass.
                _isProcessingQueues = false;
            }
        }

        async Task AttachHandle(IAssetHandle handle)
        {
            FileManifestEntry entry;

            try
            {
                entry = await ResolveEntry(handle.AssetKey, CancellationToken.None);
            }
            catch (Exception e)
            {
                // A resolve failure leaves the handle with no request and the exception as its
                // state.
                ReleaseHandle(handle);
                handle.SetLoadState(false, null, e);
                return;
            }

            // A source key (e.g. a lesson's) loads the entry of that source that its handle's type is
            // read from.
            var source = entry == null ? FindSource(handle.AssetKey) : null;
            if (source != null)
            {
                entry = await ResolveSourceEntry(source, handle.HandleType);
            }

            // guard against a race with handle disposal
            if (handle.IsDisposed)
            {
                return;
            }

            // With an entry, the handle shares a content request for the same entry key whose
            // loader accepts its type. Without one, it shares the missing request that already
            // holds a handle with the same key and type. E.g. a second Load<T> of the same key
            // joins the first handle's request.
            var request = entry != null
                ? _content.FirstOrDefault(cur => cur.RequestedEntry.Key == entry.Key && cur.Loader.IsCompatableWith(handle.HandleType))
                : _missing.FirstOrDefault(cur => cur.Handles.Any(other => other.AssetKey == handle.AssetKey && other.HandleType == handle.HandleType));

            // The handle is already on the right request, so it keeps its instance and nothing
            // changes.
            if (request != null && request == handle.Request)
            {
                return;
            }

            // Leaves the old request before joining another, giving back any instance it held.
            ReleaseHandle(handle);

            if (request == null)
            {
                try
                {
                    request = CreateAssetRequest();
                    request.RequestedEntry = entry;
                    request.Loader = entry != null
                        ? _registry.CreateFileLoader(entry.FileType, entry.Key, handle.HandleType)
                        : _registry.CreateMissingLoader(handle.HandleType, handle.AssetKey);
                }
                catch (Exception e)
                {
                    Log.ErrorException("[Assets] No loader for key {0}".Fmt(handle.AssetKey), e);
                    handle.SetLoadState(false, null, e);
                    return;
                }

                (entry != null ? _content : _missing).Add(request);
            }

            request.Handles.Add(handle);
            handle.Request = request;

            // Not started: LoadRequest sets every handle's state, this one included. Complete:
            // this handle gets its own instance now. Still loading: the handle shows the loader's
            // LoadingValue, and LoadRequest's final loop gives it its instance.
            if (!request.IsLoadedStarted)
            {
                request.IsLoadedStarted = true;
                _asyncProcessor.Process(LoadRequest(request));
            }
            else if (request.IsLoadedComplete)
            {
                _asyncProcessor.Process(GiveInstance(request, handle));
            }
            else
            {
                handle.SetLoadState(true, request.Loader.LoadingValue, null);
            }
        }

        async Task<FileManifestEntry> ResolveSourceEntry(FileManifestSource source, Type handleType)
        {
            // Candidates are copied before the awaits. The first that resolves and has a file
            // loader for the handle's type wins, and if none does the handle takes the missing
            // path.
            foreach (var candidate in FindEntriesBySource(source.AssetKey).ToArray())
            {
                var resolved = await ResolveEntry(candidate.Key, CancellationToken.None);

                if (resolved != null && _registry.HasFileLoader(resolved.FileType, handleType))
                {
                    return resolved;
                }
            }

            return null;
        }

        async Task LoadRequest(AssetRequest request)
        {
            foreach (var handle in request.Handles)
            {
                handle.SetLoadState(true, request.Loader.LoadingValue, null);
            }

            try
            {
                await request.Loader.Load(request);
            }
            catch (Exception e)
            {
                // The failure is stored, not thrown. IsLoadedComplete is set either way, so
                // handles that join later report the stored exception through GiveInstance.
                request.LoadException = e;
            }

            request.IsLoadedComplete = true;

            // The loop runs over a copy because handles may leave the request during the awaits.
            foreach (var handle in request.Handles.ToArray())
            {
                await GiveInstance(request, handle);
            }
        }

        async Task GiveInstance(AssetRequest request, IAssetHandle handle)
        {
            if (request.LoadException != null)
            {
                handle.SetLoadState(false, null, request.LoadException);
                return;
            }

            object instance;

            try
            {
                instance = await request.Loader.CreateInstance();
            }
            catch (Exception e)
            {
                handle.SetLoadState(false, null, e);
                return;
            }

            // The handle may have been disposed or moved to another request meanwhile.
            if (handle.IsDisposed || handle.Request != request)
            {
                request.Loader.ReturnInstance(instance);
                return;
            }

            handle.SetLoadState(false, instance, null);
        }

        /// <summary>
        /// Does nothing for a handle without a request. The handle's load state is not changed
        /// here, so callers set it themselves.
        /// </summary>
        void ReleaseHandle(IAssetHandle handle)
        {
            var request = handle.Request;

            if (request == null)
            {
                return;
            }

            handle.Request = null;
            request.Handles.Remove(handle);

            // Only a handle that got an instance holds one to give back.
            if (request.IsLoadedComplete && request.LoadException == null
                && !handle.IsLoading && handle.LoadException == null)
            {
                request.Loader.ReturnInstance(handle.LoadContent);
            }
        }
    }
}
