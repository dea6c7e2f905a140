using System;
using System.Collections.Generic;
using ModestTree.Mellevo;
using UniRx;
using UnityEngine;
using UnityEngine.Video;
using Zenject;
using ModestTree;
using ModestTree.Util;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
	/// <summary>
	/// Keeps track of all the VideoPlayers and is responsible for all the VidePlayer creation. Works with the
	/// <see cref="AssetManager"/> to load video files.
	/// </summary>
	public class VideoPlayerManager : DisposableCollectorBase
	{
		/// <summary>
		/// Every live handle adds itself here in its constructor and removes itself in Dispose, so
		/// layer and mute changes reach exactly the undisposed handles.
		/// </summary>
		private readonly List<VideoPlayerHandle> _activeHandles = new List<VideoPlayerHandle>();
		private readonly IAssetManager _assetManager;
		private readonly VideoPlayerHandle.Factory _handleFactory;
		private readonly SignalBus _signalBus;

		private readonly GameObject _gameObject;
		/// <summary>
		/// Layer index given to each new handle. Handles created on a lower layer than this are
		/// disabled; zero is the base layer.
		/// </summary>
		private int _activeLayer;

		public VideoPlayerManager(IAssetManager assetManager, VideoPlayerHandle.Factory handleFactory,
			SignalBus signalBus)
		{
			_assetManager = assetManager;
			_handleFactory = handleFactory;
			_signalBus = signalBus;
			
			_signalBus.Subscribe<MuteVideosSignal>(OnMuteSignalReceived);

			// Fallback parent for players created without a video parent. Destroying it in Dispose
			// also removes any players still parented under it.
			_gameObject = new GameObject("Video Player Manager");
		}

		public override void Dispose()
		{
			_signalBus.Unsubscribe<MuteVideosSignal>(OnMuteSignalReceived);

			Object.Destroy(_gameObject);
			base.Dispose();
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="parent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent)
		{
			return GetVideoPlayer(assetKey, parent, parent,true, false);
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="parent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		/// <param name="loopVideo">Set if the video should loop.</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, bool loopVideo)
		{
			return GetVideoPlayer(assetKey, parent, parent, loopVideo, false);
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="videoParent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		/// <param name="audioParent">the parent gameobject to place it's <see cref="AudioSource"/> under.</param>
		/// <param name="loopVideo">Set if the video should loop.</param>
		/// <param name="isMuted">Set if the video should be muted</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject videoParent, GameObject audioParent,
			bool loopVideo, bool isMuted)
		{
			// A null video parent falls back to the manager's object. A null audio parent is
			// handled by the handle, which then puts the AudioSource on its own player object.
			if (videoParent == null)
			{
				videoParent = _gameObject;
			}
			
			return _handleFactory.Create(
				_assetManager.Load<VideoLoadResult>(assetKey),
				videoParent,
				audioParent,
				loopVideo,
				isMuted,
				_activeLayer);
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="parent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		/// <param name="playMode">Determines if the video played once or looped.</param>
		/// <param name="isMuted">Set if the video should be muted</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, MediaSettings.PlaybackModes playMode,
			bool isMuted)
		{
			return GetVideoPlayer(assetKey, parent, parent, playMode == MediaSettings.PlaybackModes.Loop, isMuted);
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="videoParent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		/// <param name="audioParent">the parent gameobject to place it's <see cref="AudioSource"/> under.</param>
		/// <param name="playMode">Determines if the video played once or looped.</param>
		/// <param name="isMuted">Set if the video should be muted</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject videoParent, GameObject audioParent,
			MediaSettings.PlaybackModes playMode,
			bool isMuted)
		{
			return GetVideoPlayer(assetKey, videoParent, audioParent, playMode == MediaSettings.PlaybackModes.Loop,
				isMuted);
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="parent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		/// <param name="mediaSettings">The settings for the media player.</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject parent, MediaSettings mediaSettings)
		{
			// A null settings object uses the defaults for both playback mode and mute, not just
			// one of them.
			var playMode = mediaSettings?.PlaybackMode ?? MediaSettings.Defaults.PlaybackMode;
			var mute = mediaSettings?.Mute ?? MediaSettings.Defaults.Mute;
			return GetVideoPlayer(assetKey, parent, playMode, mute);
		}

		/// <summary>
		/// The the video player for a given asset key.
		/// </summary>
		/// <param name="assetKey">The key for the asset file to load.</param>
		/// <param name="videoParent">the parent gameobject to place it's <see cref="VideoPlayer"/> under.</param>
		/// <param name="audioParent">the parent gameobject to place it's <see cref="AudioSource"/> under.</param>
		/// <param name="mediaSettings">The settings for the media player.</param>
		public VideoPlayerHandle GetVideoPlayer(Guid assetKey, GameObject videoParent, GameObject audioParent,
			MediaSettings mediaSettings)
		{
			var playMode = mediaSettings?.PlaybackMode ?? MediaSettings.Defaults.PlaybackMode;
			var mute = mediaSettings?.Mute ?? MediaSettings.Defaults.Mute;
			return GetVideoPlayer(assetKey, videoParent, audioParent, playMode, mute);
		}

		/// <summary>
		/// Pushes a new layer. Handles from every lower layer are paused (their playing state is
		/// remembered), and players created after this start on the new layer. For example, going
		/// from layer 0 to 1 disables every handle whose Layer is 0.
		/// </summary>
		public void AddLayer()
		{
			_activeLayer++;
			foreach (var handle in _activeHandles)
			{
				if (handle.Layer < _activeLayer)
				{
					handle.SetEnabled(false);
                }
            }
		}

		/// <summary>
		/// Pops one layer and re-enables only the handles on the layer that becomes active. Handles
		/// on the removed layer stay enabled. Calling this at layer 0 does nothing.
		/// </summary>
		public void RemoveLayer() 
		{
			if (_activeLayer > 0)
			{
				_activeLayer--;
				foreach (var handle in _activeHandles)
				{
					if (handle.Layer == _activeLayer)
					{
						handle.SetEnabled(true);
                    }
                }
            }
		}

		public void ClearHandles()
		{
			_activeLayer = 0;
			// Iterates over a copy because each handle's Dispose removes it from _activeHandles
			// during the loop.
			foreach(var handle in new List<VideoPlayerHandle>(_activeHandles))
			{
				handle.Dispose();
			}
		}

		/// <summary>
		/// A muted signal pauses the players and an unmuted one plays them, rather than toggling
		/// audio. Play is ignored by handles that are currently disabled by a layer.
		/// </summary>
		private void OnMuteSignalReceived(MuteVideosSignal mute)
		{
			foreach (var handle in _activeHandles)
			{
				if (mute.Mute)
				{
					handle.Pause();
				}
				else
				{
					handle.Play();
				}
			}
		}
		
		/// <summary>
		/// Controls a VideoPlayer, <c>AssetHandle</c>, and the file it references on disk.
		/// </summary>
		public class VideoPlayerHandle : DisposableCollectorBase
		{
			private readonly AssetHandle<VideoLoadResult> _assetHandle;
			private readonly VideoPlayerManager _videoPlayerManager;
			private readonly GameObject _gameObject;
			private readonly GameObject _audioTarget;
			private readonly ReactiveProperty<bool> _isPrepared = new ReactiveProperty<bool>();
			private Texture2D _missingAsset;
			private VideoPlayer _videoPlayer;
			private AudioSource _audioSource;
			private Texture _texture;
			private bool _isMuted;
			private bool _loopVideo = true;
			private bool _isLoopPointReached;
			/// <summary>
			/// Set when a handle is disabled while playing, so it can resume on re-enable. It is
			/// never cleared, so any later re-enable after that will call Play again.
			/// </summary>
			private bool _wasPlaying;
			/// <summary>
			/// Records a Play request made before preparation finished. OnVideoPlayerPrepared
			/// carries it out once.
			/// </summary>
			private bool _playOnPrepared;
			private readonly int _layer;
			private bool _enabled = true;

			public VideoPlayerHandle(AssetHandle<VideoLoadResult> assetHandle, GameObject videoParent,
				GameObject audioParent, bool loopVideo, bool isMuted, int layer, VideoPlayerManager videoPlayerManager)
			{
				_assetHandle = assetHandle;
				_loopVideo = loopVideo;
				_isMuted = isMuted;
				_layer = layer;
				_videoPlayerManager = videoPlayerManager;

				_gameObject = new GameObject("Video Player");
				// The video parent must not be null here; the manager substitutes its own object
				// before calling this.
				_gameObject.transform.parent = videoParent.transform;
				_gameObject.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

				_audioTarget = audioParent == null ? _gameObject : audioParent;

				CreateVideoPlayer();

				// The subscription is tied to the asset handle's lifetime, and disposing the asset
				// handle ends it.
				_assetHandle.IsLoadingStream.Subscribe(OnIsLoadingChanged).AddTo(_assetHandle);

                _videoPlayerManager._activeHandles.Add(this);
			}
			
			/// <summary>
			/// Determines if the <see cref="VideoPlayer"/> has completed it's prepare method call. The video can then be played.
			/// </summary>
			public IReadOnlyReactiveProperty<bool> IsPrepared => _isPrepared;

			/// <summary>
			/// Determines if the <see cref="AudioSource"/> is muted.
			/// </summary>
			public bool IsMuted => _isMuted;

			/// <summary>
			/// Determines if the <see cref="VideoPlayer"/> isPlaying.
			/// </summary>
			public bool IsPlaying => _videoPlayer != null && _videoPlayer.isPlaying;

			/// <summary>
			/// Determines if the <see cref="VideoPlayer"/> is looped.
			/// </summary>
			public bool LoopVideo => _loopVideo;

			/// <summary>
			/// Determines if the loop point is reached. This can only occur so long as loop is set to false.
			/// </summary>
			public bool IsLoopPointReached => _isLoopPointReached;

			/// <summary>
			/// An index to determine order in which video players are added. Used to determine which video players are enabled.
			/// </summary>
			public int Layer => _layer;
			
			/// <summary>
			/// The video file key.
			/// </summary>
			public Guid FileId => _assetHandle.AssetKey;

			/// <summary>
			/// A texture of the current video. May be a fallback texture if there is an error.
			/// </summary>
			public Texture VideoTexture => _texture != null
				? _texture
				: _missingAsset;

			/// <summary>
			/// Contains a value if the asset management failed to load the video.
			/// </summary>
			public Exception Error => _assetHandle.LoadException;

			/// <summary>
			/// Controls the current time a video is at.
			/// </summary>
			public double PlaybackTime
			{
				// Returns 0 when there is no player, for example after Dispose.
				get => _videoPlayer != null ? _videoPlayer.time : 0f;

				set
				{
					if (_videoPlayer != null)
					{
						_videoPlayer.time = value;
                        // Seeking clears the end-of-video flag so that a non-looping video can be
                        // detected as finished again.
                        _isLoopPointReached = false;
					}
				}
			}

			public override void Dispose()
			{
				// Unregisters first so that manager loops never see a handle that is half torn
				// down.
				_videoPlayerManager._activeHandles.Remove(this);
				_assetHandle.Dispose();
				DestroyVideoPlayer();
				base.Dispose();
			}

			/// <summary>
			/// Will play the video if the video player is not already playing.
			/// </summary>
			public void Play()
			{
				// Disabled handles ignore Play entirely. Before preparation, the request is
				// deferred rather than dropped.
				if (!IsPlaying && _enabled)
				{
					if (_isPrepared.Value)
					{
						_videoPlayer.Play();
						_isLoopPointReached = false;
					}
					else
					{
						_playOnPrepared = true;
					}
				}
			}

			/// <summary>
			/// Will pause the video if the video player is playing.
			/// </summary>
			public void Pause()
			{
				if (IsPlaying)
				{
					_videoPlayer.Pause();
				}
			}

			/// <summary>
			/// Controls if the audio source is muted.
			/// </summary>
			/// <param name="mute">Determines if it should be muted.</param>
			public void Mute(bool mute)
			{
				_isMuted = mute;
				// Throws if the handle is already disposed, because the player and audio source
				// are null then.
				_videoPlayer.EnableAudioTrack(0, !_isMuted);
				if (UnityPlatformHelper.IsWebGL) {
					//need to call direct audio mute since EnableAudioTrack doesn't effect sound in webgl
					for (ushort i = 0; i < _videoPlayer.audioTrackCount; i++) {
						_videoPlayer.SetDirectAudioMute(i, _isMuted);						
					}
				}
				_audioSource.mute = _isMuted;
			}

			public void SetEnabled(bool enabled)
			{
				if (_enabled != enabled)
				{
					_enabled = enabled;
					// Re-enabling resumes only if the handle was paused by a disable. Disabling a
					// handle that is not playing leaves it stopped.
					if (_enabled && _wasPlaying)
					{
						Play();
					}
					else if (IsPlaying)
					{
						_wasPlaying = true;
						Pause();
					}
				}
			}

			/// <summary>
			/// Determines if the video should be looped.
			/// </summary>
			/// <param name="loop">Determines if it should be looped.</param>
			public void Loop(bool loop)
			{
				_loopVideo = loop;
				_videoPlayer.isLooping = _loopVideo;
			}

			private void OnVideoPlayerPrepared(VideoPlayer source)
			{
				// Mute may have changed while preparing, so the audio state is applied again here
				// before playback can start.
				_videoPlayer.EnableAudioTrack(0, !_isMuted);
				if (UnityPlatformHelper.IsWebGL) {
					//need to call direct audio mute since EnableAudioTrack doesn't effect sound in webgl
					for (ushort i = 0; i < _videoPlayer.audioTrackCount; i++) {
						_videoPlayer.SetDirectAudioMute(i, _isMuted);						
					}
				}
				_audioSource.mute = _isMuted;
				// Captured only after preparation, because VideoTexture shows the missing-asset
				// image until then.
				_texture = _videoPlayer.texture;
				_isPrepared.Value = true;
				
				if (_playOnPrepared)
				{
					_playOnPrepared = false;
					Play();
				}
			}

			private void DestroyVideoPlayer()
			{
				if (_videoPlayer != null)
				{
					_videoPlayer.Stop();
					_videoPlayer.prepareCompleted -= OnVideoPlayerPrepared;
					// Removing a handler that was never added is harmless; loopPointReached is the
					// event actually subscribed.
					_videoPlayer.prepareCompleted -= OnVideoPlayerLoopReached;
					_videoPlayer.loopPointReached -= OnVideoPlayerLoopReached;
					Object.Destroy(_videoPlayer);
					Object.Destroy(_audioSource);
					_videoPlayer = null;
					_audioSource = null;
				}

				Object.Destroy(_gameObject);

				_texture = null;
			}

			private void CreateVideoPlayer()
			{
				_videoPlayer = _gameObject.AddComponent<VideoPlayer>();
				_audioSource = _audioTarget.AddComponent<AudioSource>();

				_videoPlayer.playOnAwake = false;
				// APIOnly render mode means nothing is drawn automatically; consumers read the
				// frames through VideoTexture.
				_videoPlayer.renderMode = VideoRenderMode.APIOnly;
				_videoPlayer.isLooping = _loopVideo;
				_videoPlayer.audioOutputMode = UnityPlatformHelper.IsWebGL
					? VideoAudioOutputMode.Direct
					: VideoAudioOutputMode.AudioSource;
				// Outside WebGL, track 0 is routed to the AudioSource; the mute state is applied through
				// the source.
				_videoPlayer.EnableAudioTrack(0, true);
				_videoPlayer.SetTargetAudioSource(0, _audioSource);
				_audioSource.playOnAwake = false;
				_audioSource.mute = _isMuted;

				_videoPlayer.prepareCompleted += OnVideoPlayerPrepared;
				_videoPlayer.loopPointReached += OnVideoPlayerLoopReached;
			}

			private void OnVideoPlayerLoopReached(VideoPlayer source)
			{
				if (_loopVideo)
				{
					// Rewinds explicitly on a loop. With looping off, the end is only flagged and
					// playback is left stopped.
					source.time = 0;
				}
				else
				{
					_isLoopPointReached = true;
				}
			}

			private void OnIsLoadingChanged(bool isLoading)
			{
				if (isLoading)
				{
					// A reload stops playback and marks the handle unprepared until the new
					// content is ready.
					if (_videoPlayer != null)
					{
						_videoPlayer.Stop();
					}
					_isPrepared.Value = false;
				}
				else if(_assetHandle.LoadContent != null)
				{
					var result = _assetHandle.LoadContent; //note: this will throw if there was an error
					
					// No URL means there is no video: the result's image becomes the fallback
					// texture and the handle counts as prepared without using the player.
					if (string.IsNullOrEmpty(result.Url))
					{
						_missingAsset = result.Image;
						_isPrepared.Value = true;
					}
					else if (_videoPlayer != null)
					{
						_videoPlayer.url = result.Url;
						_videoPlayer.Prepare();
					}
				}
			}

			public class Factory : PlaceholderFactory<AssetHandle<VideoLoadResult>, GameObject, GameObject, bool, bool, int, VideoPlayerHandle>
			{
			}
		}
	}
}
