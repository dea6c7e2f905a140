/*
 * Publishes a project on the portal server, waits for the build to finish, then brings a local
 * project directory in line with the published file manifest. A run starts from StartDownload or
 * StartSync, which pass one cancellation token through WaitForPublishOutcome, DownloadFileManifest
 * and DownloadManifestFiles in that order. Each stage returns null or false after setting the
 * Error state, and that ends the run. Out-of-date files are streamed into a temporary directory
 * and files absent from the manifest are removed. The temporary tree is then merged into the
 * project, and the manifest is saved and reloaded into the cache, while the UI polls state,
 * message, byte counts and a rolling download rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Util.Async;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Frontend
{
    /// <summary>
    /// One instance is bound to one project directory and one server project id. Its mutable fields
    /// describe the single run that StartDownload or StartSync allows at a time, and the UI reads
    /// them through the public properties.
    /// </summary>
    public class ProjectDownloader
    {
        /// <summary>
        /// Coarse phase of a run. Publishing covers the POST and the polling, and Downloading
        /// covers the manifest retrieval and all file work. Success or Error is the final phase,
        /// and it stays in place after the run ends.
        /// </summary>
        enum ProjectDownloadState
        {
            Idle = 0,
            Publishing,
            Downloading,
            Success,
            Error
        }

        /// <summary>
        /// Outcome of a server publish. GetPublishStatus maps the server's integer codes 0 to 4
        /// onto these members in declaration order.
        /// </summary>
        enum PublishStatus
        {
            Queued = 0,
            Building,
            Fail,
            Success,
            Unstable,
        }

        readonly PortalHelper _portalHelper;
        readonly SerializationManager _serializationManager;
        readonly FileManifestCache _fileManifestCache;
        readonly AsyncProcessor _asyncProcessor;

        readonly string _fullProjectDirectory;
        readonly int _projectId;
        /// <summary>
        /// Staging area for freshly streamed files, built from the same name for every instance. It
        /// is emptied before each file pass, so only the current run's downloads get merged into
        /// the project.
        /// </summary>
        readonly string _tempDownloadDirectory = PathUtil.GetFullUserStoragePath("TEMP_DOWNLOAD");
        /// <summary>
        /// PlayerPrefs key that holds the path of the file being written. It persists across
        /// sessions, so a crash or cancel in the middle of a download leaves that path marked until
        /// a later download clears it.
        /// </summary>
        readonly string _currentDownloadingFileKey = "CurrentDownloadingFullFilePath";

        /// <summary>
        /// Stream for the file in progress. DownloadFile polls it every frame and sets it back to
        /// null once the outcome is handled.
        /// </summary>
        JsonWebServiceProxy.FileDownloadStream _currentDownloadRequest;
        /// <summary>
        /// Replaced on every start, so CancelDownload only reaches the current run.
        /// </summary>
        CancellationTokenSource _cancelSource;
        ProjectDownloadState _downloadState = ProjectDownloadState.Idle;

        string _message = "";
        //Only relevant when Downloading is set - Read from StateMessage
        //On each iteration of the DownloadManifestFiles() method, we set this line to show a console-like message of what the current file is that we're downloading
            
        bool _isRunning;

        string _filePath;
        /// <summary>
        /// Byte counters for the current file. They are reset to zero before each manifest entry
        /// and refreshed from the stream each frame.
        /// </summary>
        long _fileProgress;
        long _fileSize;
        /// <summary>
        /// Bytes per second, averaged over the samples below.
        /// </summary>
        long _downloadRate;
        /// <summary>
        /// Ring buffer of bytes received in each quarter-second window. With ten slots the rate
        /// covers up to the last 2.5 seconds. It and _sampleIndex are not reset between files, so
        /// the average carries over from one file to the next.
        /// </summary>
        long[] _samples = new long[10];
        int _sampleIndex;

        /// <summary>
        /// Platform name sent with the publish POST.
        /// </summary>
        string _platform = "Pc";

        /// <summary>
        /// The last two arguments come from Factory.Create, and the container injects the other
        /// services.
        /// </summary>
        [Inject]
        public ProjectDownloader(
            PortalHelper portalHelper,
            SerializationManager serializationManager,
            FileManifestCache fileManifestCache,
            AsyncProcessor asyncProcessor,
            string fullProjectDirectory, int projectId)
        {
            _portalHelper = portalHelper;
            _serializationManager = serializationManager;
            _fileManifestCache = fileManifestCache;
            _asyncProcessor = asyncProcessor;
            _fullProjectDirectory = fullProjectDirectory;
            _projectId = projectId;
        }

        /// <summary>
        /// True only in the Downloading phase, so it stays false while the server is still
        /// publishing.
        /// </summary>
        public bool IsFileDownloadActive
        {
            get
            {
                return _downloadState == ProjectDownloadState.Downloading;
            }
        }

        public bool IsDownloadSuccessful
        {
            get { return _downloadState == ProjectDownloadState.Success; }
        }

        public bool IsDownloadError
        {
            get { return _downloadState == ProjectDownloadState.Error; }
        }

        //The state message to show the user while a download is in progress (i.e. DownloadState is Publishing or Downloading, IsRunning is true)
        public string StateMessage
        {
            get { return _message; }
            set { _message = value; }
        }

        public long DownloadRate
        {
            get { return _downloadRate; }
        }

        public long DownloadingFileProgress
        {
            get { return _fileProgress; }
        }

        public long DownloadingFileSize
        {
            get { return _fileSize; }
        }

        /// <summary>
        /// Set when a run starts. It is cleared when StartDownloadInternal or SyncDownloadProject
        /// returns normally.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>
        /// Checks each manifest entry against the disk and stops at the first stale or missing
        /// file. An empty manifest yields true. Paths are first normalized to the local separators
        /// so they can be combined with the project directory.
        /// </summary>
        public bool DoesProjectMatchFileManifest(
            string fullProjectDirectoryPath, FileManifest fileManifest)
        {
            var normalizedLocalFilePaths = new List<string>();

            for (int i = 0; i < fileManifest.Count; i++)
            {
                normalizedLocalFilePaths.Add(
                    PathUtil.NormalizeDirectorySeparators(fileManifest.Paths[i]));
            }

            for (int i = 0; i < fileManifest.Count; i++)
            {
                var localFilePath = normalizedLocalFilePaths[i];
                var fullFilePath = Path.Combine(fullProjectDirectoryPath, localFilePath);

                if (!DoesLocalFileMatchFileSystemEntry(fullFilePath, fileManifest.Files[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the file exists, is not the one recorded as being mid-download,
        /// and was written later than the manifest entry. Example: an entry with LastModified 10:00
        /// UTC and a file written at 10:05 UTC gives true. A missing file, or one written at 10:00,
        /// gives false and so is downloaded again.
        /// </summary>
        public bool DoesLocalFileMatchFileSystemEntry(
            string fullFilePath, FileSystemEntry fileSystemEntry)
        {
            if (File.Exists(fullFilePath))
            {
                // A path recorded under the in-progress key may be a partial file, so it never
                // counts as current, whatever its timestamp. The comparison ignores case.
                if (PlayerPrefs.HasKey(_currentDownloadingFileKey) && 
                    StringComparer.OrdinalIgnoreCase.Equals(
                        PlayerPrefsSerializer.Get<string>(_currentDownloadingFileKey), fullFilePath))
                {
                    return false;
                }

                // A file counts as current only when the manifest's LastModified is strictly
                // earlier than the file's last write time in UTC. Equal times count as out of
                // date.
                if (fileSystemEntry.LastModified < File.GetLastWriteTimeUtc(fullFilePath))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Begins a full run of publish, manifest download and file sync. The assert blocks a
        /// second run on this instance while one is active. If CancelDownload is called, the
        /// returned task ends as canceled once a token check is reached.
        /// </summary>
        public Task StartDownload()
        {
            Assert.That(!_isRunning);

            _isRunning = true;
            _cancelSource = new CancellationTokenSource();
            return StartDownloadInternal(_cancelSource.Token);
        }

        /// <summary>
        /// Runs the same pipeline as StartDownload but reports it as an update. Files that are
        /// already current are skipped either way inside DownloadManifestFiles.
        /// </summary>
        public Task StartSync()
        {
            Assert.That(!_isRunning);

            _isRunning = true;
            _cancelSource = new CancellationTokenSource();
            return SyncDownloadProject(_cancelSource.Token);
        }

        /// <summary>
        /// Does nothing if no run has started. Cancellation takes effect at the next token check
        /// inside the running stages, not immediately.
        /// </summary>
        public void CancelDownload()
        {
            _cancelSource?.Cancel();
        }
        
        /// <summary>
        /// Runs the three stages in order, each needing the previous result: the publish id selects
        /// the manifest, and the manifest drives the file sync. A null or false result means the
        /// stage has already set Error, so only IsRunning is cleared here.
        /// </summary>
        async Task StartDownloadInternal(CancellationToken token)
        {
            var publishId = await WaitForPublishOutcome(_projectId, token);

            if (publishId == null)
            {
                //Setting state to Error should have happened in the above method
                _isRunning = false;
                return;
            }
            
            var fileManifest = await DownloadFileManifest(publishId, token);

            if (fileManifest == null)
            {
                //Setting state to Error should have happened in the above method
                _isRunning = false;
                return;
            }
            
            var downloadSuccess = await DownloadManifestFiles(
                _fullProjectDirectory, fileManifest, _projectId, token);

            if (!downloadSuccess)
            {
                //Setting state to Error should have happened in the above method
                _isRunning = false;
                return;
            }
            
            // Success is set only after every stage has finished, including the manifest save and
            // reload.
            SetState(ProjectDownloadState.Success, "Project succesfully downloaded");
            _isRunning = false;
        }
        
        /// <summary>
        /// Mirrors StartDownloadInternal. On a failed file sync it leaves the Error state set by
        /// DownloadManifestFiles and only clears IsRunning.
        /// </summary>
        async Task SyncDownloadProject(CancellationToken token)
        {
            var publishId = await WaitForPublishOutcome(_projectId, token);

            if (publishId == null)
            {
                //Setting state to Error should have happened in the above method
                _isRunning = false;
                return;
            }
            
            var fileManifest = await DownloadFileManifest(publishId, token);

            if (fileManifest == null)
            {
                //Setting state to Error should have happened in the above method
                _isRunning = false;
                return;
            }
            
            var downloadSuccess = await DownloadManifestFiles(
                _fullProjectDirectory, fileManifest, _projectId, token);

            if (downloadSuccess)
            {
                SetState(ProjectDownloadState.Success, "Succesfully updated the project");
            }
            
            _isRunning = false;
        }

        /// <summary>
        /// Translates the server's numeric status. Any code outside 0 to 4 throws, and the
        /// exception propagates out of WaitForPublishOutcome and ends the run's task.
        /// </summary>
        PublishStatus GetPublishStatus(int statusCode)
        {
            switch (statusCode)
            {
                case 0:
                {
                    return PublishStatus.Queued;
                }
                case 1:
                {
                    return PublishStatus.Building;
                }
                case 2:
                {
                    return PublishStatus.Fail;
                }
                case 3:
                {
                    return PublishStatus.Success;
                }
                case 4:
                {
                    return PublishStatus.Unstable;
                }
                default:
                {
                    throw new Exception("Unhandled Publish status code '{0}'".Fmt(statusCode));
                }
            }
        }

        /// <summary>
        /// Returns the id of the new publish once the server stops queuing or building, or null
        /// after setting Error. Unstable still returns the id, so the download goes ahead with the
        /// build the server produced.
        /// </summary>
        async Task<string> WaitForPublishOutcome(int projectId, CancellationToken token)
        {
            SetState(ProjectDownloadState.Publishing, "Connecting to the server to start a publish...");
            
            var postPublishResult = await _portalHelper.PostPublish(projectId, _platform, token);
            
            if (postPublishResult == null)
            {
                Log.Error("Failed the POST Publish command for projectId '{0}'", projectId);

                SetState(ProjectDownloadState.Error, "Failed to POST the publish command to the server");
                return null;
            }

            //We can use the ID of the Publish instead of the ProjectId after we POST for a publish
            //If we always use the server project ID for polling on the Publish result, we'd only find the latest Publish outcome
            //As we recently POSTed a new Publish, it's possible (very common case) that we're still on the latest published project
            var publishId = postPublishResult.id;
            // The status from the POST only chooses the first message. It is tested only after the
            // first three-second wait, so even a publish that finished at once is polled one time.
            var publishStatus = GetPublishStatus(postPublishResult.status);

            // Polls every three seconds while the publish is Queued or Building. The cancellation
            // check after each wait lets a cancel stop the polling within one interval.
            do
            {
                if (publishStatus == PublishStatus.Queued)
                {
                    SetState(ProjectDownloadState.Publishing, "Waiting on the server to start building the project...");
                }
                else if (publishStatus == PublishStatus.Building)
                {
                    SetState(ProjectDownloadState.Publishing, "Waiting on the server to finish building the project...");
                }
                
                await Awaiters.Seconds(3f);
                token.ThrowIfCancellationRequested();

                var pollingResult = await _portalHelper.GetPublish(postPublishResult.id, token);

                if (pollingResult == null)
                {
                    Log.Error("Failed to poll the server for the publish with the ID '{0}'", projectId);
                    SetState(ProjectDownloadState.Error, "Failed to poll the server for the publish");
                    return null;
                }

                // Keeps the latest response so that the loop condition and the checks below use
                // the current status.
                postPublishResult = pollingResult;
                publishStatus = GetPublishStatus(pollingResult.status);
            } while (publishStatus == PublishStatus.Queued || publishStatus == PublishStatus.Building);

            token.ThrowIfCancellationRequested();
            // The publish log is fetched and logged for every finished publish, failed ones
            // included, before the outcome is judged.
            var publishLog = await _portalHelper.GetPublishLog(publishId, token);
            Log.Info("Publish log after publish with id '{0}' finished :\n{1}", publishId, publishLog);

            if (publishStatus == PublishStatus.Fail)
            {
                SetState(ProjectDownloadState.Error, "Server failed to publish the project");
                return null;
            }
            
            if (publishStatus == PublishStatus.Unstable)
            {
                SetState(ProjectDownloadState.Publishing, "Server finished building the project but with errors");
                return publishId;
            }

            SetState(ProjectDownloadState.Publishing, "Server succesfully finished building the project");
            return publishId;
        }

        /// <summary>
        /// Fetches the manifest XML for the publish and deserializes it. A missing response and a
        /// deserialization exception both set Error and return null, so callers need only a null
        /// check.
        /// </summary>
        async Task<FileManifest> DownloadFileManifest(
            string publishId, CancellationToken token)
        {
            SetState(ProjectDownloadState.Downloading, "Trying to download the file manifest from the published project...");

            var downloadedManifest = await _portalHelper.GetPublishFileManifest(publishId, token);

            if (downloadedManifest == null)
            {
                var message = $"Failed to retrieve a filemanifest from the server";
                Log.Error(message);

                SetState(ProjectDownloadState.Error, message);
                return null;
            }

            try
            {
                var manifest = _serializationManager.DeserializeFromXml<FileManifest>(downloadedManifest);
                Log.Info("Succesfully deserialized the filemanifest given by the server");

                SetState(ProjectDownloadState.Downloading, $"Succesfully deserialized the file manifest given by the server");
                return manifest;
            }
            catch (Exception e)
            {
                var message = $"Failed to deserialize the filemanifest given by the server - {e.Message ?? e.GetType().FullName}";
                Log.Error(message);

                SetState(ProjectDownloadState.Error, message);
                return null;
            }
        }

        /// <summary>
        /// Brings the project directory in line with the manifest, and the order matters. Paths are
        /// validated before anything on disk changes, then stale files are streamed into the temp
        /// directory and files not in the manifest are deleted. Finally the temp tree is merged
        /// into the project and the manifest is saved and reloaded. Returns false after setting
        /// Error; a cancel throws instead.
        /// </summary>
        async Task<bool> DownloadManifestFiles(
            string fullProjectDirectoryPath, FileManifest fileManifest, int projectId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            SetState(ProjectDownloadState.Downloading, "Downloading project files");

            var normalizedLocalFilePaths = new List<string>();

            //Store all filepaths normalized with the local OS's seperators.
            //We just found out that the server will always give us filepaths with '/'s
            //regardless of the OS you're running the server on.
            for (int i = 0; i < fileManifest.Count; i++)
            {
                // A null path keeps a null placeholder, so normalizedLocalFilePaths stays
                // index-aligned with Paths and Files. Those entries are skipped in every later
                // loop.
                if (fileManifest.Paths[i] != null)
                {
                    var normalizedPath = PathUtil.NormalizeDirectorySeparators(fileManifest.Paths[i]);

                    // Each path must resolve inside both the project and the temp directory, so an
                    // entry such as '../x' cannot write or delete outside them. One bad entry
                    // stops the run before any file is touched.
                    if (!IsPathInsideDirectory(Path.Combine(fullProjectDirectoryPath, normalizedPath), fullProjectDirectoryPath)
                        || !IsPathInsideDirectory(Path.Combine(_tempDownloadDirectory, normalizedPath), _tempDownloadDirectory))
                    {
                        var message = $"Invalid file path '{fileManifest.Paths[i]}' in the file manifest";
                        Log.Error(message);
                        SetState(ProjectDownloadState.Error, message);
                        return false;
                    }

                    normalizedLocalFilePaths.Add(normalizedPath);
                }
                else
                {
                    normalizedLocalFilePaths.Add(null);
                }
            }

            //Create the temporary download directory
            if (!CreateDirectory(_tempDownloadDirectory, setStateOnFailure: true))
            {
                //We failed to create a temporary download directory, we can't do anything else, so stop the download.
                return false;
            }

            //Delete any files that may have been cached from a previous download
            foreach (var fullFilePath in Directory.GetFiles(_tempDownloadDirectory))
            {
                // Leftovers are cleared with setStateOnFailure false, so a failed delete is only
                // logged and the run continues.
                DeleteFile(fullFilePath, setStateOnFailure: false);
            }

            foreach (var fullDirectoryPath in Directory.GetDirectories(_tempDownloadDirectory))
            {
                DeleteDirectory(fullDirectoryPath, setStateOnFailure: false);
            }

            for (int i = 0; i < fileManifest.Count; i++)
            {
                if (fileManifest.Paths[i] != null)
                {
                    // Checked for each entry, so a cancel between files stops the pass before the
                    // next download starts.
                    token.ThrowIfCancellationRequested();

                    var localFilePath = normalizedLocalFilePaths[i];
                    var fullFilePath = Path.Combine(fullProjectDirectoryPath, localFilePath);
                    var tempDLPath = Path.Combine(_tempDownloadDirectory, localFilePath);
                    var fileName = Path.GetFileName(tempDLPath);

                    // Reset before the status message, so the UI does not show the previous file's
                    // byte counts next to the new file name.
                    _fileProgress = 0;
                    _fileSize = 0;
                    // The counter uses the full manifest count with null entries included, e.g.
                    // the third of five entries shows (3/5).
                    SetState(ProjectDownloadState.Downloading, $"Downloading {fileName} ({i + 1}/{fileManifest.Count})");

                    // Only stale or missing files are fetched. Current ones stay where they are in
                    // the project and are neither copied nor moved.
                    if (!DoesLocalFileMatchFileSystemEntry(fullFilePath, fileManifest.Files[i]))
                    {
                        //Download the file to a temporary directory as we still need the cached
                        //files to download using the delta technique.
                        var downloadSuccess = await DownloadFile(tempDLPath, projectId.ToInvariantString(), localFilePath.EscapeUrl(), token);
                        // A cancel that arrives as the stream finishes is honoured here, before
                        // the file is logged as done.
                        token.ThrowIfCancellationRequested();

                        if (!downloadSuccess)
                        {
                            Log.Error("Failed to write to file '{0}'", tempDLPath);
                            return false;
                        }

                        Log.Info("Successfully downloaded and wrote to file '{0}'", tempDLPath);
                    }
                    else
                    {
                        Log.Info("Skipping downloading the file '{0}' - Already the newest version", fullFilePath);
                    }
                }
            }
            
            SetState(ProjectDownloadState.Downloading, $"Deleting unused project files");
            // Runs on the project directory first, then on the temp directory, and each pass is
            // skipped if its directory does not exist. Each pass removes any file whose relative
            // path is not among the manifest paths, so stale project files are gone before the
            // merge.
            if ((Directory.Exists(fullProjectDirectoryPath)
                && !DeleteUnusedProjectFiles(normalizedLocalFilePaths, fullProjectDirectoryPath))
                || Directory.Exists(_tempDownloadDirectory)
                && !DeleteUnusedProjectFiles(normalizedLocalFilePaths, _tempDownloadDirectory))
            {
                return false; //DeleteUnusedProjectFiles() should have already set the state to error
            }

            // The merge moves the downloaded files over the older copies. If the project directory
            // does not exist yet, the whole temp directory is moved into its place.
            SetState(ProjectDownloadState.Downloading, "Extracting files from the download directory");

            //Now that all files have been downloaded, move every file & directory back to the intended directory
            var mergeSuccess = MergeDirectory(_tempDownloadDirectory, fullProjectDirectoryPath, setStateOnFailure: true);

            if (!mergeSuccess)
            {
                return false;
            }
            
            SetState(ProjectDownloadState.Downloading, $"Saving new filemanifest...");

            // The manifest is written at the project root under a fixed name, so it sits beside
            // the synced files.
            var filemanifestPath = PathUtil.Combine(fullProjectDirectoryPath, "filemanifest.xml");

            // Directory.CreateDirectory does nothing if the folder already exists, so this only
            // matters when the folder is absent.
            if (!CreateDirectory(Path.GetDirectoryName(filemanifestPath), setStateOnFailure: true))
            {
                return false;
            }

            // Serialized before the try, so a serialization exception is not caught by the
            // handlers below and ends the run's task with that exception.
            XElement serialized = _serializationManager.SerializeToXml(
                    "FileManifest", fileManifest);

            try
            {
                File.WriteAllText(filemanifestPath, serialized.ToString());
            }
            catch (UnauthorizedAccessException)
            {
                var message = $"Failed to write to file '{filemanifestPath}' - Unathorized access";
                Log.Error(message);
                SetState(ProjectDownloadState.Error, message);
                return false;
            }
            catch (Exception e)
            {
                var message = $"Failed to write to file '{filemanifestPath}' - {e.Message ?? e.GetType().FullName}";
                Log.Error(message);
                SetState(ProjectDownloadState.Error, message);
                return false;
            }

            //Reload the file manifest immediately to cache it and make sure it's valid
            fileManifest = _fileManifestCache.Reload(fullProjectDirectoryPath);

            // A null reload means the saved manifest could not be loaded back. The run ends with
            // Error even though the files are already in place.
            if (fileManifest == null)
            {
                //The file manifest did not successfully load - Set the state to Error.
                var message = "Failed to save and reload the filemanifest";
                Log.Info(message);
                SetState(ProjectDownloadState.Error, message);
                return false;
            }

            SetState(ProjectDownloadState.Downloading, $"Succesfully downloaded the project's files to '{fullProjectDirectoryPath}'");
            return true;
        }

        /// <summary>
        /// Streams one file to fullFilePath, which callers set to a path in the temp directory, and
        /// reports progress each frame. Before streaming, it handles a leftover from an earlier
        /// interrupted download and sets the in-progress key. Returns true only when the stream
        /// reports Downloaded.
        /// </summary>
        async Task<bool> DownloadFile(
            string fullFilePath, string projectId, string serverFilePath, CancellationToken token)
        {
            // A key that is still present means an earlier download did not reach the point where
            // the key is cleared.
            if (PlayerPrefs.HasKey(_currentDownloadingFileKey))
            {
                var lastDlFile = PlayerPrefsSerializer.Get<string>(_currentDownloadingFileKey);

                if (File.Exists(lastDlFile))
                {
                    //Should always delete the file in temp except if it doesn't exist
                    //The if statement is just a safety check
                    //If the delete fails, we just stop the download - Nothing we can do
                    if (DeleteFile(lastDlFile, setStateOnFailure: true))
                    {
                        //We have to stop the download as we don't know why the last download failed.. it's possible it was cancelled.
                        //The file hasn't fully downloaded yet
                        return false;
                    }
                }
            }
            
            // Set before the stream opens, so the key names this file for as long as it may be
            // partial.
            PlayerPrefsSerializer.Set(_currentDownloadingFileKey, fullFilePath);
            
            if (!CreateDirectory(Path.GetDirectoryName(fullFilePath), setStateOnFailure: true))
            {
                //We couldnt create the necessary folders, not much we can do.
                return false;
            }

            try
            {
                // The stream is polled rather than awaited, and the loop yields one frame between
                // checks.
                _currentDownloadRequest = _portalHelper.StreamPublishedFile(
                    projectId, serverFilePath, fullFilePath, token);

                // Sampling is paced by wall-clock time, every 0.25 seconds, independent of the
                // frame rate.
                var nextInstantaneousProgressUpdate = DateTime.UtcNow.AddSeconds(0.25f);
                var elapsed = 0L;

                while (!_currentDownloadRequest.Finished)
                {
                    token.ThrowIfCancellationRequested();

                    if (DateTime.UtcNow >= nextInstantaneousProgressUpdate)
                    {
                        // Stores the bytes counted in the window that just closed. The modulo
                        // wraps the index, so the oldest of the ten slots is overwritten.
                        _samples[_sampleIndex % _samples.Length] = elapsed;
                        _sampleIndex++;

                        // Advancing from the previous deadline rather than from now keeps the
                        // windows 0.25 seconds apart even when frames arrive late.
                        nextInstantaneousProgressUpdate = nextInstantaneousProgressUpdate.AddSeconds(0.25f);
                        elapsed = 0;

                        // Until ten windows exist, only the filled slots are averaged, so empty
                        // slots do not drag the first readings down.
                        var steps = Math.Min(_sampleIndex, _samples.Length);
                        var sample = 0L;

                        for (int i = 0; i < steps; i++)
                        {
                            sample += _samples[i];
                        }

                        // The factor 4 turns an average per quarter second into bytes per second.
                        // Example: windows of 1000 and 2000 bytes give steps = 2 and a rate of 4 *
                        // 3000 / 2 = 6000.
                        _downloadRate = 4 * sample / steps;
                    }

                    // Taken before _fileProgress is overwritten, so the difference is the bytes
                    // received since the previous frame.
                    var progressDif = _currentDownloadRequest.CurrentProgress - _fileProgress;
                    elapsed += progressDif;

                    _fileSize = _currentDownloadRequest.FileSize;
                    _fileProgress = _currentDownloadRequest.CurrentProgress;

                    await Awaiters.NextFrame;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                var message = $"Failed to download the file to '{Path.GetDirectoryName(fullFilePath)}' - {e.Message ?? e.GetType().FullName}";
                Log.Error(message);
                SetState(ProjectDownloadState.Error, message);

                return false;
            }
            finally
            {
                // Runs on success, failure and cancel, and logs the stream's final status whenever
                // a stream was created.
                if (_currentDownloadRequest != null)
                {
                    Log.Info("'{0}' - '{1}'", _currentDownloadRequest.Status, _currentDownloadRequest.StatusMessage);
                }
            }

            if (_currentDownloadRequest.Downloaded)
            {
                PlayerPrefs.DeleteKey(_currentDownloadingFileKey);
                _currentDownloadRequest = null;
                return true;
            }
            else
            {
                //Can't do much about this here
                if (DeleteFile(fullFilePath, setStateOnFailure: false))
                {
                    PlayerPrefs.DeleteKey(_currentDownloadingFileKey);
                }

                // Separates lost connectivity from a failure reported by the stream in the message
                // shown to the user.
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    SetState(ProjectDownloadState.Error, "File download failed, internet connection lost");
                }
                else
                {
                    SetState(ProjectDownloadState.Error, "File download failed with status code '{0}'".Fmt(_currentDownloadRequest.StatusMessage));
                }

                _currentDownloadRequest = null;
                return false;
            }
        }

        /// <summary>
        /// Walks every file under the directory, recursively, and deletes each one whose relative
        /// path matches no manifest path, ignoring case. Example: with manifest path 'a.txt', a
        /// file 'A.TXT' is kept and 'old.txt' is deleted. The first failed delete sets Error and
        /// stops the walk.
        /// </summary>
        bool DeleteUnusedProjectFiles(List<string> normalizedLocalFilePaths, string fullProjectDirectoryPath)
        {
            foreach (var fullOldFilePath in Directory.EnumerateFiles(fullProjectDirectoryPath, "*", SearchOption.AllDirectories))
            {
                var localOldFilePath = PathUtil.GetRelativePath(
                    fullOldFilePath, fullProjectDirectoryPath);

                if (!normalizedLocalFilePaths.Exists(path =>
                        StringComparer.OrdinalIgnoreCase.Equals(path, localOldFilePath)))
                {
                    Log.Info("Deleting '{0}'", localOldFilePath);

                    SetState(ProjectDownloadState.Downloading, $"Deleting '{fullOldFilePath}'...");
                    if (!DeleteFile(fullOldFilePath, setStateOnFailure: true))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves both paths and checks that the target begins with the directory plus a trailing
        /// separator. Example: directory '/p/proj' gives root '/p/proj/'; '/p/proj/../x' resolves
        /// to '/p/x' and fails, and '/p/project2/a' fails because the separator is part of the
        /// prefix. The check is case-sensitive, and the directory itself does not count as inside.
        /// </summary>
        static bool IsPathInsideDirectory(string fullPath, string directoryPath)
        {
            var root = Path.GetFullPath(directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(fullPath);
            return target.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sets phase and message together, so the UI never pairs a message with the wrong phase.
        /// </summary>
        void SetState(ProjectDownloadState newState, string newMessage = null)
        {
            _downloadState = newState;
            _message = newMessage;
        }

        /// <summary>
        /// Wraps File.Move and turns each exception into a logged false. setStateOnFailure decides
        /// whether the failure also becomes the run's Error state.
        /// </summary>
        bool MoveFile(string fromPath, string toPath, bool setStateOnFailure)
        {
            try
            {
                File.Move(fromPath, toPath);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                var message = "Failed to move '{0}' to '{1}' - Directory '{0}' not found".Fmt(fromPath, toPath);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                var message = "Failed to move '{0}' to '{1}' - Unathorized access".Fmt(fromPath, toPath);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch(Exception e)
            {
                var message = "Failed to move '{0}' to '{1}' - {2}".Fmt(fromPath, toPath, e.Message ?? e.GetType().FullName);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern as MoveFile, for a whole directory tree.
        /// </summary>
        bool MoveDirectory(string fromDir, string toDir, bool setStateOnFailure)
        {
            try
            {
                Directory.Move(fromDir, toDir);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                var message = "Failed to move '{0}' to '{1}' - Directory '{0}' not found".Fmt(fromDir, toDir);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                var message = "Failed to move '{0}' to '{1}' - Unathorized access".Fmt(fromDir, toDir);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (Exception e)
            {
                var message = "Failed to move '{0}' to '{1}' - {2}".Fmt(fromDir, toDir, e.Message ?? e.GetType().FullName);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
        }

        /// <summary>
        /// Moves every file from fromDir into toDir, keeping relative paths. If toDir is missing,
        /// its parent is created and the whole directory is moved in one step. Otherwise files are
        /// moved one by one and the emptied source folders remain. It stops at the first failure
        /// with Error set.
        /// </summary>
        bool MergeDirectory(string fromDir, string toDir, bool setStateOnFailure)
        {
            //We use this method as we just want to update the project.
            //Storage is cheap, so we'll leave our empty directories.
            //This also leaves us with more flexibility in how the creator
            //structure their own project.

            if (!Directory.Exists(toDir))
            {
                if (!CreateDirectory(Path.GetDirectoryName(toDir), true))
                {
                    return false;
                }

                if (!MoveDirectory(fromDir, toDir, true))
                {
                    return false;
                }

                return true;
            }

            foreach (var fromPath in Directory.EnumerateFiles(fromDir, "*", SearchOption.AllDirectories))
            {
                //Get the file's path relative to it's parent directory
                //This is necessary as we want to preserve the folder structure if it isn't
                //already there
                var relFilePath = PathUtil.GetRelativePath(fromPath, fromDir);

                //Combine it with the destination directory path
                var toPath = PathUtil.Combine(toDir, relFilePath);

                // File.Move does not overwrite an existing file, so an existing target is deleted
                // first.
                if (File.Exists(toPath))
                {
                    if (!DeleteFile(toPath, true))
                    {
                        return false;
                    }
                }

                // Recreates subfolders that exist only in the download, e.g. a new 'Art/Sprites'
                // folder.
                if (!CreateDirectory(Path.GetDirectoryName(toPath), true))
                {
                    return false;
                }

                if (!MoveFile(fromPath, toPath, true))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Directory.CreateDirectory creates all missing parents and succeeds if the folder already
        /// exists. Failures return false and, when asked, set Error.
        /// </summary>
        bool CreateDirectory(string fullDirectoryPath, bool setStateOnFailure)
        {
            try
            {
                Directory.CreateDirectory(fullDirectoryPath);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                var message = $"Failed to create folder '{Path.GetDirectoryName(fullDirectoryPath)}' - Directory not found";
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                var message = $"Failed to create folder '{Path.GetDirectoryName(fullDirectoryPath)}' - Unathorized access";
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (Exception e)
            {
                var message = $"Failed to create folder '{Path.GetDirectoryName(fullDirectoryPath)}' - {e.Message ?? e.GetType().FullName}";
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively, contents included.
        /// </summary>
        bool DeleteDirectory(string fullDirectoryPath, bool setStateOnFailure)
        {
            try
            {
                Directory.Delete(fullDirectoryPath, true);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                var message = "Failed to delete '{0}' - Unathorized access".Fmt(fullDirectoryPath);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (Exception e)
            {
                var message = "Failed to delete '{0}' - {1}".Fmt(fullDirectoryPath, e.Message ?? e.GetType().FullName);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
        }

        /// <summary>
        /// File.Delete does not throw for a file that is already absent, so that case returns true.
        /// </summary>
        bool DeleteFile(string fullFilePath, bool setStateOnFailure)
        {
            try
            {
                File.Delete(fullFilePath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                var message = "Failed to delete '{0}' - Unathorized access".Fmt(fullFilePath);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
            catch (Exception e)
            {
                var message = "Failed to delete '{0}' - {1}".Fmt(fullFilePath, e.Message ?? e.GetType().FullName);
                Log.Error(message);

                if (setStateOnFailure)
                {
                    SetState(ProjectDownloadState.Error, message);
                }
                return false;
            }
        }

        /// <summary>
        /// Zenject factory: Create(string, int) supplies the project directory and project id for
        /// the constructor, and the container injects the other dependencies.
        /// </summary>
        public class Factory : PlaceholderFactory<string, int, ProjectDownloader>
        {
        }
    }
}
