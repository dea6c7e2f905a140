/*
 * Downloads an installer over HTTP into a temporary file while progress popups show how far it has
 * got. StartDownload registers and shows the popups, hands DownloadInstaller to the async
 * processor, then waits for whichever of the complete or cancel streams fires first. The download
 * loop writes reactive properties for progress, size and rate, and their subscriptions only set
 * dirty flags. Tick, called every frame, then pushes the values to all registered popups in one
 * pass. The download and installer paths are fields written by the background download and read by
 * StartDownload, and each download overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class InstallerDownloadController : DisposableCollectorBase, IInitializable, ITickable
    {
        public enum ViewState
        {
            Downloading,
            Complete
        }

        /// <summary>
        /// Progress and rate are recalculated at most once per this many milliseconds.
        /// </summary>
        const double _sampleTimeWaitMs = 250;
        /// <summary>
        /// One MiB, used both as the read buffer size and as the FileStream's internal buffer size.
        /// </summary>
        const int _bufferSize = (1024 * 1024);

        readonly ReactiveProperty<ViewState> _viewState = new ReactiveProperty<ViewState>();
        readonly ReactiveProperty<string> _displayText = new ReactiveProperty<string>();
        readonly ReactiveProperty<float> _fileProgress = new ReactiveProperty<float>();
        readonly ReactiveProperty<long> _fileSize = new ReactiveProperty<long>();
        readonly ReactiveProperty<long> _downloadRate = new ReactiveProperty<long>();
        /// <summary>
        /// Carries true once the installer is in place and false on any failure; StartDownload only
        /// takes the first value.
        /// </summary>
        readonly Subject<bool> _completeStream = new Subject<bool>();
        /// <summary>
        /// Fired by a popup's cancel button and by cancellation inside DownloadFile.
        /// </summary>
        readonly Subject _cancelStream = new Subject();
        readonly List<InstallerDownloadPopup> _activeViews = new List<InstallerDownloadPopup>();
        /// <summary>
        /// Ring buffer of the most recent download speed samples in bytes per second, averaged by
        /// CalculateDownloadSpeed.
        /// </summary>
        readonly double[] _samples = new double[40];

        readonly ICommonPopupHandler _popupHandler;
        readonly PopupController _popupController;
        readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Each flag is set by a property subscription and cleared by Tick after it redraws.
        /// </summary>
        bool _viewStateDirty;
        bool _isFileDirty;
        bool _isDirty;
        int _sampleIndex;

        string _downloadPath;
        string _installerExePath;

        public InstallerDownloadController(
            ICommonPopupHandler popupHandler,
            PopupController popupController,
            AsyncProcessor asyncProcessor)
        {
            _popupHandler = popupHandler;
            _popupController = popupController;
            _asyncProcessor = asyncProcessor;
        }

        //Zenject
        public void Initialize()
        {
            // A ReactiveProperty pushes its current value on subscribe, so every flag starts true
            // and the first Tick draws the initial state; AddTo ties each subscription to this
            // collector's disposal.
            _viewState.Subscribe(_ =>  { _viewStateDirty = true; }).AddTo(this);
            _displayText.Subscribe(_ => { _isFileDirty = true; }).AddTo(this);
            _fileProgress.Subscribe(_ => { _isDirty = true; }).AddTo(this);
            _fileSize.Subscribe(_ => { _isDirty = true; }).AddTo(this);
            _downloadRate.Subscribe(_ => { _isDirty = true; }).AddTo(this);

        }

        public void Tick()
        {
            // Batches any number of property changes between frames into a single UI update.
            if (_isDirty || _isFileDirty || _viewStateDirty)
            {
                var downloadRateDisplay = $"{HumanReadableUtil.GetBytes(_downloadRate.Value, 2) + "/s"}";
                // Progress is a percentage from 0 to 100, so a 200 MB file at 25 gives 50 MB shown
                // as downloaded.
                var downloadProgressDisplay = $"{HumanReadableUtil.GetBytes((long)(_fileSize.Value * (_fileProgress.Value / 100)), 2)}";
                var downloadSizeDisplay = $"{HumanReadableUtil.GetBytes(_fileSize.Value, 2)}";

                // Without a known size, such as a missing Content-Length, only the rate is shown.
                var speedAndTimeLeft = _fileSize.Value > 0
                    ? string.Format("{0} | {1} of {2}",
                        downloadRateDisplay, downloadProgressDisplay, downloadSizeDisplay)
                    : downloadRateDisplay;

                foreach (var view in _activeViews)
                {
                    // The popup state is only reapplied when it changed, while the bar and texts
                    // are rewritten on any change.
                    if (_viewStateDirty)
                    {
                        view.SetState(_viewState.Value);
                    }

                    view.Panel.Progressbar.Value = _fileProgress.Value/100f;
                    view.Panel.FileCount.Text = string.Format("{0:0.0} %", _fileProgress.Value);
                    view.Panel.SpeedAndTimeLeft.Text = speedAndTimeLeft;
                }
                
                // Flags are cleared only after every view is updated, so all views see the same
                // values.
                _viewStateDirty = false;
                _isFileDirty = false;
                _isDirty = false;
            }
        }

        public void RegisterView(InstallerDownloadPopup view)
        {
            _activeViews.Add(view);

            // The subscription lives as long as the view, so a destroyed popup stops raising
            // cancels.
            view.OnCancelSubject
                .Subscribe(_ => OnCloseClicked()).AddTo(view);
        }

        public void UnregisterView(InstallerDownloadPopup view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the download popups while the installer downloads. Completes with the installer's
        /// path; after a failure, with the download's path once the user closes the popup; a
        /// cancel press throws OperationCanceledException.
        /// </summary>
        public async Task<string> StartDownload(string url, CancellationToken token)
        {
            // The linked source lets a cancel press stop the download without cancelling the
            // caller's token, while the caller's token still stops it too.
            using var downloadSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            var popups = _popupController.GetInstallerDownloadPopups();
            foreach (var popup in popups)
            {
                RegisterView(popup);
                popup.Show();
            }

            // Cleared so a path from an earlier run is not returned.
            _installerExePath = null;
            // Both tasks are created before the download starts because Subjects do not replay, so
            // an early emission would otherwise be missed.
            var completeTask = _completeStream.Take(1).ToTask(token);
            var cancelTask = _cancelStream.Take(1).ToTask(token);
            _asyncProcessor.Process(DownloadInstaller(url, downloadSource.Token));

            try
            {
                // A cancel that arrives first stops the background download and surfaces as
                // OperationCanceledException.
                if (await Task.WhenAny(completeTask, cancelTask) == cancelTask)
                {
                    downloadSource.Cancel();
                    throw new OperationCanceledException();
                }

                // On false the error stays on screen and the method waits until the user presses
                // close, which fires the cancel stream.
                if (await completeTask)
                {
                    return _installerExePath;
                }

                await cancelTask;
                return _downloadPath;
            }
            finally
            {
                // Runs on every exit path, including the thrown cancellation, so the popups are
                // always unregistered and closed.
                foreach (var popup in popups)
                {
                    UnregisterView(popup);
                    popup.Close(true);
                }
            }
        }

        async Task DownloadInstaller(string url, CancellationToken token)
        {
            // GetTempFileName creates the empty file that the download then overwrites.
            _downloadPath = System.IO.Path.GetTempFileName();

             _downloadRate.Value = 0;
             SetState(ViewState.Downloading, "Downloading update...");

            // DownloadFile returns false for cancellation and for errors during the read loop; a
            // failed request or non-success status throws before that loop and leaves this method.
            if (!await DownloadFile(_downloadPath, url, token))
            {
                var errorMsg = "Failed to download the update";

                Log.Error(errorMsg);
                SetState(ViewState.Complete, errorMsg);

                _completeStream.OnNext(false);

                return;
            }

            // For example a temp file tmpAB12.tmp becomes tmpAB12.exe in the same folder.
            _installerExePath = System.IO.Path.ChangeExtension(_downloadPath, ".exe");

            // MoveFile has already shown the error, so only the failure result needs to be raised
            // here.
            if (!MoveFile(_downloadPath, _installerExePath, true))
            {
                _completeStream.OnNext(false);

                return;
            }

            var successMsg = "Successfully finished downloading update";
            Log.Info(successMsg);
            SetState(ViewState.Complete, successMsg);
            _completeStream.OnNext(true);
        }

        async Task<bool> DownloadFile(string localPath, string url, CancellationToken token)
        {
            // The infinite timeout keeps a long download from being cut off by HttpClient's
            // default timeout; the token checked in the loop stops it instead.
            using var client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks rather than buffered in memory.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length becomes 0, which turns off the percentage.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            _fileProgress.Value = 0f;
            _fileSize.Value = totalBytes;


            using var contentStream = await response.Content.ReadAsStreamAsync();
            {
                // Setup buffer to read file contents
                var buffer = new byte[_bufferSize];
                var isMoreToRead = true;
                long totalBytesRead = 0;
                long totalBytesLastSample = 0;
                var nextSampleTime = DateTime.UtcNow.AddMilliseconds(_sampleTimeWaitMs);
                var prevSampleTime = DateTime.UtcNow;
                try
                {
                    using var fileStream = new System.IO.FileStream(
                        localPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, _bufferSize,
                        true);
                    {
                        // Loop until all data is read
                        do
                        {
                            // The token is checked once per chunk; the exception lands in the
                            // catch below.
                            token.ThrowIfCancellationRequested();

                            var bytesRead = await contentStream.ReadAsync(buffer);
                            totalBytesLastSample += bytesRead;
                            totalBytesRead += bytesRead;

                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));

                            // A zero-byte read marks the end of the stream.
                            if (bytesRead == 0)
                            {
                                isMoreToRead = false;
                            }
                            else if (DateTime.UtcNow >= nextSampleTime)
                            {
                                // Periodically calculate download speed and update the UI
                                _fileProgress.Value = totalBytes > 0
                                    ? (float)Math.Round(((float)totalBytesRead / totalBytes * 100), 2)
                                    : 0f;
                                CalculateDownloadSpeed(totalBytesLastSample, prevSampleTime);
                                totalBytesLastSample = 0;

                                prevSampleTime = DateTime.UtcNow;
                                // Advanced from its previous value rather than from now, so after
                                // a slow chunk the following chunks sample right away until the
                                // schedule catches up.
                                nextSampleTime = nextSampleTime.AddMilliseconds(_sampleTimeWaitMs);
                            }
                        }
                        while (isMoreToRead);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Handle cancellation
                    _cancelStream.OnNext(Unit.Default);
                    // Firing the cancel stream makes StartDownload cancel and throw instead of
                    // waiting for a close press.
                    return false;
                }
                catch (Exception)
                {
                    // Handle other possible exceptions
                    if (Application.internetReachability == NetworkReachability.NotReachable)
                    {
                        // The error text stays on the popup until the user closes it.
                        SetState(ViewState.Complete, "File download failed, internet connection lost");
                    }
                    else
                    {
                        SetState(ViewState.Complete, "File download failed");
                    }
                    return false;
                }
            }
            return true;
        }

        bool MoveFile(string fromPath, string toPath, bool setStateOnFailure)
        {
            try
            {
                System.IO.File.Move(fromPath, toPath);
                return true;
            }
            catch (Exception e)
            {
                // Two common exception types get readable text, and other exceptions use their
                // message.
                var error = $"Failed to move '{fromPath}' to '{toPath}' - " +
                (
                    e is System.IO.DirectoryNotFoundException
                        ? "Either the target or source directory was not found"
                    : e is UnauthorizedAccessException
                        ? "Unauthorized access"
                    : e.Message ?? e.GetType().FullName
                );

                Log.Error($"{error}\nError: {e}");

                if (setStateOnFailure)
                {
                    SetState(ViewState.Complete, error);
                }

                return false;
            }
        }

        void CalculateDownloadSpeed(long sampleBytesDownloaded, DateTime prevSampleTime)
        {
            var timeDelta = (DateTime.UtcNow - prevSampleTime).TotalMilliseconds;
            // Scales the bytes to one second; for example 3,000,000 bytes over 250 ms gives
            // 3,000,000 × 4 = 12,000,000 bytes per second.
            var speedInBytes = sampleBytesDownloaded * (1000 / timeDelta);

            // The modulo wraps the index, so after the buffer fills each new sample replaces the
            // oldest one.
            _samples[_sampleIndex % _samples.Length] = speedInBytes;

            _sampleIndex += 1;

            // Until the buffer fills, the unused slots are zero, so dividing by the sample count
            // gives the exact mean, for example samples of 10 and 20 give 15; after that it is a
            // rolling mean of the latest samples.
            _downloadRate.Value = (long)(_samples.Sum() / Math.Min(_sampleIndex, _samples.Length));
        }

        void SetState(ViewState newState, string newMessage)
        {
            _viewState.Value = newState;
            // Messages are shown uppercased.
            _displayText.Value = newMessage.ToUpper();
        }

        void OnCloseClicked()
        {
            // During a download this cancels it, and after a failure it releases StartDownload so
            // it can return.
            _cancelStream.OnNext(Unit.Default);
        }
    }
}
