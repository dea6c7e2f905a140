/*
 * Loads a video asset by key and wraps it in a handle that owns a child GameObject with a
 * VideoPlayer and an AudioSource. The GetVideoPlayer overloads all lead to the loopVideo/isMuted
 * version, and missing settings default to looping on and sound unmuted. The handle watches the
 * asset's loading state. While loading, it stops playback and clears IsPrepared. Once loaded, it
 * either points the player at the asset URL and prepares it, or, with no URL, shows the asset's
 * image and reports prepared at once. Disposing the handle releases the asset handle and destroys
 * the player objects.
 */
using System;
using UnityEngine;
using UnityEngine.Video;
using UniRx;
using Zenject;
using ModestTree.Util;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Helper class for creating video player handles.
    /// </summary>
    public class VideoPlayerManager : DisposableCollectorBase
    {
        private readonly IAssetManager _assetManager;

        public VideoPlayerManager(IAssetManager assetManager)
        {
            _assetManager = assetManager;
        }

        // Overloaded methods to handle media settings.
        // The default handle method is called if a parameter is missing.
        public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent)
        {
            return GetVideoPlayer(assetKey, parent, loopVideo: true);
        }

        public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, bool loopVideo)
        {
            return GetVideoPlayer(assetKey, parent, loopVideo: loopVideo, isMuted: false);
        }              

        public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, bool loopVideo, bool isMuted)
        {
            var assetHandle = _assetManager.Load<VideoLoadResult>(assetKey);
            return new VideoPlayerHandle(assetHandle, parent, loopVideo, isMuted);
        }

        /// <summary>
        /// Only Loop maps to looping; any other playback mode plays once.
        /// </summary>
        public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, MediaSettings.PlaybackModes playMode, bool isMuted)
        {
            bool loopVideo = playMode == MediaSettings.PlaybackModes.Loop;
            return GetVideoPlayer(assetKey, parent, loopVideo: loopVideo, isMuted: isMuted);
        }

        /// <summary>
        /// A null settings object, or an unset PlaybackMode or Mute, falls back to Loop and
        /// unmuted, the same as the two-argument overload.
        /// </summary>
        public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, MediaSettings mediaSettings)
        {
            var playMode = MediaSettings.PlaybackModes.Loop;
            var isMuted = false;

            if (mediaSettings != null)
            {
                playMode = mediaSettings.PlaybackMode.HasValue ? mediaSettings.PlaybackMode.Value : playMode;
                isMuted = mediaSettings.Mute.HasValue ? mediaSettings.Mute.Value : isMuted;
            }

            return GetVideoPlayer(assetKey, parent, playMode, isMuted);
        }

        /// <summary>
        /// Abstraction layer for video playback, video handle keeps track of a video controller such as timestamp and play/pause. Disposing this handle will immediately submit a request to
        /// Dipose/Forget this video once this handle is no longer needed.
        /// </summary>
        public class VideoPlayerHandle : DisposableCollectorBase
        {
            private readonly AssetHandle<VideoLoadResult> _assetHandle;
            /// <summary>
            /// Becomes true when the player finishes preparing or when the asset turns out to have
            /// no URL, and goes back to false whenever loading restarts.
            /// </summary>
            private readonly ReactiveProperty<bool> _isPrepared = new ReactiveProperty<bool>();

            private Texture2D _missingAsset;
            private GameObject _gameObject;
            private VideoPlayer _videoPlayer;
            private AudioSource _audioSource;
            private Texture _texture;
            private bool _loopVideo = true;
            private bool _isMuted;

            public IReadOnlyReactiveProperty<bool> IsPrepared => _isPrepared;
            public bool IsMuted => _isMuted;
            public bool IsPlaying => _videoPlayer != null ? _videoPlayer.isPlaying : false;
            /// <summary>
            /// Falls back to the asset's image when no video texture has been captured, as happens
            /// for an asset without a URL.
            /// </summary>
            public Texture VideoTexture => _texture != null ? _texture : _missingAsset;
            public double PlaybackTime
            {
                get { return _videoPlayer != null ? _videoPlayer.time : 0; }
                set
                {
                    if (_videoPlayer != null)
                        _videoPlayer.time = value;
                }
            }

            public VideoPlayerHandle(AssetHandle<VideoLoadResult> assetHandle, GameObject parent, bool loopVideo, bool isMuted)
            {
                _assetHandle = assetHandle;
                _loopVideo = loopVideo;
                _isMuted = isMuted;

                _gameObject = new GameObject("Video Player");
                _gameObject.transform.parent = parent.transform;
                _gameObject.transform.localPosition = Vector3.zero;
                _gameObject.transform.localRotation = Quaternion.identity;

                CreateVideoPlayer();
                // CreateVideoPlayer runs before this subscription, so the callback finds the
                // player in place. The subscription is added to the asset handle, so it ends when
                // that handle is disposed.
                _assetHandle.IsLoading.Subscribe(OnIsloadingChanged)
                    .AddTo(_assetHandle);
            }

            public override void Dispose()
            {
                // The asset handle is disposed first, which also ends the loading subscription,
                // and only then are the player objects destroyed.
                _assetHandle.Dispose();
                DestroyVideoPlayer();
                base.Dispose();
            }            

            /// <summary>
            /// Play, Pause and Mute use the player created in the constructor; after Dispose that
            /// player is null.
            /// </summary>
            public void Play()
            {
                _videoPlayer.Play();
            }

            public void Pause()
            {
                _videoPlayer.Pause();
            }

            public void Mute(bool mute)
            {
                // The player's track switch and the AudioSource are both updated, which keeps the
                // two in step.
                _isMuted = mute;

                //we set the first track in audio track since this will be were the video audio is stored
                _videoPlayer.EnableAudioTrack(0, !_isMuted);
                _audioSource.mute = _isMuted;
            }

            /// <summary>
            /// Runs when Prepare completes. The current mute state is applied again, and the
            /// texture is read at this point because the APIOnly render mode exposes frames only
            /// through the player's texture.
            /// </summary>
            void OnVideoPlayerPrepared(VideoPlayer source)
            {
                //we set the first track in audio track since this will be were the video audio is stored
                _videoPlayer.EnableAudioTrack(0, !_isMuted);                
                _audioSource.mute = _isMuted;

                _texture = _videoPlayer.texture;
                _isPrepared.Value = true;
            }

            void DestroyVideoPlayer()
            {
                if (_videoPlayer != null)
                {
                    _videoPlayer.Stop();
                    // The prepare handler is detached before the components are destroyed; the
                    // child GameObject is destroyed whether or not a player existed.
                    _videoPlayer.prepareCompleted -= OnVideoPlayerPrepared;
                    GameObject.Destroy(_videoPlayer);
                    GameObject.Destroy(_audioSource);

                    _videoPlayer = null;
                    _audioSource = null;
                }

                GameObject.Destroy(_gameObject);               
                _texture = null;
            }

            void CreateVideoPlayer()
            {
                _videoPlayer = _gameObject.AddComponent<VideoPlayer>(); 
                _audioSource = _gameObject.AddComponent<AudioSource>();

                _videoPlayer.playOnAwake = true;
                _videoPlayer.renderMode = VideoRenderMode.APIOnly;
                _videoPlayer.isLooping = _loopVideo;

                // Video is routed to audio source for audio control
                _videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
                //only want to set the first track in audio track since this will be were the video audio is stored
                _videoPlayer.EnableAudioTrack(0, true);
                _videoPlayer.SetTargetAudioSource(0, _audioSource);

                _audioSource.playOnAwake = true;
                _audioSource.mute = _isMuted;

                _videoPlayer.prepareCompleted += OnVideoPlayerPrepared;
                _videoPlayer.loopPointReached += OnVideoPlayerLoopReached;
            }

            /// <summary>
            /// Rewinds to time 0 each time the end of the clip is reached, for looping and
            /// non-looping players alike.
            /// </summary>
            void OnVideoPlayerLoopReached(VideoPlayer source)
            {
                source.time = 0;
            }

            /// <summary>
            /// A finished load with null Content changes nothing.
            /// </summary>
            void OnIsloadingChanged(bool isLoading)
            {
                if (isLoading)
                {
                    _videoPlayer?.Stop();
                    _isPrepared.Value = false;
                }
                else if (_assetHandle.Content != null)
                {
                    var loadResult = _assetHandle.Content.Value;


                    // With an empty URL there is nothing to play, so the image stands in and
                    // IsPrepared is set without preparing the player.
                    if (string.IsNullOrEmpty(loadResult.Url))
                    {
                        _missingAsset = loadResult.Image;
                        _isPrepared.Value = true;

                        return;
                    }

                    if (_videoPlayer != null)
                    {
                        _videoPlayer.url = loadResult.Url;
                        _videoPlayer.Prepare();
                    }       
                }
            }
        }
    }
}
