/*
 * Content window view that plays a video from a URL into a RawImage. InitializeView adds an image,
 * an AudioSource and a VideoPlayer to the raw image object, then wires the audio track and the
 * prepare callback. Show applies the looping and mute settings, sets the URL and prepares the
 * video. When preparation completes, a temporary render texture sized to the video is created,
 * displayed and used for resizing, and playback starts. Clicking the image toggles between pause
 * and play, briefly showing a fading icon. Cleanup runs in Hide and before each prepare; it stops
 * playback and releases the texture.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.Video;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class VideoUiView : PlayerUiContentWindowView
	{
		public VideoPlayer VideoPreview { get; private set; }
		RenderTexture _texture;
		MgRawImage _rawImage;
		AudioSource _audio;

		public override void InitializeView()
		{
			base.InitializeView();

			_rawImage = RawImage.gameObject.AddComponent<MgRawImage>();
			_rawImage.color = Color.white;

			_audio = RawImage.gameObject.AddComponent<AudioSource>();
			_audio.playOnAwake = false;

			VideoPreview = RawImage.gameObject.AddComponent<VideoPlayer>();
			VideoPreview.audioOutputMode = VideoAudioOutputMode.AudioSource;
			VideoPreview.EnableAudioTrack(0, true);
			VideoPreview.SetTargetAudioSource(0, _audio);
			VideoPreview.renderMode = VideoRenderMode.RenderTexture;
			VideoPreview.aspectRatio = VideoAspectRatio.Stretch;
			VideoPreview.playOnAwake = false;
			VideoPreview.isLooping = true;
			VideoPreview.prepareCompleted += VideoPlayerPrepareCompleted;
			VideoPreview.controlledAudioTrackCount = 1;
			// AddTo ties the lifetime of this subscription to RawImage.
			RawImage.MouseClickStream.Subscribe(args => ToggleButton(args)).AddTo(RawImage);

			RootPanel.gameObject.SetActive(false);
		}

		void ToggleButton(MgMouseClickArgs args)
		{
			// Only an unused click is handled, and it is marked as used so other handlers skip it;
			// a click before preparation finishes does nothing.
			if (!args.IsUsed)
			{
				args.Use();
				if (VideoPreview.isPrepared)
				{
					if (VideoPreview.isPlaying)
					{
						VideoPreview.Pause();
						Play.gameObject.SetActive(false);
						Pause.gameObject.SetActive(true);
						Pause.CrossFadeAlpha(0, 1, true);
					}
					else
					{
						VideoPreview.Play();
						Pause.gameObject.SetActive(false);
						Play.gameObject.SetActive(true);
						Play.CrossFadeAlpha(0, 1, true);
					}
				}
			}
		}

		void VideoPlayerPrepareCompleted(VideoPlayer source)
		{
			// Cleanup runs before each Prepare, so no earlier texture should still be held here.
			Assert.That(_texture == null);
			_texture = RenderTexture.GetTemporary(source.texture.width, source.texture.height);
			_rawImage.texture = _texture;
			source.targetTexture = _texture;
			Resize(_texture.width, _texture.height, true);
			source.Play();
		}

		void SetMediaSettings(MediaSettings mediaSettings)
		{
			if (mediaSettings != null)
			{
				// A missing playback mode means looping; any set mode other than Loop plays the
				// video once.
				VideoPreview.isLooping = !mediaSettings.PlaybackMode.HasValue || mediaSettings.PlaybackMode.Value == MediaSettings.PlaybackModes.Loop;
				_audio.mute = mediaSettings.Mute ?? false;
			}
			else
			{
				VideoPreview.isLooping = true;
				_audio.mute = false;
			}
		}

		public override void Hide()
		{
			Cleanup();
			base.Hide();
		}

		public void Prepare()
		{
			Cleanup();
			VideoPreview.Prepare();
		}

		public void Show(string url, MediaSettings mediaSettings)
		{
			SetMediaSettings(mediaSettings);
			VideoPreview.url = url;
			Prepare();
		}

		void Cleanup()
		{
			VideoPreview.Stop();
			_rawImage.texture = null;
			VideoPreview.targetTexture = null;
			Play.gameObject.SetActive(false);
			Pause.gameObject.SetActive(false);
			if (_texture != null)
			{
				RenderTexture.ReleaseTemporary(_texture);
				_texture = null;
			}
		}

		public class Factory : PlaceholderFactory<MgCanvas, Transform, VideoUiView>
		{ }
	}
}
