/*
 * Shows an image, a video or plain text with an optional caption inside a ContentWindow. The
 * constructor adds an AudioSource and a VideoPlayer to the window root, plus a raw image with an
 * aspect fitter for textures. It ties the click, hover and resize subscriptions to the content
 * window's lifetime. Each Show call first chooses overlap or split layout (split when a caption is
 * present), then runs Cleanup to stop playback and return the previous render texture, and then
 * fills in the title and caption. Video playback starts only in the prepare-completed callback.
 * Texture changes and resizes schedule a relayout one frame later, cancelling any pending one.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using System;
using System.Threading;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace ModestTree.Mellevo.Explorer
{
    public class DisplayInfoWindow : IDisposable
    {
        /// <summary>
        /// Gap subtracted when sizing the split caption panel.
        /// </summary>
        private const float Padding = 10f;

        private readonly MgAspectRatioFitter _aspectRatioFitter;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ContentWindow _contentWindow;
        private readonly MgRawImage _rawImage;
        private readonly VideoPlayer _videoPlayer;
        private readonly AudioSource _audio;

        /// <summary>
        /// Selects which panel hosts the raw image and which caption panel is active. Write it only
        /// through UseSplitMode.
        /// </summary>
        private bool _isSplitMode;
        /// <summary>
        /// Temporary render texture created when a video finishes preparing and returned in
        /// Cleanup; null otherwise.
        /// </summary>
        private RenderTexture _texture;
        /// <summary>
        /// Holds the last non-null settings. A later ShowVideo with null settings leaves the old
        /// value here.
        /// </summary>
        private MediaSettings _mediaSettings;
        /// <summary>
        /// Cancels a pending relayout so only the latest one runs.
        /// </summary>
        private CancellationTokenSource _relayoutToken;

        public ContentWindow Window => _contentWindow;
        /// <summary>
        /// Toggles the two panels and reparents the raw image. Set it before Show so the caption
        /// panel toggles see the new mode.
        /// </summary>
        private bool UseSplitMode
        {
            set
            {
                _isSplitMode = value;
                _contentWindow.View.OverlapPanel.gameObject.SetActive(!_isSplitMode);
                _contentWindow.View.SplitPanel.gameObject.SetActive(_isSplitMode);
                LayoutRawImage();
            }
        }

        public ContentWindow.ContentView View => _contentWindow?.View;
        public DisplayInfoWindow(AsyncProcessor asyncProcessor, ContentWindow contentWindow)
        {
            _asyncProcessor = asyncProcessor;
            _contentWindow = contentWindow;
            // The content window must already be injected here, since InitializeView uses its
            // view.
            _contentWindow.InitializeView();

            _audio = _contentWindow.View.RootPanel.gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;

            _videoPlayer = _contentWindow.View.RootPanel.gameObject.AddComponent<VideoPlayer>();
            // The new object has no parent until LayoutRawImage, reached through UseSplitMode at
            // the end of the constructor, moves it into the view.
            var rawImageRoot = new GameObject("VideoPlayerRawImage");
            _aspectRatioFitter = rawImageRoot.AddComponent<MgAspectRatioFitter>();
            _rawImage = rawImageRoot.AddComponent<MgRawImage>();

            _aspectRatioFitter.AspectHAlign = MgAspectRatioFitter.AspectRatioHAlign.Center;
            _aspectRatioFitter.AspectVAlign = MgAspectRatioFitter.AspectRatioVAlign.Center;

            _videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            // Routes audio track 0 through _audio; only one track is controlled.
            _videoPlayer.EnableAudioTrack(0, true);
            _videoPlayer.SetTargetAudioSource(0, _audio);

            _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            _videoPlayer.aspectRatio = VideoAspectRatio.Stretch;
            _videoPlayer.playOnAwake = false;
            _videoPlayer.isLooping = true;
            _videoPlayer.prepareCompleted += VideoPlayerPrepareCompleted;
            _videoPlayer.loopPointReached += VideoPlayerLoopReached;
            _videoPlayer.controlledAudioTrackCount = 1;

            var control = _rawImage.GetOrAddComp<MgControl>();
            // AddTo(_contentWindow) ends these subscriptions when the content window is disposed.
            control.Events.PointerClick.Subscribe(_ => ToggleButton()).AddTo(_contentWindow);
            control.Events.PointerEnter.Subscribe(OnMouseEnterStream).AddTo(_contentWindow);
            control.Events.PointerExit.Subscribe(_ => OnMouseExitStream()).AddTo(_contentWindow);

            _contentWindow.WindowResizedStream.Subscribe(_ => OnWindowResized()).AddTo(_contentWindow);

            // The window starts hidden; the first Show call makes it visible.
            _contentWindow.View.RootPanel.gameObject.SetActive(false);
            UseSplitMode = false;
        }
        /// <summary>
        /// Cancels a pending relayout before the window and its view go away, since the relayout
        /// reads the view.
        /// </summary>
        public void Dispose()
        {
            _relayoutToken?.CancelAndDispose();
            _relayoutToken = null;
            _contentWindow.Dispose();
        }

        public void SetSizeAndAlignment(float? width, float? height, ActionData.PopupAlignment? alignment)
        {
            if (width.HasValue || height.HasValue)
            {
                // A missing dimension takes a default. For example, width 800 with height null
                // gives 800x300, which RefreshLayout then clamps. Alignment runs after the size so
                // centering uses the new size.
                var size = new Vector2(width ?? 600f, height ?? 300f);
                _contentWindow.SetSize(size);
            }

            if (alignment.HasValue)
                _contentWindow.SetAlignment(alignment.Value);
        }

        public void ShowVideo(string url, MediaSettings mediaSettings, string title, string caption)
        {
            // Mode is set before Cleanup and Show so the caption panel toggles use it.
            UseSplitMode = !string.IsNullOrEmpty(caption);

            Cleanup();
            Show(title, caption);
            // The URL and settings must be set before Prepare; playback starts in
            // VideoPlayerPrepareCompleted.
            SetVideoPlayerConfig(url, mediaSettings);
            Prepare();
        }

        public void ShowImage(Texture2D texture, string title, string caption)
        {
            UseSplitMode = !string.IsNullOrEmpty(caption);

            Cleanup();
            Show(title, caption);

            SetTexture(texture);
        }

        public void ShowInfo(string title, string caption)
        {
            UseSplitMode = false;

            Cleanup();
            Show(title, caption);
        }

        public void Hide()
        {
            Cleanup();
            _contentWindow.Hide();
        }

        private void LayoutRawImage()
        {
            // Making the raw image the first child draws it beneath its siblings. Play and Pause
            // are reparented onto it and centered over it.
            var root = _isSplitMode ? _contentWindow.View.SplitRawImage : _contentWindow.View.OverlapRawImage;
            _rawImage.RectTransform.SetParent(root.transform);
            _rawImage.RectTransform.SetAsFirstSibling();
            _rawImage.RectTransform.FillToParent();

            _contentWindow.View.Play.RectTransform.SetParent(_rawImage.RectTransform);
            _contentWindow.View.Play.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center);
            _contentWindow.View.Play.RectTransform.SetRect(VertAnchor.Center, VertEdge.Center);

            _contentWindow.View.Pause.RectTransform.SetParent(_rawImage.RectTransform);
            _contentWindow.View.Pause.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center);
            _contentWindow.View.Pause.RectTransform.SetRect(VertAnchor.Center, VertEdge.Center);

            // Reparenting can alter the local scale, so it is reset.
            _rawImage.RectTransform.localScale = Vector3.one;
        }

        private void OnWindowResized()
        {
            _aspectRatioFitter.ForceUpdateRect ();
            TriggerRelayout();
        }

        private void TriggerRelayout()
        {
            // Cancels the previous request so several triggers in one frame lead to a single
            // update.
            _relayoutToken?.CancelAndDispose();
            _relayoutToken = new CancellationTokenSource();
            _asyncProcessor.Process(RelayoutTextScrollPanelAsync(_relayoutToken.Token));
        }

        private async Task RelayoutTextScrollPanelAsync(CancellationToken token)
        {
            // Waits a frame so the rects reflect the latest size and aspect changes before they
            // are read.
            await Awaiters.NextFrame;
            token.ThrowIfCancellationRequested();

            // For example, a host 500 high with an image 300 high leaves 190 for the caption. Only
            // the split scroll panel is resized, even in overlap mode.
            var newHeight = (_isSplitMode ? _contentWindow.View.SplitRawImage.RectTransform.rect.height : _contentWindow.View.OverlapRawImage.RectTransform.rect.height) - _rawImage.RectTransform.rect.height - Padding;
            _contentWindow.View.SplitScrollPanel.RectTransform.sizeDelta = new Vector2(0, newHeight);
        }

        private void Show(string title, string caption)
        {
            _contentWindow.Show();
            // Clears any image so the overlap text shows; ShowImage sets its texture afterwards.
            SetTexture(null);

            // An empty or null title falls back to the literal "Title".
            var titleValue = string.IsNullOrEmpty(title) ? "Title" : title;
            _contentWindow.View.TitleText.SetTextWithEllipsis(titleValue);

            var captionValue = caption ?? string.Empty;
            _contentWindow.View.SplitTextContent.Text = captionValue;
            _contentWindow.View.OverlapTextContent.Text = captionValue;

            // At most one scroll panel is active, and only when the caption is non-empty.
            _contentWindow.View.SplitScrollPanel.gameObject.SetActive(!string.IsNullOrEmpty(captionValue) && _isSplitMode);
            _contentWindow.View.OverlapScrollPanel.gameObject.SetActive(!string.IsNullOrEmpty(captionValue) && !_isSplitMode);

            if (!string.IsNullOrEmpty(captionValue))
            {
                // Resets the scroll position for the new caption.
                _contentWindow.View.SplitScrollPanel.VerticalScrollbar.Value = 1;
                _contentWindow.View.OverlapScrollPanel.VerticalScrollbar.Value = 1;
            }
        }

        private void ToggleButton()
        {
            // Clicks are ignored until the video has prepared.
            if (!_videoPlayer.isPrepared)
                return;

            // Pausing shows the Play icon, and resuming shows the Pause icon.
            if (_videoPlayer.isPlaying)
            {
                _videoPlayer.Pause();
                SetPlayPauseButtonVisible(true, false);
            }
            else
            {
                _videoPlayer.Play();
                SetPlayPauseButtonVisible(false, true);
            }
        }

        private void OnMouseEnterStream(IMgPointerEnterArgs args)
        {
            // Hover shows the Pause icon only while playing; leaving hides both icons.
            if (!_videoPlayer.isPlaying)
                return;
            
            SetPlayPauseButtonVisible(false, true);
        }

        private void OnMouseExitStream()
        {
            if (!_videoPlayer.isPlaying)
                return;
            
            SetPlayPauseButtonVisible(false, false);
        }

        private void SetPlayPauseButtonVisible(bool playState, bool pauseState)
        {
            _contentWindow.View.Play.gameObject.SetActive(playState);
            _contentWindow.View.Pause.gameObject.SetActive(pauseState);
        }

        private void VideoPlayerPrepareCompleted(VideoPlayer source)
        {
            // Cleanup before each ShowVideo returns any earlier texture, which this assertion
            // relies on.
            Assert.That(_texture == null);
            // The render texture matches the video's own dimensions.
            _texture = RenderTexture.GetTemporary(source.texture.width, source.texture.height);
            _texture.name = "PlayerUiVideo";
            SetTexture(_texture);

            source.targetTexture = _texture;

            if (UnityPlatformHelper.IsWebGL)
            {
                // On WebGL, mute is also set per audio track after preparing, using the stored
                // settings or false.
                for (ushort i = 0; i < source.audioTrackCount; i++)
                    source.SetDirectAudioMute(i, _mediaSettings?.Mute ?? false);
            }

            // Plays automatically; the icons stay hidden until hover or click.
            source.Play();
        }

        private void VideoPlayerLoopReached(VideoPlayer source)
        {
            // Only a non-looping video shows the Play icon at its end.
            if (!_videoPlayer.isLooping)
                SetPlayPauseButtonVisible(true, false);
        }

        private void SetVideoPlayerConfig(string url, MediaSettings mediaSettings)
        {
            _videoPlayer.url = url;
            if (mediaSettings != null)
            {
                _mediaSettings = mediaSettings;

                // A missing playback mode loops; any mode other than Loop plays once.
                _videoPlayer.isLooping = !mediaSettings.PlaybackMode.HasValue || mediaSettings.PlaybackMode.Value == MediaSettings.PlaybackModes.Loop;
                _audio.mute = mediaSettings.Mute ?? false;

                if (UnityPlatformHelper.IsWebGL)
                {
                    for (ushort i = 0; i < _videoPlayer.audioTrackCount; i++)
                        _videoPlayer.SetDirectAudioMute(i, mediaSettings.Mute ?? false);
                }
            }
            else
            {
                // Null settings mean loop and unmuted, but _mediaSettings keeps the earlier value.
                _videoPlayer.isLooping = true;
                _audio.mute = false;
            }
        }

        private void SetTexture(Texture texture)
        {
            _rawImage.texture = texture;
            
            // A null texture hides both image objects and shows the overlap text instead.
            _rawImage.gameObject.SetActive(texture != null);
            _contentWindow.View.OverlapRawImage.gameObject.SetActive(texture != null);
            _contentWindow.View.OverlapTextContent.gameObject.SetActive(texture == null);

            if (texture != null)
            {
                // For example, 1920x1080 gives an aspect ratio of about 1.78.
                _aspectRatioFitter.AspectRatio = (float)texture.width / (float)texture.height;
            }
            else
            {
                var sizeDelta = _rawImage.RectTransform.sizeDelta;
                // Collapsing the image height lets the relayout give the caption the whole host
                // height.
                _rawImage.RectTransform.sizeDelta = new Vector2(sizeDelta.x, 0f);
                _aspectRatioFitter.AspectRatio = 1f;
            }

            _rawImage.color = texture != null ? Color.white : Color.clear;
            TriggerRelayout();
        }

        private void Prepare()
        {
            _videoPlayer.Prepare();
        }

        private void Cleanup()
        {
            // Playback is stopped and the image cleared before the target texture is released, so
            // the image no longer references it.
            _videoPlayer.Stop();
            SetTexture(null);
            if (_videoPlayer.targetTexture != null)
                _videoPlayer.targetTexture.Release();
            _videoPlayer.targetTexture = null;
            // Hides both icons until the next video plays or is clicked.
            SetPlayPauseButtonVisible(false, false);

            if (_texture != null)
            {
                RenderTexture.ReleaseTemporary(_texture);
                _texture = null;
            }
        }
    }
}
